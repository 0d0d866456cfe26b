/*
 * Looks up computers in an Active Directory domain over LDAP, binding with the domain, user name
 * and password given to the constructor. getComputerSIDByName first turns an IP address or fully
 * qualified name into a short host name. It then searches computer objects by escaped cn and
 * returns the object's SID as text, and isComputerInDomain turns that lookup into a yes or no
 * answer. getComputerNameBySID goes the other way: it converts a text SID to binary through
 * advapi32 and searches objectSid with a byte-escaped filter. Each search waits at most ten
 * seconds on the client, and failures are rethrown as a new Exception carrying the original
 * exception's text.
 */
using System;
using System.Linq;
using System.Text;
using TalriRen.HyperV.WMI;
using System.Management;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Principal;
using System.Net.Sockets;


namespace TalriRen.HyperV.ActiveDirectory{
    public class AD{

        #region Variables
        /// <summary>
        /// Bind credentials, used unchanged as the Username and Password of each DirectoryEntry the
        /// lookups create.
        /// </summary>
        string m_password;
        string m_username;
        string m_domain;
        #endregion


        #region Dll Imports
        /// <summary>
        /// Turns a text SID into a native binary SID; the returned pointer is measured with
        /// GetLengthSid and copied into managed bytes.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ConvertStringSidToSid(string StringSid, out IntPtr ptrSid);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(IntPtr pSid, out string strSid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        static extern int GetLengthSid(IntPtr pSID);
        #endregion

        #region Properties
        public string Domain
        {
            get { return m_domain; }
            set { m_domain = value; }
        }


        protected string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }
        protected string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }


        #endregion

        #region Methods
        // Constructor
        public AD(string domain, string username, string password)
        {
            this.Username = username;
            this.Password = password;
            this.Domain = domain;
        }
        /// <summary>
        /// Never throws: an empty SID or any exception from the lookup, including no match or a
        /// failed bind, counts as not in the domain.
        /// </summary>
        public bool isComputerInDomain(string computerName)
        {
            try
            {
                // If computer not found, then the exception is raised.
                string sid = this.getComputerSIDByName(computerName);
                if (string.IsNullOrEmpty(sid))
                {
                    return false;
                }
                // True == computer found
                return true;
            }
            catch (Exception)
            {
                // bad trust relation is no domain.
                return false;
            }
        }
        public string getComputerNameBySID(string sidStr) {
            try {
                DirectoryEntry entry = new DirectoryEntry();
                entry.Path = "LDAP://" + this.Domain;
                entry.Username = this.Username;
                entry.Password = this.Password;

                // Convert string to IntPtr
                IntPtr ptr2 = new IntPtr(0);
                // A false result means the text is not a valid SID, so the method stops before
                // reading the pointer.
                bool sid = ConvertStringSidToSid(sidStr, out ptr2);
                if (!sid) throw new Exception("Could not convert sid");

                // Convert from SID to byte array
                int length = GetLengthSid(ptr2);
                // GetLengthSid gives the byte count of the native SID, so the copy takes exactly
                // the SID and nothing past it.
                byte[] bytes = new byte[length];
                Marshal.Copy(ptr2, bytes, 0, length);
                Marshal.FreeHGlobal(ptr2);

                DirectorySearcher searcher = new DirectorySearcher();
                searcher.SearchRoot = entry;

                // Set filter...
                searcher.Filter = "(|(objectSid=" + this.BuildFilterOctetString(bytes) + "))";

                // Set Client timeout
                searcher.ClientTimeout = new TimeSpan(0, 0, 10);

                // FindOne returns null when nothing matches; the next call then throws, and the
                // caller sees the wrapped exception rather than a null name.
                SearchResult result = searcher.FindOne();

                // Returns cn=name
                DirectoryEntry resultEntry = result.GetDirectoryEntry();
                // Example: an entry Name of "CN=HOST01" becomes "cn=host01" and then "host01", so
                // the returned name is lower case.
                string name = resultEntry.Name.ToLower().Replace("cn=", "");
                resultEntry.Dispose();
                searcher.Dispose();
                entry.Dispose();
                return name;
            }
            catch (Exception ex) {
                throw new Exception("Could not connect to the domain. Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only input that parses as an IP address goes to reverse DNS; any other text is taken as
        /// a name. Either way the result is cut at its first dot, e.g. "srv01.corp.local" gives
        /// "srv01", while a name with no dot, or with a dot only in front, is returned unchanged.
        /// </summary>
        private string getNameFromIP(string input) {
            string name = input;

            IPAddress ip;
            if (IPAddress.TryParse(input, out ip)) {
                switch (ip.AddressFamily) {
                    case AddressFamily.InterNetwork:
                        // we have IPv4
                        break;
                    case AddressFamily.InterNetworkV6:
                        // we have IPv6
                        break;
                }

                // dns resolution
                IPHostEntry hostEntry = Dns.GetHostEntry(ip);
                name = hostEntry.HostName;
            }

            // Trim to non FQDN
            int fqdnIndex = name.IndexOf(".");

            // If one was found then capture the data before the
            // . character.
            if (fqdnIndex > 0) {
                name = name.Substring(0, fqdnIndex);
            }

            return name;
        }

        public string getComputerSIDByName(string computerName) {
            DirectoryEntry res = null;
            try {
                // Make sure it's not an IP
                computerName = this.getNameFromIP(computerName);

                #region getComputer
                // Connect to domain
                DirectoryEntry entry = new DirectoryEntry();
                entry.Path = "LDAP://" + this.Domain;
                entry.Username = this.Username;
                entry.Password = this.Password;

                DirectorySearcher searcher = new DirectorySearcher();
                searcher.SearchRoot = entry;

                // Set filter...
                searcher.Filter = "(&(ObjectCategory=computer)";
                // The name is escaped so that characters such as * or ( cannot change the filter;
                // "srv*" is searched as "srv\2a".
                searcher.Filter += "(cn=" + this.EscapeFilterValue(computerName) + "))";

                // Set Client timeout
                searcher.ClientTimeout = new TimeSpan(0, 0, 10);

                // As in getComputerNameBySID, no match gives null here, and the next line's
                // exception is wrapped below, so res is set whenever the SID step runs.
                SearchResult result = searcher.FindOne();
                res = result.GetDirectoryEntry();
                #endregion
            }
            catch (Exception ex) {
                throw new Exception("Could not connect to the domain. Exception: " + ex.ToString());
            }
            // Get SID
            try {
                // Mono's DirectoryServices hands every value over as text (binary ones as UTF-8).
                object value = res.Properties["objectSID"].Value;
                byte[] sid = value as byte[] ?? Encoding.UTF8.GetBytes((string)value);
                // The binary SID is parsed from offset 0, and Value gives its "S-1-..." text form;
                // bytes that cannot be parsed throw and are wrapped below.
                SecurityIdentifier si = new SecurityIdentifier(sid, 0);
                return si.Value;
            }
            catch (Exception ex) {
                throw new Exception("Could not get unique ID for computer. Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Each byte becomes a backslash and two upper-case hex digits, e.g. { 0x01, 0xA5 } gives
        /// \01\A5. This is the escaped form LDAP filters use for binary values.
        /// </summary>
        private string BuildFilterOctetString(byte[] bytes) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++) {
                sb.AppendFormat(@"\{0}", bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        // Escapes the characters that have a meaning in an LDAP filter
        private string EscapeFilterValue(string value) {
            // Null is returned as it is. Each replacement is a backslash and the two-digit hex
            // code of the character, e.g. "a(b)" becomes "a\28b\29".
            if (value == null) {
                return value;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in value) {
                switch (c) {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
