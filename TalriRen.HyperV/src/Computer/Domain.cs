/*
 * Wraps a Win32_NtDomain management object and exposes a few of its properties as strings, read
 * live from that object on each access; the STATUS_ constants hold text values that a Status
 * reading can be checked against.
 */
using System.Management;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public class Domain
    {
        public const string STATUS_OK = "OK";
        public const string STATUS_ERROR = "Error";
        public const string STATUS_DEGRADED = "Degraded";
        public const string STATUS_UNKNOWN = "Unknown";
        public const string STATUS_PREDFAIL = "Pred Fail";
        public const string STATUS_STARTING = "Starting";
        public const string STATUS_STOPPING = "Stopping";
        public const string STATUS_SERVICE = "Service";
        public const string STATUS_STRESSED = "Stressed";
        public const string STATUS_NONRECOVER = "NonRecover";
        public const string STATUS_LOSTCONTACT = "No Contact";
        public const string STATUS_LOSTCOMM = "Lost Comm";

        public ManagementObject Win32_NtDomain
        {
            get { return m_win32_ntDomain; }
            set { m_win32_ntDomain = value; }
        }
        public string DomainName
        {
            // Each getter indexes the wrapped object by property name and calls ToString, so a
            // null object or a property with no value throws NullReferenceException instead of
            // returning null or an empty string.
            get {return Win32_NtDomain["DomainName"].ToString();}
        }
        public string DomainControllerName
        {
            get { return Win32_NtDomain["DomainControllerName"].ToString(); }
        }
        public string DomainControllerAddress
        {
            get { return Win32_NtDomain["DomainControllerAddress"].ToString(); }
        }
        public string Status
        {
            get { return Win32_NtDomain["Status"].ToString(); }
        }
        public string DnsForestName
        {
            get { return Win32_NtDomain["DnsForestName"].ToString(); }
        }
        private ManagementObject m_win32_ntDomain = null;

        public Domain(ManagementObject ntDomain)
        {
            // The setter replaces the wrapped object, so later property reads reflect whichever
            // object was set last.
            Win32_NtDomain = ntDomain;
        }
    }

}
