/*
 * Named constants for the Hyper-V WMI code: the display string of the virtual diskette controller
 * and the unsigned results that WMI methods return, so callers compare against names rather than
 * raw numbers.
 */
namespace TalriRen.HyperV.WMI
{
    //https://msdn.microsoft.com/en-us/library/hh850093(v=vs.85).aspx
    public static class OtherResourceType
    {
        public const string DisketteController = "Microsoft Virtual Diskette Controller";
    }

    public static class ReturnCode
    {
        public const uint Completed = 0;
        public const uint Started = 4096;
        /// <summary>
        /// The error codes run without gaps from Failed upward, one value per constant.
        /// </summary>
        public const uint Failed = 32768;
        public const uint AccessDenied = 32769;
        public const uint NotSupported = 32770;
        public const uint Unknown = 32771;
        public const uint Timeout = 32772;
        public const uint InvalidParameter = 32773;
        public const uint SystemInUse = 32774;
        public const uint InvalidState = 32775;
        public const uint IncorrectDataType = 32776;
        public const uint SystemNotAvailable = 32777;
        public const uint OutofMemory = 32778;
    }
}
