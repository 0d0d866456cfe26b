/*
 * Typed wrappers over Hyper-V WMI setting-data classes. Each wrapper passes a ManagementObject
 * (or, for VirtualSystemSettingData, also a path) to WmiObject. Its properties read through the
 * inherited Get<T> by WMI property name, and several classes add nothing but a constructor.
 */
using System.Management;

namespace TalriRen.HyperV.WMI
{
    /// <summary>
    /// Msvm_VirtualSystemSettingData: a machine's settings, or one of its snapshots.
    /// </summary>
    public class VirtualSystemSettingData : WmiObject
    {
        public VirtualSystemSettingData(ManagementObject obj) : base(obj) { }
        /// <summary>
        /// Builds the wrapper from a WMI path instead of an object already fetched.
        /// </summary>
        public VirtualSystemSettingData(ManagementPath path) : base(path) { }

        /// <summary>
        /// Each name passed to Get must match the WMI property name exactly; a misspelling only
        /// shows at run time.
        /// </summary>
        public string InstanceID { get { return Get<string>("InstanceID"); } }

        /// <summary>
        /// A new, unsaved instance of the class in the scope, to be filled and passed as text.
        /// </summary>
        public static VirtualSystemSettingData CreateInstance(ManagementScope scope)
        {
            // The instance comes from ManagementClass.CreateInstance and is not written to WMI.
            // Nothing is stored until a caller passes it to a method.
            ManagementClass cls = new ManagementClass(scope, new ManagementPath("Msvm_VirtualSystemSettingData"), null);
            return new VirtualSystemSettingData(cls.CreateInstance());
        }
    }

    /// <summary>
    /// Msvm_ResourceAllocationSettingData (also used over Msvm_StorageAllocationSettingData).
    /// </summary>
    public class ResourceAllocationSettingData : WmiObject
    {
        /// <summary>
        /// ResourceType values the callers compare with.
        /// </summary>
        public static class ResourceType_Defs
        {
            /// <summary>
            /// Compared against ResourceType to tell IDE controllers from SCSI controllers.
            /// </summary>
            public const ushort IDE_Controller = 5;
            public const ushort SCSI_Controller = 6;
        }

        public ResourceAllocationSettingData(ManagementObject obj) : base(obj) { }

        /// <summary>
        /// Read as ushort, the type of the ResourceType_Defs constants it is compared with.
        /// </summary>
        public ushort ResourceType { get { return Get<ushort>("ResourceType"); } }
        public string ResourceSubType { get { return Get<string>("ResourceSubType"); } }
        public string Address { get { return Get<string>("Address"); } }
        public string Parent { get { return Get<string>("Parent"); } }
        /// <summary>
        /// Connection and HostResource are read as string arrays rather than single strings, since
        /// each can hold several values.
        /// </summary>
        public string[] Connection { get { return Get<string[]>("Connection"); } }
        public string[] HostResource { get { return Get<string[]>("HostResource"); } }
        public string Caption { get { return Get<string>("Caption"); } }
        public string ElementName { get { return Get<string>("ElementName"); } }
        public string InstanceID { get { return Get<string>("InstanceID"); } }
        public ulong VirtualQuantity { get { return Get<ulong>("VirtualQuantity"); } }
    }

    /// <summary>
    /// Msvm_MemorySettingData.
    /// </summary>
    public class MemorySettingData : WmiObject
    {
        public MemorySettingData(ManagementObject obj) : base(obj) { }

        /// <summary>
        /// AllocationUnits, read beside it, names the unit in which VirtualQuantity is counted.
        /// </summary>
        public ulong VirtualQuantity { get { return Get<ulong>("VirtualQuantity"); } }
        public string AllocationUnits { get { return Get<string>("AllocationUnits"); } }
    }

    /// <summary>
    /// Msvm_ProcessorSettingData.
    /// </summary>
    public class ProcessorSettingData : WmiObject
    {
        public ProcessorSettingData(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// The settings of a network adapter; Address is its MAC.
    /// </summary>
    public abstract class EthernetPortSettingData : WmiObject
    {
        /// <summary>
        /// Protected because the class is abstract; only the emulated and synthetic adapter
        /// wrappers create it, and both share the three properties below.
        /// </summary>
        protected EthernetPortSettingData(ManagementObject obj) : base(obj) { }

        public string InstanceID { get { return Get<string>("InstanceID"); } }
        public string ElementName { get { return Get<string>("ElementName"); } }
        public string Address { get { return Get<string>("Address"); } }
    }

    /// <summary>
    /// Msvm_EmulatedEthernetPortSettingData (legacy network adapter).
    /// </summary>
    public class EmulatedEthernetPortSettingData : EthernetPortSettingData
    {
        /// <summary>
        /// Differs from the synthetic wrapper only in its type; InstanceID, ElementName and Address
        /// come from the base.
        /// </summary>
        public EmulatedEthernetPortSettingData(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_SyntheticEthernetPortSettingData.
    /// </summary>
    public class SyntheticEthernetPortSettingData : EthernetPortSettingData
    {
        public SyntheticEthernetPortSettingData(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_VirtualSystemGlobalSettingData (v1).
    /// </summary>
    public class VirtualSystemGlobalSettingData : WmiObject
    {
        /// <summary>
        /// Adds only a constructor over the v1 class; no typed property is read through it.
        /// </summary>
        public VirtualSystemGlobalSettingData(ManagementObject obj) : base(obj) { }
    }

    /// <summary>
    /// Msvm_VirtualSystemManagementServiceSettingData: the host's default folders.
    /// </summary>
    public class VirtualSystemManagementServiceSettingData : WmiObject
    {
        public VirtualSystemManagementServiceSettingData(ManagementObject obj) : base(obj) { }

        /// <summary>
        /// Both folders come back as plain strings, with no check here that they exist.
        /// </summary>
        public string DefaultExternalDataRoot { get { return Get<string>("DefaultExternalDataRoot"); } }
        public string DefaultVirtualHardDiskPath { get { return Get<string>("DefaultVirtualHardDiskPath"); } }
    }

    /// <summary>
    /// The setting data of the integration components (Msvm_*ComponentSettingData).
    /// </summary>
    public class HeartbeatComponentSettingData : WmiObject
    {
        /// <summary>
        /// Adds only a constructor, as do the four component wrappers below.
        /// </summary>
        public HeartbeatComponentSettingData(ManagementObject obj) : base(obj) { }
    }

    public class KvpExchangeComponentSettingData : WmiObject
    {
        public KvpExchangeComponentSettingData(ManagementObject obj) : base(obj) { }
    }

    public class TimeSyncComponentSettingData : WmiObject
    {
        public TimeSyncComponentSettingData(ManagementObject obj) : base(obj) { }
    }

    public class ShutdownComponentSettingData : WmiObject
    {
        public ShutdownComponentSettingData(ManagementObject obj) : base(obj) { }
    }

    public class VssComponentSettingData : WmiObject
    {
        public VssComponentSettingData(ManagementObject obj) : base(obj) { }
    }
}
