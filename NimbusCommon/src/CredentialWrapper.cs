/*
 * Plain holder pairing a username with a password, with no behaviour.
 */
namespace NimbusCommon {
public class CredentialWrapper
{
    public string username;
    public string password;
}


}
