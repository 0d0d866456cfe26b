/*
 * Opens an authenticated session to a remote Windows host, then lists its folders, files and drive
 * shares. connect first checks the credentials with a temporary IPC$ connection. It then logs on
 * with new credentials and impersonates a duplicate of that token on the calling thread, so later
 * UNC access uses those credentials. The browsing methods build UNC paths from the server that
 * connect stores, so connect must run first. disconnect reverts the impersonation and closes both
 * handles. Win32 failures surface as Win32Exception built from the last error code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security;

namespace NimbusCommon
{
    public class NetBrowser
    {
        #region Win32 libs

        /// <summary>
        /// Layout matches the level-2 share record returned by NetShareEnum; its marshalled size is
        /// the stride used to walk the returned buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)] 
            public string NetName;
            public ShareType ShareType;
            [MarshalAs(UnmanagedType.LPWStr)] 
            public string Remark;
            public Int32 Permissions;
            public Int32 MaxUsers;
            public Int32 CurrentUsers;
            [MarshalAs(UnmanagedType.LPWStr)] 
            public string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }
        private const Int32 LOGON32_LOGON_INTERACTIVE = 2;
        private const Int32 LOGON32_LOGON_NETWORK = 3;
        private const Int32 LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const Int32 LOGON32_PROVIDER_DEFAULT = 0;
        private const Int32 LOGON32_PROVIDER_WINNT50 = 3;
        private const Int32 LOGON32_PROVIDER_WINNT40 = 2;
        private const Int32 LOGON32_PROVIDER_WINNT35 = 1;
        protected const int MAX_PATH = 260;
        protected const int NO_ERROR = 0;
        protected const int ERROR_ACCESS_DENIED = 5;
        protected const int ERROR_WRONG_LEVEL = 124;
        protected const int ERROR_MORE_DATA = 234;
        protected const int ERROR_NOT_CONNECTED = 2250;

        protected const int UNIVERSAL_NAME_INFO_LEVEL = 1;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword,
            Int32 dwLogonType, Int32 dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        extern static bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public extern static bool DuplicateToken(IntPtr existingTokenHandle,
            int SECURITY_IMPERSONATION_LEVEL, ref IntPtr duplicateTokenHandle);

        [DllImport("netapi32", CharSet=CharSet.Unicode)] 
        protected static extern int NetShareEnum (
            [MarshalAs(UnmanagedType.LPWStr)] string lpServerName, 
            int dwLevel, out IntPtr lpBuffer, int dwPrefMaxLen, out int entriesRead,
            out int totalEntries, ref int hResume);

        [DllImport("netapi32")]
        protected static extern int NetApiBufferFree(IntPtr lpBuffer);

        [DllImport("mpr.dll", SetLastError = true)] 
        private static extern int WNetAddConnection2( 
            NetResource netResource, string password, 
            string username, int flags); 

        [DllImport("mpr.dll", SetLastError = true)] 
        private static extern int WNetCancelConnection2(string name, int flags, 
            bool force);

        #endregion Win32 libs

        #region class protects
        /// <summary>
        /// Logon token and its duplicate; connect opens them and disconnect closes them.
        /// </summary>
        private IntPtr token = IntPtr.Zero;
        private IntPtr dupToken = IntPtr.Zero;
        /// <summary>
        /// Impersonation set by connect and reverted by disconnect; connected mirrors that state.
        /// </summary>
        private WindowsImpersonationContext impersonatedUser = null;
        private bool connected = false;
        private string server = null;
        private string user = null;
        private string pass = null;
        #endregion

        public void connect(string serv, string inuser, string inpass)
        {
            server = serv;
            user = inuser;
            pass = inpass;

            NetResource resource = new NetResource();
            resource.Scope = ResourceScope.GlobalNetwork;
            resource.ResourceType = ResourceType.Disk;
            resource.DisplayType = ResourceDisplaytype.Share;
            // Builds the IPC$ path, e.g. server "fs01" gives \\fs01\IPC$.
            resource.RemoteName = "\\\\" + serv; 

            resource.RemoteName += "\\IPC$";

            // This connection only checks that the host accepts the credentials, and it is
            // cancelled right after it succeeds.
            int ret = WNetAddConnection2(resource, pass, user, 0);
            if (ret != NO_ERROR)
            { 
                // One specific last-error value gets a hint message, and every other value becomes
                // a Win32Exception.
                int err = Marshal.GetLastWin32Error();
                if (err == 31)
                {
                    string errmsg = "Could not connect to remote machine. Make sure:";
                    errmsg += "\n-It is a Windows based machine.";
                    errmsg += "\n-Remote connections are allowed";
                    throw new Exception(errmsg);
                }
                throw new System.ComponentModel.Win32Exception(err);
            }

            WNetCancelConnection2(resource.RemoteName, 1, true);

            // New-credentials logon keeps the local identity but presents these credentials for
            // outbound network access, with the server name passed as the domain.
            bool bRet = LogonUser(user, server, pass, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref token);
            if (!bRet)
            {
                int err = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(err);
            }

            // The duplicate is the token that gets impersonated; both it and the original stay
            // open until disconnect.
            bRet = DuplicateToken(token, 2, ref dupToken);
            if (!bRet)
            {
                int err = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(err);
            }

            WindowsIdentity myIdent = new WindowsIdentity(dupToken);
            impersonatedUser = myIdent.Impersonate();
            connected = true;
        }

        /// <summary>
        /// Must follow a successful connect, because it reverts the impersonation that connect set
        /// up before closing the token handles.
        /// </summary>
        public void disconnect()
        {
            impersonatedUser.Undo();
            connected = false;

            bool bRet = CloseHandle(token) && CloseHandle(dupToken);
            if (!bRet)
            {
                int err = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(err);
            }
        }

        /// <summary>
        /// Maps a local path on the remote host onto its admin share, e.g. C:\logs becomes
        /// \\server\C$\logs, and returns bare file names rather than full paths.
        /// </summary>
        public List<string> getRemoteFiles(string remotePath)
        {
            remotePath = "\\\\" + server + "\\" + remotePath.Replace(":", "$");

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(remotePath);
            System.IO.FileInfo[] files = di.GetFiles();

            List<string> outList = new List<string>(files.Length);
            foreach(System.IO.FileInfo fi in files)
            {
                outList.Add(fi.Name);
            }
            return outList;
        }
        /// <summary>
        /// Uses the same path mapping as getRemoteFiles and returns subdirectory names.
        /// </summary>
        public List<string> getRemoteDirs(string remotePath)
        {
            remotePath = "\\\\" + server + "\\" + remotePath.Replace(":", "$");

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(remotePath);
            System.IO.DirectoryInfo[] dirs = di.GetDirectories();

            List<string> outList = new List<string>(dirs.Length);
            foreach (System.IO.DirectoryInfo fi in dirs)
            {
                outList.Add(fi.Name);
            }
            return outList;
        }
        /// <summary>
        /// Requests all shares in a single call (-1 means no preferred size limit), then walks the
        /// returned buffer one record at a time.
        /// </summary>
        public List<string> enumerateDrives()
        {
            int entriesRead, totalEntries, resumeHandle = 0;
            IntPtr bufPtr = IntPtr.Zero;
            List<string> outList = new List<string>();
            try
            {
                int ret = NetShareEnum(server, 2, out bufPtr, -1, out entriesRead, out totalEntries, ref resumeHandle);
                if (ret == NO_ERROR && entriesRead > 0)
                {
                    Type t = typeof(SHARE_INFO_2);
                    int offset = Marshal.SizeOf(t);
                    long pItr = bufPtr.ToInt64();
                    for (int i = 0; i < entriesRead; i++, pItr += offset)
                    {
                        IntPtr newItem = new IntPtr(pItr);
                        SHARE_INFO_2 shInfo = (SHARE_INFO_2)Marshal.PtrToStructure(newItem, t);
                        // Keeps only two-character names ending in $, such as C$, and returns each
                        // share's Path field rather than its name.
                        if (shInfo.NetName.Length == 2 && shInfo.NetName.EndsWith("$"))
                        {
                            outList.Add(shInfo.Path);
                        }
                    }
                }
            }
            finally
            {
                // The API allocates the buffer, so it must be released with NetApiBufferFree even
                // when reading it fails.
                if (IntPtr.Zero != bufPtr) NetApiBufferFree(bufPtr);
            }
            return outList;
        }

        public enum ResourceScope : int
        {
            Connected = 1,
            GlobalNetwork,
            Remembered,
            Recent,
            Context
        };

        public enum ResourceType : int
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 8,
        }

        public enum ResourceDisplaytype : int
        {
            Generic = 0x0,
            Domain = 0x01,
            Server = 0x02,
            Share = 0x03,
            File = 0x04,
            Group = 0x05,
            Network = 0x06,
            Root = 0x07,
            Shareadmin = 0x08,
            Directory = 0x09,
            Tree = 0x0a,
            Ndscontainer = 0x0b
        }

        /// <summary>
        /// Sequential layout so it marshals as the Win32 NETRESOURCE structure expected by
        /// WNetAddConnection2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;       
            public ResourceDisplaytype DisplayType; 
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        public enum ShareType : int
        {
            Disk = 0x0,
            Printer = 0x1,
            Device = 0x2,
            IPC = 0x3,
            /// <summary>
            /// High-bit flag; unchecked lets the value fit in a signed int.
            /// </summary>
            Special = unchecked((int)0x80000000),
        }

    }
}
