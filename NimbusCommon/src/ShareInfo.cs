/*
 * Plain holder for a share's local path, UNC path, name and credentials.
 */
namespace NimbusCommon
{
    public class shareInfo
    {
        public string localPath;
        public string shareUNC;
        public string shareName;
        public string username;
        public string password;
    }
}
