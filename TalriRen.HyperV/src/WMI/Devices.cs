using System;
using System.Collections.Generic;
using System.Management;

namespace TalriRen.HyperV.WMI
{
    /// <summary>
    /// Msvm_ComputerSystem: a virtual machine, or the host itself.
    /// </summary>
    public class ComputerSystem : WmiObject
    {
        /// <summary>
        /// Guest addresses read from the key-value exchange items; filled by the host's VM list.
        /// </summary>
        public List<string> IPs = new List<string>();

        public ComputerSystem(ManagementObject obj) : base(obj) { }

        public string Name { get { return Get<string>("Name"); } }
        public string ElementName { get { return Get<string>("ElementName"); } }
        public ushort EnabledState { get { return Get<ushort>("EnabledState"); } }

        /// <summary>
        /// The timeout goes as a CIM interval (ddddddddhhmmss.mmmmmm:000).
        /// </summary>
        public uint RequestStateChange(ushort requestedState, TimeSpan timeoutPeriod, out ManagementPath job)
        {
            string interval = string.Format("{0:D8}{1:D2}{2:D2}{3:D2}.{4:D6}:000", timeoutPeriod.Days,
                timeoutPeriod.Hours, timeoutPeriod.Minutes, timeoutPeriod.Seconds, timeoutPeriod.Milliseconds * 1000);
            ManagementBaseObject o = Invoke("RequestStateChange", "RequestedState", requestedState, "TimeoutPeriod", interval);
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }
    }

    /// <summary>
    /// Msvm_Memory.
    /// </summary>
    public class Memory : WmiObject
    {
        public Memory(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_Processor.
    /// </summary>
    public class Processor : WmiObject
    {
        public Processor(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_EmulatedEthernetPort.
    /// </summary>
    public class EmulatedEthernetPort : WmiObject
    {
        public EmulatedEthernetPort(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_SyntheticEthernetPort.
    /// </summary>
    public class SyntheticEthernetPort : WmiObject
    {
        public SyntheticEthernetPort(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// The integration components (Msvm_*Component).
    /// </summary>
    public class HeartbeatComponent : WmiObject
    {
        public HeartbeatComponent(ManagementObject obj) : base(obj) { }
    }

    public class KvpExchangeComponent : WmiObject
    {
        public KvpExchangeComponent(ManagementObject obj) : base(obj) { }

        /// <summary>
        /// One Msvm_KvpExchangeDataItem instance text per item the guest publishes.
        /// </summary>
        public string[] GuestIntrinsicExchangeItems { get { return Get<string[]>("GuestIntrinsicExchangeItems"); } }
    }

    public class KvpExchangeDataItem : WmiObject
    {
        public KvpExchangeDataItem(ManagementObject obj) : base(obj) { }
    }

    public class TimeSyncComponent : WmiObject
    {
        public TimeSyncComponent(ManagementObject obj) : base(obj) { }
    }

    public class ShutdownComponent : WmiObject
    {
        public ShutdownComponent(ManagementObject obj) : base(obj) { }
    }

    public class VssComponent : WmiObject
    {
        public VssComponent(ManagementObject obj) : base(obj) { }

        public ushort[] OperationalStatus { get { return Get<ushort[]>("OperationalStatus"); } }
    }

    /// <summary>
    /// Msvm_SCSIProtocolController.
    /// </summary>
    public class SCSIProtocolController : WmiObject
    {
        public SCSIProtocolController(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_IDEController.
    /// </summary>
    public class IDEController : WmiObject
    {
        public IDEController(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_DiskDrive.
    /// </summary>
    public class DiskDrive : WmiObject
    {
        public DiskDrive(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_VirtualSwitch: Name is its unique id.
    /// </summary>
    public class VirtualSwitch : WmiObject
    {
        public VirtualSwitch(ManagementObject obj) : base(obj) { }

        public string Name { get { return Get<string>("Name"); } }
        public string ElementName { get { return Get<string>("ElementName"); } }
    }

    /// <summary>
    /// Msvm_MountedStorageImage: a disk image mounted on the host.
    /// </summary>
    public class MountedStorageImage : WmiObject
    {
        public MountedStorageImage(ManagementObject obj) : base(obj) { }

        public byte TargetId { get { return Get<byte>("TargetId"); } }
        public byte Lun { get { return Get<byte>("Lun"); } }
        public byte PortNumber { get { return Get<byte>("PortNumber"); } }
        public new string Path { get { return Get<string>("Path"); } }

        public uint UnPlug()
        {
            return ReturnValue(Invoke("UnPlug"));
        }
    }

    /// <summary>
    /// Msvm_StorageJob.
    /// </summary>
    public class StorageJob : WmiObject
    {
        public StorageJob(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_SummaryInformation: returned as an embedded object, so it has no path of its own.
    /// </summary>
    public class SummaryInformation
    {
        private ManagementBaseObject m_object;

        public SummaryInformation(ManagementBaseObject obj)
        {
            m_object = obj;
        }

        public ManagementBaseObject LateBoundObject { get { return m_object; } }
        public string GuestOperatingSystem { get { return WmiObject.To<string>(m_object["GuestOperatingSystem"]); } }
    }
}
