/*
 * Creates, checks and tears down the local Windows share that exposes a Data Store folder, and
 * connects, maps, tests and translates paths between local, mapped-drive and UNC forms. Share
 * creation goes through createDSShare: the Form overload picks an IP, then the main overload runs
 * createLocalUser, CheckReadWriteAccces/addDirectoryPermissions, deleteLocalShareByName plus
 * Share.Create, disableCachingOnShare and setShareSecurityForUser. That order matters because both
 * the folder ACL and the share DACL resolve the account by name, so it must exist first. There is
 * no mutable shared state; the only thing these methods share is the constant account name, and
 * settings come from SettingsManager's "nimbus" section.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Security.AccessControl;
using System.Security.Principal;
using TalriRen.WMI;
using System.DirectoryServices;
using System.Xml.Serialization;
using NimbusCommon.Forms;

namespace NimbusCommon {
    public static class MiscUtil {

        /// <summary>
        /// Bare local account name used for the Data Store share. createLocalUser, deleteLocalUser
        /// and setShareSecurityForUser get it unqualified, while getAlikeUsername adds the
        /// machine-name prefix for the directory ACL checks.
        /// </summary>
        public const string usernameValue = "alikeShare";

        /// <summary>
        /// Win32 shell call used by getAllUsersSMP; it fills a caller-sized buffer with a special
        /// folder path.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        /// <summary>
        /// Resolves a local drive name such as "Z:" to the remote name it is mapped to; length is
        /// in/out and starts as the buffer capacity.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
            ref int length);

        /// <summary>
        /// netapi32 connection calls used by unmapShare and mapShare, which return their status
        /// codes to the caller unchanged.
        /// </summary>
        [DllImport("netapi32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int NetUseDel([MarshalAs(UnmanagedType.LPWStr)] string server,
              [MarshalAs(UnmanagedType.LPWStr)] string path, int force);

        [DllImport("netapi32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int NetUseAdd(string UncServerName, int Level, IntPtr Buf, ref int ParmError);

        private const int RESOURCETYPE_ANY = 0x00000000;
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;
        private const int CONNECT_INTERACTIVE = 0x00000008;
        private const int CONNECT_PROMPT = 0x00000010;
        private const int NO_ERROR = 0;
        private const UInt32 USE_WILDCARD = 0xFFFFFFFF;

        /// <summary>
        /// Sequential layout with wide-string pointers, so the field order must stay exactly as
        /// declared for the native struct to line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NETRESOURCE {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLocalName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpRemoteName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpComment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpProvider;
        }

        /// <summary>
        /// Level-2 use record passed to NetUseAdd. Field order and types must match the native
        /// layout that StructureToPtr writes into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct _USE_INFO_2 {
            internal string ui2_local;
            internal string ui2_remote;
            /// <summary>
            /// The password is held as a raw pointer rather than a string so mapShare can allocate
            /// it itself and free it in its finally block.
            /// </summary>
            internal IntPtr ui2_password;
            internal uint ui2_status;
            internal uint ui2_asg_type;
            internal uint ui2_refcount;
            internal uint ui2_usecount;
            internal string ui2_username;
            internal string ui2_domainname;
        }

        /// <summary>
        /// Non-letters such as digits, spaces and punctuation are ignored, so "AB-12" is true and
        /// an empty string is true as well.
        /// </summary>
        public static bool isAllUpper(string input) {
            for (int i = 0; i < input.Length; i++) {
                if (Char.IsLetter(input[i]) && !Char.IsUpper(input[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the hosts into a new list, sorts that copy and then points the caller's reference
        /// at it, so the list object originally passed in keeps its old order.
        /// </summary>
        public static void SortHostsByPool(ref List<HostServer> hosts) {
            List<HostServer> sortedHosts = new List<HostServer>();
            foreach (HostServer hs in hosts) {
                sortedHosts.Add(hs);
            }
            
            // The comparer builds a fixed-width key for each host and compares the keys as
            // strings: licensed flag, then type, then pool, then name.
            sortedHosts.Sort(
                delegate(HostServer v1, HostServer v2) {

                    // A null PoolID is replaced with "" on the host object itself, so sorting also
                    // changes the hosts that are passed in.
                    if (v1.PoolID == null) {
                        v1.PoolID = "";
                    }
                    if (v2.PoolID == null) {
                        v2.PoolID = "";
                    }

                    // Licensed maps to 1 and unlicensed to 2, so licensed hosts sort first.
                    int v1Licensed = (v1.IsLicensed ? (1) : (2));
                    int v2Licensed = (v2.IsLicensed ? (1) : (2));

                    // For example, a licensed host of type 3 in pool "p1" named "h" gives "103"
                    // followed by "p1" padded to 32 and "h" padded to 64. Padding keeps the pool
                    // and name fields aligned, so a shorter pool name cannot slide into the name
                    // field's position.
                    string s1 = v1Licensed.ToString("D1") + ((int)v1.Type).ToString("D2") + v1.PoolID.PadRight(32) + v1.Name.PadRight(64);
                    string s2 = v2Licensed.ToString("D1") + ((int)v2.Type).ToString("D2") + v2.PoolID.PadRight(32) + v2.Name.PadRight(64);
                    return s1.CompareTo(s2);
                }
            );
            hosts = sortedHosts;
        }

        /// <summary>
        /// Replaces each listed character, including the space, with an underscore; for example, "a
        /// b:c?" becomes "a_b_c_". The string is scanned once per entry.
        /// </summary>
        public static string cleanseString(string strIn) {
            string[] strArrayToReplace = new string[] { "|", "/", "\\", "|", "?", "<", ">", "*", "@", "!", "&", ":"," " };
            foreach (string s in strArrayToReplace) {
                strIn = strIn.Replace(s, "_");
            }
            return strIn;
        }

        /// <summary>
        /// Reads the client filter from the "nimbus" section through the encrypted-setting
        /// accessor.
        /// </summary>
        public static string getMspFilterString() {
            SettingsManager s = new SettingsManager();
            return s.getSettingEncrypted("nimbus", "clientFilter");
        }

        /// <summary>
        /// Loads the whole "nimbus" section, stores the new filter in it through
        /// setSettingEncrypted, and saves the section as a whole.
        /// </summary>
        public static void setMspFilterString(string filter) {
            SettingsManager s = new SettingsManager();
            Dictionary<string, string> settings = s.getSettings("nimbus");
            settings["clientFilter"] = filter;
            s.setSettingEncrypted(settings, "clientFilter", filter);
            s.saveSettings(settings, "nimbus");
        }

        /// <summary>
        /// Stops at the first license whose product is TwoOh or ThreeOh and whose edition is MSP_DR
        /// or MSP_Standard. An empty license list gives false.
        /// </summary>
        public static bool haveMSPLicense(NativeImpl impl) {
            bool result = false;
            List<ProductLicense> licenses = impl.getLicenses();
            foreach (ProductLicense license in licenses) {
                if ((license.Product == ProductType.TwoOh || license.Product == ProductType.ThreeOh) &&
                    (license.Edition == EditionType.MSP_DR || license.Edition == EditionType.MSP_Standard)) {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// The first matching branch wins. An unrecognised code falls through to the generic "Error
        /// code: N" text, for example "Error code: 7".
        /// </summary>
        public static string getEmailErrorCode(int code) {
            string result = "Error code: " + code.ToString();
            if (code == Constants.CURLE_COULDNT_RESOLVE_PROXY) { result = "Failed to resolve proxy."; }
            else if (code == Constants.CURLE_COULDNT_RESOLVE_HOST) { result = "Failed to resolve host"; }
            else if (code == Constants.CURLE_COULDNT_CONNECT) { result = "Could not connect to server"; }
            else if (code == Constants.CURLE_REMOTE_ACCESS_DENIED) { result = "Server replied: Access Denied."; }
            else if (code == Constants.CURLE_SSL_CONNECT_ERROR) { result = "SSL connect error."; }
            else if (code == Constants.CURLE_LOGIN_DENIED) { result = "Login failed."; }
            else if (code == Constants.CURLE_COULDNT_CONNECT) { result = "Could not connect to server."; }
            else if (code == Constants.SMTP_ERROR_REPLY_421) { result = "Service not available. Closing connection."; }
            else if (code == Constants.SMTP_ERROR_REPLY_535) { result = "SMTP authentication failed."; }
            else if (code == Constants.SMTP_ERROR_REPLY_530) { result = "SMTP Access denied."; }
            else if (code == Constants.SMTP_ERROR_REPLY_553) { result = "SMTP: Mailbox full."; }
            return result;
        }

        /// <summary>
        /// The Data Store counts as local unless its blockPath setting starts with a UNC prefix
        /// (\\).
        /// </summary>
        public static bool isADSlocal() {
            SettingsManager s = new SettingsManager();
            string path = s.getSetting("nimbus", "blockPath");
            if (path.StartsWith(@"\\")) {
                return false;
            } else return true;
        }

        //gets the local Share by its name
        public static Share getLocalShareByName(string shareName) {

            // Lists the shares through WMI and compares names with ToUpperInvariant, so the match
            // ignores case. Returns the first match, or null when none exists.
            ManagementScope mgmtScope = new ManagementScope(@"\\localhost\root\cimv2");
            Share.ShareCollection shareCollection = Share.GetInstances(mgmtScope, new EnumerationOptions());
            foreach (Share share in shareCollection) {
                if (share.Name.ToUpperInvariant() == shareName.ToUpperInvariant()) {
                    return share;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts Unix seconds to local time: seconds times ticks per second, plus the tick count
        /// of 1970-01-01 UTC. For example, 86400 gives 1970-01-02 00:00 UTC, which is then shifted
        /// to the local zone.
        /// </summary>
        public static DateTime fromEpoch(long l) {
             const long EPOCH_TICKS = 621355968000000000;
             const long TICKS = 10000000;
             long unixTicks = (l * TICKS) + EPOCH_TICKS;
             return new DateTime(unixTicks, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Converts to UTC before subtracting the 1970 base. The cast truncates fractions, so
        /// 00:01:30.9 past the epoch gives 90.
        /// </summary>
        public static long toEpoch(DateTime dt) {
            TimeSpan t = dt.ToUniversalTime() - new DateTime(1970, 1, 1);
            return (long)t.TotalSeconds;
        }

        //build directories for the ADS
        public static void buildAlikeADSDirectories(string pathToUse) {
            // Creates the store root and its jobs, validate, dbs, blocks, repCache and temp
            // folders. Existing folders are left alone, so the call can be repeated.
            // seedFileExists and alikeTempDirectory rely on the blocks and temp folders.
            if (!Directory.Exists(pathToUse))
                Directory.CreateDirectory(pathToUse);
            if (!Directory.Exists(pathToUse + "\\jobs\\"))
                Directory.CreateDirectory(pathToUse + "\\jobs\\");
            if (!Directory.Exists(pathToUse + "\\validate\\"))
                Directory.CreateDirectory(pathToUse + "\\validate\\");
            if (!Directory.Exists(pathToUse + "\\dbs\\"))
                Directory.CreateDirectory(pathToUse + "\\dbs\\");
            if (!Directory.Exists(pathToUse + "\\blocks\\"))
                Directory.CreateDirectory(pathToUse + "\\blocks\\");
            if (!Directory.Exists(pathToUse + "\\repCache\\"))
                Directory.CreateDirectory(pathToUse + "\\repCache\\");
            if (!Directory.Exists(pathToUse + "\\temp\\"))
                Directory.CreateDirectory(pathToUse + "\\temp\\");
        }

        //remove the local shared share
        public static void deleteLocalShareByName(string shareName) {
            // Matching shares are collected first and deleted only after the WMI enumeration has
            // finished. Names are compared without regard to case.
            ManagementScope mgmtScope = new ManagementScope(@"\\localhost\root\cimv2");
            Share.ShareCollection shareCollection = Share.GetInstances(mgmtScope, new EnumerationOptions());
            List<Share> shares = new List<Share>();
            foreach (Share share in shareCollection) {
                if (share.Name.ToUpperInvariant() == shareName.ToUpperInvariant()) {
                    shares.Add(share);
                }
            }
            for (int i = 0; i < shares.Count; i++) {
                shares[i].Delete();
            }
        }

        public static void deleteAlikeUser() {
            // The account is made under its bare name (createDSShare), and found by it here.
            deleteLocalUser(usernameValue);
        }

        /// <summary>
        /// For example, on a machine named HOST1 this gives "HOST1\alikeShare".
        /// </summary>
        public static string getAlikeUsername() {
            return System.Environment.MachineName + @"\" + usernameValue;
        }

        //used for Data Store Shares
        public static shareInfo createDSShare(string localPath) {
            // Uses getLocalIP, which takes the last IPv4 address the host resolves to, link-local
            // addresses included.
            return createDSShare(localPath, getLocalIP());
        }

        /// <summary>
        /// Builds the share in a fixed order: the account, the folder ACL, the share itself, the
        /// caching setting and then share security. Any failure at a step is rethrown as an
        /// ADSCreationError whose Err names that step, and the original exception is dropped.
        /// </summary>
        public static shareInfo createDSShare(string localPath, string ipToUse) {
            // TrimEnd removes every trailing backslash; for example, "D:\store\" becomes
            // "D:\store".
            if (localPath.EndsWith(@"\")) localPath = localPath.TrimEnd('\\');
            shareInfo si = new shareInfo();
            // A fresh random password is generated on every call. createLocalUser resets an
            // existing account to it, so a previously issued shareInfo password stops matching.
            si.username = getAlikeUsername();
            si.password = RandomPasswordGenerator.NewRandomPassword();
            si.shareName = "QSDS";
            si.shareUNC = @"//" + ipToUse + @"/" + si.shareName + @"/";
            si.localPath = localPath;
            ADSCreationError ace;
            try {
                createLocalUser(usernameValue, si.password, "QSDS User");
            } catch (Exception) {
                ace = new ADSCreationError();
                ace.Err = ADSCreationError.Error.CouldNotCreateUser;
                throw ace;
            }
            // The machine-qualified name is checked, and folder rights are added only when the
            // account's first matching rule is not a full-control allow.
            if (!CheckReadWriteAccces(si.localPath, si.username)) {
                addDirectoryPermissions(si.localPath, si.username);
            }
            try {
                // Any existing share named QSDS is removed first, so the new share points at
                // localPath rather than at an older folder.
                deleteLocalShareByName(si.shareName);
                uint createResult = Share.Create(null, "ADS", 100, si.shareName, si.password, localPath, 0);
                // Codes 0 and 22 are both accepted as success; any other code becomes
                // CouldNotCreateShare.
                if (createResult != 0 && createResult != 22) {
                    throw new Exception("Error creating DS share. Error:" + createResult);
                }
            } catch (Exception) {
                ace = new ADSCreationError();
                ace.Err = ADSCreationError.Error.CouldNotCreateShare;
                throw ace;
            }
            try {
                // The share must already exist at this point, because the net command addresses it
                // by name.
                disableCachingOnShare(si.shareName);
            } catch (Exception) {
                ace = new ADSCreationError();
                ace.Err = ADSCreationError.Error.CouldNotDisableCaching;
                throw ace;
            }
            try {
                // If the share cannot be found, setShareSecurityForUser fails on the null share,
                // and that failure surfaces here as CouldNotSetSecurity.
                setShareSecurityForUser(si.shareName, usernameValue);             
            } catch (Exception) {
                ace = new ADSCreationError();
                ace.Err = ADSCreationError.Error.CouldNotSetSecurity;
                throw ace;
            }
            return si;
        }

        /// <summary>
        /// Builds a WMI security descriptor in three layers (trustee, ACE, descriptor) and applies
        /// it to the named local share with SetShareInfo.
        /// </summary>
        public static void setShareSecurityForUser(string sharename, string username) {
            NTAccount acct = new NTAccount(username);
            // Translate throws when the account name cannot be resolved, so the user must exist
            // before this runs.
            SecurityIdentifier SID = (SecurityIdentifier)acct.Translate(typeof(SecurityIdentifier));

            byte[] SIDArray = new byte[SID.BinaryLength];
            SID.GetBinaryForm(SIDArray, 0);

            // The trustee carries the machine name as its domain, the bare user name and the
            // binary SID taken from the translated identity.
            ManagementObject oTrustee = new ManagementClass(new ManagementPath("Win32_Trustee"),null);
            oTrustee["Domain"] = Environment.MachineName;
            oTrustee["Name"] = username;
            oTrustee["SID"] = SIDArray;

	        ManagementObject oACE = new ManagementClass(new ManagementPath("Win32_Ace"),null);
            oACE["AccessMask"] = 2032127;
            oACE["AceFlags"] = 3;
            oACE["AceType"] = 0;
            oACE["Trustee"] = oTrustee;

            ManagementObject oSD = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"),null);
            oSD["ControlFlags"] = 4;
            // The DACL array holds exactly one ACE, the one built above for this user.
            oSD["DACL"] = new object[] { oACE };

            // Looked up by name without regard to case; a null result makes the SetShareInfo call
            // below throw.
            Share shareToUse = getLocalShareByName(sharename);

            // now set the Management object
            uint ret = shareToUse.SetShareInfo(oSD, "Alike DS", 100); // default for a share
        }

        public static void disableCachingOnShare(string sharename) {
            // Runs "net share "<name>" /cache:none" without a window. Double quotes are stripped
            // from the name so it stays a single quoted argument.
            ProcessStartInfo psi = new ProcessStartInfo("net", "share \"" + sharename.Replace("\"", "") + "\" /cache:none");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            // Waits at most ten seconds, and the exit code is not checked. Only a failure to start
            // the process raises an exception for createDSShare to report.
            p.WaitForExit(10000);
        }

        /// <summary>
        /// Works through the WinNT provider on the local machine. DirectoryEntries.Find throws when
        /// no such account exists, so the call fails for a missing user.
        /// </summary>
        public static void deleteLocalUser(string username) {
            DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName);
            DirectoryEntries users = machine.Children;
            DirectoryEntry user = users.Find(username);
            users.Remove(user);
        }

        //creates the local user, or resets its password if it already exists
        public static void createLocalUser(string username, string password, string fullname) {
            // Enumerates every local directory entry and matches its name against the requested
            // one, ignoring case.
            DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName);
            DirectoryEntries users = machine.Children;
            bool foundUser = false;
            foreach (DirectoryEntry user in users) {
                // An existing account only gets its password reset and committed; its full name
                // and flags are left as they are.
                if (string.Equals(user.Name, username, StringComparison.CurrentCultureIgnoreCase)) {
                    user.Invoke("SetPassword", new object[] { password });
                    user.CommitChanges();
                    return;
                }
            }
            if (!foundUser) {
                // A new account gets its full name and password, and the flags are written with
                // Put before one CommitChanges saves them all.
                DirectoryEntry newUser = users.Add(username, "User");
                newUser.Properties["FullName"].Add(fullname);
                newUser.Invoke("SetPassword", new object[] { password });
                newUser.Invoke("Put", new object[] { "UserFlags", 65600 }); // Prevents password change, password never expires
                newUser.CommitChanges();
            }
        }

        // see if the first rule for the account allows full control
        public static bool CheckReadWriteAccces(string filePath, string account) {

            // Only the first rule whose identity contains the account text (uppercased on both
            // sides) decides the result. Inherited rules are included. The result is true only for
            // an Allow rule that holds every FullControl bit.
            FileSystemRights writeAccess = FileSystemRights.FullControl;
            FileInfo fi = new FileInfo(filePath);
            account = account.ToUpper();
            // Contains is a substring test, so "HOST1\ALIKESHARE" also matches an identity such as
            // "HOST1\ALIKESHARE2".
            foreach (FileSystemAccessRule rule in fi.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount))) {
                if (rule.IdentityReference.Value.ToUpper().Contains(account)) {
                    return (rule.AccessControlType == AccessControlType.Allow && writeAccess == (rule.FileSystemRights & writeAccess));
                }
            }
            return false;
        }

        /// <summary>
        /// Adds two full-control allow rules for the account and writes the merged ACL back to the
        /// folder.
        /// </summary>
        public static void addDirectoryPermissions(string dirName, string account) {
            DirectoryInfo dInfo = new DirectoryInfo(dirName);
            DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.Access);
            // The first rule covers the folder itself only, with no inheritance.
            FileSystemAccessRule fSecurity = new FileSystemAccessRule(account, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
            dSecurity.AddAccessRule(fSecurity);
            InheritanceFlags thisSubDir = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // The second rule is InheritOnly with container and object inheritance, so it applies
            // to subfolders and files but not the folder itself. Together the two rules give full
            // control over the whole tree.
            fSecurity = new FileSystemAccessRule(account, FileSystemRights.FullControl, thisSubDir, PropagationFlags.InheritOnly, AccessControlType.Allow);
            dSecurity.AddAccessRule(fSecurity);
            dInfo.SetAccessControl(dSecurity);
        }


        /// <summary>
        /// Joins the items with ", " and puts no separator after the last one; ["a","b","c"] gives
        /// "a, b, c" and an empty list gives "".
        /// </summary>
        public static string toShortList(List<string> l) {
            StringBuilder sb = new StringBuilder();
            int totalCount = l.Count;
            int currCount = 0;
            foreach (string s in l) {
                sb.Append(s);
                if (++currCount < totalCount) sb.Append(", ");
            }
            return sb.ToString();
        }

        public static string getAllUsersSMP() {
            StringBuilder builder = new StringBuilder(260);
            // The boolean result is ignored, so on failure the builder's contents are returned as
            // they are. The buffer holds up to 260 characters.
            SHGetSpecialFolderPath(IntPtr.Zero, builder, 0x17, false);
            return builder.ToString();
        }

        /// <summary>
        /// Reduces the path to its share root first, so "\\srv\share\a\b" is tested as
        /// "\\srv\share".
        /// </summary>
        public static int testUNCCreds(string user, string pass, string path, bool leaveConnected) {
            path = getRootOf(path);
            if (isPathInUNCForm(path)) {
                if (leaveConnected) {
                    return Interop.connectToShareWrapper(user, pass, path, true);
                } else {
                    return Interop.testCredentialsForShareWrapper(user, pass, path);
                }
            }
            // Local, non-UNC paths are not tested and report NO_ERROR (0).
            return NO_ERROR;
        }

        /// <summary>
        /// Reports success when the Impersonator can be constructed with the credentials. It is
        /// disposed straight away, and any exception's message is returned through result with
        /// false.
        /// </summary>
        public static bool testLocalCreds(string user, string pass, out string result) {
            try {
                string username = user;
                string directory = null;

                // For example, ".\bob" becomes user "bob" with directory ".". Other names pass
                // through with a null directory.
                if (username.StartsWith(@".\")) {
                    username = username.TrimStart('.').TrimStart('\\');
                    directory = ".";
                }

                using (Impersonator imp = new Impersonator(
                        username,
                        directory,
                        pass)) {
                    result = "OK";
                    return true;
                }
            } catch (Exception e) {
                result = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Connects to the share root, "\\srv\share" from "\\srv\share\dir". A local path makes no
        /// connection and returns NO_ERROR.
        /// </summary>
        public static int connectToRemoteShare(string sharePath, string username, string password) {
            string pathRoot = getRootOf(sharePath);
            if (isPathInUNCForm(pathRoot)) {
                return Interop.connectToShareWrapper(username, password, pathRoot, true);
            }
            return NO_ERROR;
        }

        /// <summary>
        /// Closes the connection to the share root that connectToRemoteShare would have opened. A
        /// local path returns NO_ERROR without doing anything.
        /// </summary>
        public static int disconnectFromRemoteShare(string sharePath) {
            string pathRoot = getRootOf(sharePath);
            if (isPathInUNCForm(pathRoot)) {
                return Interop.closeConnectionToShareWrapper(pathRoot);
            }
            return NO_ERROR;
        }

        /// <summary>
        /// CreateDirectory also creates any missing parents and succeeds on an existing folder.
        /// Every exception is swallowed and reported as false.
        /// </summary>
        public static bool checkAndMakeDir(string path) {
            try {
                DirectoryInfo di = Directory.CreateDirectory(path);
                if (di.Exists) { return true; }
            }catch{}
            return false;
        }

        /// <summary>
        /// Adds a deviceless connection to resource with the given user. The Win32 status is
        /// returned, 0 on success.
        /// </summary>
        public static int mapShare(string resource, string user, string password)
        {
            int error = 0;
            int parmError = 0;
            _USE_INFO_2 info = new _USE_INFO_2();
            IntPtr pBuf = IntPtr.Zero;
            info.ui2_password = IntPtr.Zero;
            try
            {
                // The buffer is sized from the managed struct. StructureToPtr then fills it, and
                // NetUseAdd reads it.
                pBuf = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                info.ui2_local = null;                      // name of drive to map
                info.ui2_asg_type = MiscUtil.USE_WILDCARD;
                info.ui2_remote = resource;
                // The password is copied into its own unmanaged allocation, which the finally
                // block frees.
                info.ui2_password = Marshal.StringToHGlobalAuto(password);
                info.ui2_username = user;
                // null: the default logon domain.
                info.ui2_domainname = null;
                // fDeleteOld is false because pBuf is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(info, pBuf, false);
                error = NetUseAdd(null, 2, pBuf, ref parmError);
                return error;
            }
            finally
            {
                // Both frees run even if allocation or NetUseAdd throws, and FreeHGlobal does
                // nothing for IntPtr.Zero.
                Marshal.FreeHGlobal(info.ui2_password);
                Marshal.FreeHGlobal(pBuf);
            }
        }

        /// <summary>
        /// Deletes the connection without forcing it closed. The NetUseDel status is returned, or
        /// -1 when a managed exception occurs.
        /// </summary>
        public static int unmapShare(string resource)
        {
            int error = 0;
            try {
                error = NetUseDel(null, resource,0);
                return error;
            }
            catch {
                return -1;
            }
        }

        /// <summary>
        /// Null, empty and UNC inputs are false. Otherwise the path is resolved to a full path, and
        /// its first character names the drive checked by DriveInfo.
        /// </summary>
        public static bool isMappedDrive(string drive)
        {
            if (String.IsNullOrEmpty(drive))
                return false;
            else if (drive.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                return false;
            else
            {
                // FileInfo makes relative paths absolute, so "data\x" uses the current drive's
                // letter.
                FileInfo drivePath = new FileInfo(drive);
                char driveLetter = drivePath.FullName[0];
                string driveName = new String(driveLetter, 1);
                DriveInfo di = new DriveInfo(driveName);
                if (di.DriveType == DriveType.Network)
                {
                    //UNC path, the drive for this share is mapped
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Rewrites a path on a mapped drive letter into its UNC form. Anything else comes back
        /// unchanged, including paths of two characters or fewer such as "Z:".
        /// </summary>
        public static string GetUNCPath(string originalPath)
        {
            StringBuilder sb = new StringBuilder(512);
            int size = sb.Capacity;
            // look for the {LETTER}: combination ...
            if (originalPath.Length > 2 && originalPath[1] == ':')
            {
                // don't use char.IsLetter here - as that can be misleading
                // the only valid drive letters are a-z && A-Z.
                char c = originalPath[0];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    // Only "X:" is passed, and size starts at the 512-character capacity.
                    int error = WNetGetConnection(originalPath.Substring(0, 2),
                        sb, ref size);
                    if (error == 0)
                    {
                        DirectoryInfo dir = new DirectoryInfo(originalPath);

                        // For example, "Z:\dir\f" with Z mapped to "\\srv\share" leaves "dir\f"
                        // once the "Z:\" root is cut off, and Combine gives "\\srv\share\dir\f".
                        string path = Path.GetFullPath(originalPath)
                            .Substring(Path.GetPathRoot(originalPath).Length);
                        return Path.Combine(sb.ToString().TrimEnd(), path);
                    }
                }
            }
            // A nonzero WNetGetConnection result, such as for an unmapped letter, also returns the
            // original path.
            return originalPath;
        }


        // get the network path from a local shared path
        //    throws exceptions if the path is not local, does not exist
        //     or no share for that path could be found
        //
        // Note: This function is used to find if you are about to share a path that's already
        //       being shared. *If* that is the case the existing share is used rather than
        //       a new one created.
        public static string getShareFromLocalPath(string path) {

            // The result stays empty unless a non-hidden share's folder contains the path. Any
            // other case ends in the "No share found" exception.
            string shareName = string.Empty;

            if (path.StartsWith(@"\\")) {
                throw new Exception("Invalid local path:" + path);
            }
            if (!Directory.Exists(path)) {
                throw new Exception("Path not found:" + path);
            }

            // get all the shares for the local machine
            ManagementScope scope = new ManagementScope(@"\\localhost\root\cimv2");
            SelectQuery query = new SelectQuery("Select * From Win32_Share");            
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            string relPath;
            string rTemp;
            string searchInput;
            // loop through all the shares looking for a match to this path
            foreach (ManagementObject share in searcher.Get()) {

                // ignore hidden shares (system shares)
                if (share["Name"].ToString().EndsWith("$")) {
                    continue; //Skip hidden shares c$, d$, ipc$, admin$
                }

                // A share's folder (C:\data, or C:\ for a whole drive) is compared with its
                // separator, so a sibling such as C:\data2 is not taken for a folder in it.
                relPath = share["Path"].ToString().TrimEnd('\\');
                // A trailing separator is added on both sides. For a share on C:\data, the input
                // C:\data\sub becomes "C:\DATA\SUB\" and matches "C:\DATA\". A drive-root share
                // C:\ trims to "C:" and compares as "C:\".
                searchInput = path.ToUpper() + "\\";
                // test if this share matchs the arg path input
                if (searchInput.StartsWith(relPath.ToUpper() + "\\")) {
                    shareName = share["Name"].ToString();

                    // test if the input is more than an exact match; that is if the input
                    // is a sub path of this relative path => append the extra for the 
                    // share name
                    if (path.Length > relPath.Length) {
                        rTemp = path.Substring(relPath.Length);
                        shareName = shareName + rTemp;
                    }
                    break;
                }
            }

            if (shareName == string.Empty)
            {
                throw new Exception("No share found");
            }

            // append the UNC share path 
            shareName = "\\\\" + Environment.MachineName + "\\" + shareName;
            return shareName;
        }


        /// <summary>
        /// Splits "\\host\share\a\b" into host, share and extra segments. The host must be this
        /// machine, and the share's local folder with the extra segments joined on is returned.
        /// </summary>
        public static string getLocalPathFromUNC(string uncPath)
        {
            // Every doubled backslash is removed, not only the leading one, before splitting on
            // single backslashes.
            uncPath = uncPath.Replace(@"\\","");
            string[] tokens = uncPath.Split(new char[]{'\\'}, 
                StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length < 2)
            {
                throw new Exception("Invalid UNC path:" + uncPath);
            }

            // test if host is local
            if (!isIPorNameLocal(tokens[0]))
            {
                throw new Exception("Path not local: " + tokens[0] + " (" + uncPath + ")");
            }

             // get all the shares for the local machine
            ManagementScope scope = new ManagementScope(@"\\localhost\root\cimv2");
            // Single quotes in the share name are escaped with a backslash inside the WQL string
            // literal.
            SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '"
                + tokens[1].Replace("'", "\\'") + "'");

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            // If no share has that name, no exception is raised: the base stays empty and the
            // result is only the extra segments joined with backslashes.
            string localPathFound = string.Empty;
            foreach (ManagementObject share in searcher.Get())
            {
                localPathFound = share["path"].ToString();
            }

            // Each extra segment is joined with exactly one backslash; for example, folder "D:\"
            // plus ["a","b"] gives "D:\a\b".
            if (tokens.Length > 2)
            {
                for (int i = 2; i < tokens.Length; i++)
                    localPathFound = localPathFound.EndsWith(@"\") ?
                        localPathFound + tokens[i] : localPathFound + @"\" + tokens[i];
            }

            return localPathFound;

        }


        // switch the slashes from back to forward
        // append a forward slash if need be
        public static string convertToUNCPath(string sharePath)
        {
            // For example, "\\srv\share" becomes "//srv/share/". Null or empty input gives "".
            if (!string.IsNullOrEmpty(sharePath))
            {
                string unc = sharePath.Replace(@"\", @"/");
                if (!unc.EndsWith("/"))
                {
                    unc += "/";
                }
                return unc;
            }
            else
            {
                return "";
            }
        }

        // is this IP or hostname:   1) a loopback address
        //                         or2) the same as a local adapter        
        public static bool isIPorNameLocal(string host)
        {
            // Resolves the host and this machine's own name. A loopback address, or any address
            // equal to a local one, counts as local.
            try {
                IPAddress[] hostAddrList = Dns.GetHostAddresses(host);
                // Any DNS failure is swallowed by the catch below and the result is false.
                IPAddress[] localAddrList = Dns.GetHostAddresses(Dns.GetHostName());
                foreach(IPAddress hostAddr in hostAddrList)
                {
                    // check for loopback
                    if (IPAddress.IsLoopback(hostAddr))
                        return true;
                    // check if local
                    foreach (IPAddress localAddr in localAddrList)
                    {
                        if (hostAddr.Equals(localAddr))
                            return true;
                    }
                }
            }
            catch {} //don't care about problems with this method.
            return false;
        }

        // alias method for TryParse
        public static bool isInteger(string theValue)
        {
            try
            {
                // Convert.ToInt32 returns 0 for a null string, so null gives true. Non-numeric
                // text such as "12.5", and values outside the int range, throw and give false.
                int info = Convert.ToInt32(theValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the current token's membership in the built-in Administrators role. Under UAC, a
        /// non-elevated token is not reported as a member.
        /// </summary>
        public static bool checkForAdmin() {
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string getShareNameFromUNC(string uncSharePath) {
            if (isPathInUNCForm(uncSharePath)) {
                //just for proper UNC, not extended with server name and sharename
                string[] tokens = uncSharePath.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                // For example, "\\srv\share\dir" splits into [srv, share, dir] and gives "share".
                return tokens[1];
            } else {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts only forward-slash share values that end with "/" and have at least a host and a
        /// share segment.
        /// </summary>
        public static bool checkDataStoreShareValue(string dataStoreShare) {
            if (string.IsNullOrEmpty(dataStoreShare)) {
                return false;

            } else if (!dataStoreShare.EndsWith("/")) {
                return false;

            } else {
                // For example, "//srv/share/" gives two segments and passes, while "//srv/" gives
                // one and fails.
                string[] tokens = dataStoreShare.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if (!(tokens.Length > 1)) {
                    //validate test path root of nimbus data store
                    return false;

                }
            }
            return true;
        }

        /// <summary>
        /// Counts processes whose name contains appName as a case-sensitive substring, so "App"
        /// also counts "App2".
        /// </summary>
        public static int numRunningProcs(string appName) {
            int result = 0;
            Process[] procs = Process.GetProcesses();
            foreach (Process proc in procs) {
                if (proc.ProcessName.Contains(appName)) {
                    result++;
                }
            }
            return result;
        }

        public static void closeProcess(string appName) {
            Process[] procs = Process.GetProcesses();
            foreach (Process proc in procs) {
                if (proc.ProcessName.Contains(appName)) {
                    // This only asks each matching process to close its main window. It neither
                    // waits for the process to exit nor forces it to end.
                    proc.CloseMainWindow();
                }
            }
        }

        /// <summary>
        /// Reading the dictionary by key throws if blockPath is not in the "nimbus" section.
        /// </summary>
        public static bool seedFileExists() {
            SettingsManager sm = new SettingsManager();
            Dictionary<string, string> settings = sm.getSettings("nimbus");
            string blockPath = settings["blockPath"];
            // Looks for the seed file in the fixed 0\0\0 subfolder under the blocks folder that
            // buildAlikeADSDirectories creates.
            return File.Exists(blockPath + "\\blocks\\0\\0\\0\\seed");
        }

        public static string alikeTempDirectory() {
            SettingsManager sm = new SettingsManager();
            Dictionary<string, string> settings = sm.getSettings("nimbus");
            string blockPath = settings["blockPath"];
            // FullName gives the normalised absolute path of the temp folder. The folder is not
            // created here.
            DirectoryInfo di = new DirectoryInfo(blockPath + "\\temp\\");
            return di.FullName;
        }

        public static string getLocalIP() {
            IPHostEntry he;
            string result = "?";
            he = Dns.GetHostEntry(Dns.GetHostName());
            // Every IPv4 address overwrites the result, so the last one in the host's list wins.
            // "?" is returned when there is none.
            foreach (IPAddress ip in he.AddressList) {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                    result = ip.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses the IP on the form's UI thread and then builds the share. Invoke is synchronous,
        /// so this call waits until the dialog or message box is closed.
        /// </summary>
        public static shareInfo createDSShare(string localPath, Form formToInvoke) {
            string ip = "";
            List<String> ips = getAllValidLocalIPs();
            // The IPv4 candidates exclude 169.254.x.x addresses; with more than one, the user
            // picks from IPSelector.
            if (ips.Count > 1) {
                formToInvoke.Invoke(new MethodInvoker(delegate() {
                    IPSelector s = new IPSelector();
                    s.ShowDialog();
                    ip = s.SelectedIP;
                }));
            }
            else if (ips.Count == 1) {
                ip = ips[0];
            }
            else {
                // With no usable address, the message is shown and ip stays "". The share is still
                // built, with the UNC "///QSDS/".
                formToInvoke.Invoke(new MethodInvoker(delegate() {
                    MessageBox.Show("There are no available IP addresses to use for a local CIFS Share.\n Please give this host an IP Address and edit the Data Store settings in the settings page.", "Data Store Share Creation Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            }
            return createDSShare(localPath, ip);
        }

        /// <summary>
        /// The share (\\host\share) of a UNC path, else the root of the path's drive.
        /// </summary>
        private static string getRootOf(string path) {
            // For example, "\\srv\share\x" gives "\\srv\share", and "C:\a\b" gives "C:\" from
            // Directory.GetDirectoryRoot.
            return isPathInUNCForm(path) ? @"\\" + getHostFromUNCPath(path) + @"\" + getShareNameFromUNC(path) : Directory.GetDirectoryRoot(path);
        }

        public static bool isPathInUNCForm(string path) {
            if (path.StartsWith(@"\\")) {
                //just for proper UNC, not extended with server name and sharename
                string[] tokens = path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                // A host alone is not enough; "\\srv" is false and "\\srv\share" is true.
                if (tokens.Length > 1) {
                    return true;
                } else return false;
            }
            else {
                return false;
            }
        }

        public static string[] getDNSIPAddressesForHostName(string hostName) {
            IPAddress res = null;
            // A literal IP is returned as is without a lookup. A name returns every resolved
            // address of any family, and a failed lookup throws to the caller.
            if (IPAddress.TryParse(hostName, out res)) {
                return new string[] { hostName };
            } else {
                List<string> ips = new List<string>();
                IPAddress[] addr = Dns.GetHostAddresses(hostName);
                foreach (IPAddress ip in addr) {
                    ips.Add(ip.ToString());
                }
                return ips.ToArray();
            }
        }

        /// <summary>
        /// For example, "\\srv\share\dir" gives "srv". Non-UNC paths give "".
        /// </summary>
        public static string getHostFromUNCPath(string path) {
            if (isPathInUNCForm(path)) {
                string[] tokens = path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 1) {
                    return tokens[0];
                }
            }
            return "";
        }

        public static List<string> getAllValidLocalIPs() {
            IPHostEntry he = Dns.GetHostEntry(Dns.GetHostName());
            List<string> ret = new List<string>();
            foreach(IPAddress ip in he.AddressList){
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                    string ipStr = ip.ToString();
                    // Addresses starting with 169.254., the IPv4 link-local range, are left out,
                    // as are all non-IPv4 addresses.
                    if (!ipStr.StartsWith("169.254.")) {
                        ret.Add(ip.ToString());
                    }
                }
            }
            return ret;
        }

    }

}
