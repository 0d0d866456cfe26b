/*
 * Holds one named set of login credentials, an ID and a default flag, in public fields.
 */
namespace NimbusCommon
{
    public class AuthProfile
    {
        public string ProfileName;
        public string Username;
        public string Password;
        public string Context; // for windows Domain\user
        public int ID = 0;
        public bool isDefault = false;

        /// <summary>
        /// String fields stay null until assigned; ID starts at 0 and isDefault at false.
        /// </summary>
        public AuthProfile() { } 

    }
}
