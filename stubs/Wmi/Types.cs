// Stand-in for the plain types of System.Management that the code names: connection and call options,
// enumerations (CIM types, text formats, security levels, status codes), ManagementException and
// ManagementDateTimeConverter (DMTF date and interval strings).
using System.Globalization;

namespace System.Management
{
    public enum CimType
    {
        None = 0, SInt8 = 16, UInt8 = 17, SInt16 = 2, UInt16 = 18, SInt32 = 3, UInt32 = 19, SInt64 = 20, UInt64 = 21,
        Real32 = 4, Real64 = 5, Boolean = 11, String = 8, DateTime = 101, Reference = 102, Char16 = 103, Object = 13
    }

    public enum TextFormat { CimDtd20 = 1, WmiDtd20 = 2 }

    public enum ImpersonationLevel { Impersonate = 3 }

    public enum AuthenticationLevel { PacketPrivacy = 6 }

    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E)
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }

        internal ManagementException(ManagementStatus status) : base(Text(status)) { }

        static string Text(ManagementStatus s)
        {
            switch (s)
            {
                case ManagementStatus.NotFound: return "Not found ";
                case ManagementStatus.InvalidNamespace: return "Invalid namespace ";
                case ManagementStatus.InvalidClass: return "Invalid class ";
                case ManagementStatus.InvalidQuery: return "Invalid query ";
                case ManagementStatus.InvalidMethod: return "Invalid method ";
                default: return "Generic failure ";
            }
        }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class EnumerationOptions { }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    /// <summary>DMTF date-times (yyyymmddHHMMSS.mmmmmm+UUU, offset in minutes) and intervals
    /// (ddddddddHHMMSS.mmmmmm:000).</summary>
    public sealed class ManagementDateTimeConverter
    {
        ManagementDateTimeConverter() { }

        public static string ToDmtfDateTime(DateTime date)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            if (date.Kind == DateTimeKind.Utc) offset = 0;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }

        /// <summary>
        /// A negative span is not rejected in this stub, unlike System.Management, which throws
        /// ArgumentOutOfRangeException. Here each field is formatted on its own, so a negative span
        /// would give minus signs inside the string.
        /// </summary>
        public static string ToDmtfTimeInterval(TimeSpan timespan)
        {
            return timespan.Days.ToString("00000000") + timespan.Hours.ToString("00") + timespan.Minutes.ToString("00") +
                timespan.Seconds.ToString("00") + "." + (timespan.Ticks % TimeSpan.TicksPerSecond / 10).ToString("000000") + ":000";
        }
    }
}
