using System;

namespace NimbusCommon.Physical
{
    /// <summary>
    /// What a protection run handled, in bytes: read from the source and newly stored.
    /// </summary>
    public class BackupResults
    {
        public ulong protectedAmount = 0;
        public ulong storedAmount = 0;
    }

    /// <summary>
    /// The Data Store a physical backup writes to, and the account that reaches it.
    /// </summary>
    public class ADSInfo
    {
        public string username = "";
        public string password = "";
        public string path = "";

        public ADSInfo()
        {
        }

        public ADSInfo(string user, string pass, string dsPath)
        {
            username = user;
            password = pass;
            path = dsPath;
        }
    }
}
