// Stand-in for the plain types of System.Management that the code names: connection and call options,
// enumerations (CIM types, text formats, security levels, status codes), ManagementException and
// ManagementDateTimeConverter (DMTF date and interval strings).
using System.Collections.Specialized;
using System.Globalization;

namespace System.Management
{
    public enum CimType
    {
        None = 0, SInt8 = 16, UInt8 = 17, SInt16 = 2, UInt16 = 18, SInt32 = 3, UInt32 = 19, SInt64 = 20, UInt64 = 21,
        Real32 = 4, Real64 = 5, Boolean = 11, String = 8, DateTime = 101, Reference = 102, Char16 = 103, Object = 13
    }

    public enum TextFormat { Mof = 0, CimDtd20 = 1, WmiDtd20 = 2 }

    public enum ImpersonationLevel { Default = 0, Anonymous = 1, Identify = 2, Impersonate = 3, Delegate = 4 }

    public enum AuthenticationLevel { Unchanged = -1, Default = 0, None = 1, Connect = 2, Call = 3, Packet = 4, PacketIntegrity = 5, PacketPrivacy = 6 }

    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        AccessDenied = unchecked((int)0x80041003),
        InvalidParameter = unchecked((int)0x80041008),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E)
    }

    public class ManagementException : SystemException
    {
        public ManagementException() : this(ManagementStatus.Failed) { }
        public ManagementException(string message) : this(message, null) { }
        public ManagementException(string message, Exception innerException) : base(message, innerException) { ErrorCode = ManagementStatus.Failed; }

        internal ManagementException(ManagementStatus status) : base(Text(status))
        {
            ErrorCode = status;
        }

        public ManagementStatus ErrorCode { get; private set; }
        public ManagementBaseObject ErrorInformation { get { return null; } }

        static string Text(ManagementStatus s)
        {
            switch (s)
            {
                case ManagementStatus.NotFound: return "Not found ";
                case ManagementStatus.InvalidNamespace: return "Invalid namespace ";
                case ManagementStatus.InvalidClass: return "Invalid class ";
                case ManagementStatus.InvalidQuery: return "Invalid query ";
                case ManagementStatus.InvalidMethod: return "Invalid method ";
                case ManagementStatus.InvalidParameter: return "Invalid parameter ";
                case ManagementStatus.AccessDenied: return "Access denied ";
                default: return "Generic failure ";
            }
        }
    }

    public class ManagementNamedValueCollection : NameObjectCollectionBase
    {
        public void Add(string name, object value) { BaseAdd(name, value); }
        public void Remove(string name) { BaseRemove(name); }
        public void RemoveAll() { BaseClear(); }
        public object this[string name] { get { return BaseGet(name); } }
    }

    public abstract class ManagementOptions : ICloneable
    {
        public static readonly TimeSpan InfiniteTimeout = TimeSpan.MaxValue;
        public ManagementNamedValueCollection Context { get; set; }
        public TimeSpan Timeout { get; set; } = InfiniteTimeout;
        public virtual object Clone() { return MemberwiseClone(); }
    }

    public class ConnectionOptions : ManagementOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public string Locale { get; set; }
        public ImpersonationLevel Impersonation { get; set; } = ImpersonationLevel.Impersonate;
        public AuthenticationLevel Authentication { get; set; } = AuthenticationLevel.Unchanged;
        public bool EnablePrivileges { get; set; }
    }

    public class EnumerationOptions : ManagementOptions
    {
        public bool ReturnImmediately { get; set; } = true;
        public bool Rewindable { get; set; } = true;
        public int BlockSize { get; set; } = 1;
        public bool UseAmendedQualifiers { get; set; }
        public bool EnsureLocatable { get; set; }
        public bool PrototypeOnly { get; set; }
        public bool DirectRead { get; set; }
        public bool EnumerateDeep { get; set; }
    }

    public class ObjectGetOptions : ManagementOptions
    {
        public ObjectGetOptions() { }
        public ObjectGetOptions(ManagementNamedValueCollection context) { Context = context; }

        public ObjectGetOptions(ManagementNamedValueCollection context, TimeSpan timeout, bool useAmendedQualifiers)
        {
            Context = context;
            Timeout = timeout;
            UseAmendedQualifiers = useAmendedQualifiers;
        }

        public bool UseAmendedQualifiers { get; set; }
    }

    public class InvokeMethodOptions : ManagementOptions
    {
        public InvokeMethodOptions() { }

        public InvokeMethodOptions(ManagementNamedValueCollection context, TimeSpan timeout)
        {
            Context = context;
            Timeout = timeout;
        }
    }

    public class PutOptions : ManagementOptions { }

    public class DeleteOptions : ManagementOptions { }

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

        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime d = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            if (dmtfDate.Length < 25 || dmtfDate.Substring(22, 3) == "***") return d;
            int offset = int.Parse(dmtfDate.Substring(21, 4), CultureInfo.InvariantCulture);
            return new DateTime((d - TimeSpan.FromMinutes(offset)).Ticks, DateTimeKind.Utc).ToLocalTime();
        }

        public static string ToDmtfTimeInterval(TimeSpan timespan)
        {
            return timespan.Days.ToString("00000000") + timespan.Hours.ToString("00") + timespan.Minutes.ToString("00") +
                timespan.Seconds.ToString("00") + "." + (timespan.Ticks % TimeSpan.TicksPerSecond / 10).ToString("000000") + ":000";
        }

        public static TimeSpan ToTimeSpan(string dmtfTimespan)
        {
            Func<int, int, int> n = (at, len) => int.Parse(dmtfTimespan.Substring(at, len), CultureInfo.InvariantCulture);
            return new TimeSpan(n(0, 8), n(8, 2), n(10, 2), n(12, 2)) + TimeSpan.FromTicks(n(15, 6) * 10L);
        }
    }
}
