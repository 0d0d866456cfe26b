/*
 * Holds a virtual machine together with its WMI memory setting data and its current memory object;
 * all three come in through the constructor, can be replaced through the setters, and no WMI call
 * is made here.
 */
using System;
using System.Management;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public class Memory
    {
        MemorySettingData m_wmiMemorySettings = null;
        TalriRen.HyperV.WMI.Memory m_wmiMemory = null;

        VirtualMachine m_vm = null;

        /// <summary>
        /// Protected, so only derived types can read or replace the owning machine.
        /// </summary>
        protected VirtualMachine VM
        {
            get { return m_vm; }
            set { m_vm = value; }
        }

        public TalriRen.HyperV.WMI.MemorySettingData Settings
        {
            get { return m_wmiMemorySettings; }
            set { m_wmiMemorySettings = value; }
        }

        public TalriRen.HyperV.WMI.Memory CurrentMemory
        {
            get { return m_wmiMemory; }
            set { m_wmiMemory = value; }
        }

        public Memory(VirtualMachine vm, TalriRen.HyperV.WMI.MemorySettingData memorySettings, TalriRen.HyperV.WMI.Memory memory)
        {
            VM = vm;
            CurrentMemory = memory; 
            Settings = memorySettings; 
        }
    }
}
