/*
 * Wraps one storage element attached to a virtual machine, such as a VHD or AVHD, around its
 * ResourceAllocationSettingData record. The disk's type, name, ID and size are all read live from
 * that record, so changing Settings changes what they return.
 */
using System;
using System.Management;
using TalriRen.HyperV.WMI;


/* --------------- Description ----------------------------
 * This class provides an representation of an 
 * VHD / AVHD or other storage elements
 * ---------------------------------------------------------*/
namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// Subclasses may override Settings and the derived properties. Each of those properties
    /// dereferences Settings, so they throw while it is null.
    /// </summary>
    public abstract class HardDisk
    {
        private ResourceAllocationSettingData m_settings = null;
        public virtual ResourceAllocationSettingData Settings
        {
            get { return m_settings; }
            set { m_settings = value; }
        }

        private VirtualMachine m_vm;
        private Host m_host;

        public Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }
        public VirtualMachine VM
        {
            get { return m_vm; }
            set { m_vm = value; }
        }
        public virtual string Type
        {
            get { return Settings.Caption; }
        }

        public virtual string Name
        {
            get { return Settings.ElementName; }
        }

        public virtual string ID
        {
            get { return Settings.InstanceID; }
        }

        public virtual long Size
        {
            // VirtualQuantity from the settings record is converted to a long without any unit
            // scaling.
            get { return Convert.ToInt64(Settings.VirtualQuantity); }
        }

        /// <summary>
        /// vm must not be null, because its Host is read at once. Host is copied then, so it does
        /// not follow later changes to vm.Host.
        /// </summary>
        public HardDisk(VirtualMachine vm, ResourceAllocationSettingData diskSettings)
        {
            VM = vm;
            Host = vm.Host;
            Settings = diskSettings;
        }
    }


    /* --------------- Description -------------------------
     * Represents a physical hard disk.
     * -----------------------------------------------------*/
    public class PhysicalHardDisk : HardDisk
    {
        /// <summary>
        /// Adds no behaviour of its own and relies entirely on the base settings wrapper.
        /// </summary>
        public PhysicalHardDisk(VirtualMachine vm, ResourceAllocationSettingData diskSettings)
            : base(vm,diskSettings)
        {
        }
    }
}
