/*
 * Holds a data store path, credentials, and compression and encryption switches with a password.
 */
namespace NimbusCommon
{
    public class DsSettings
    {
        public string dsPath;
        public string dsUser;
        public string dsPass;
        public bool useComp;
        public bool useEnc;
        public string encPass;
    }
}
