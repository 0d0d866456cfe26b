using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer 
{
    /// <summary>
    /// Wrapper class for the processor and processor settings of a virtual machine
    /// </summary>
    public class Processor
    {
        #region FIELDS

        private WMI.Processor m_wmiProcessor = null;
        private WMI.ProcessorSettingData m_wmiProcessorSettings = null;
        private VirtualMachine m_vm = null;

        #endregion

        #region PROPERTIES

        protected VirtualMachine VM
        {
            get { return m_vm; }
            set { m_vm = value; }
        }

        protected WMI.Processor WMI_Processor
        {
            get { return m_wmiProcessor; }
            set { m_wmiProcessor = value; }
        }

        protected WMI.ProcessorSettingData WMI_ProcessorSettings
        {
            get { return m_wmiProcessorSettings; }
            set { m_wmiProcessorSettings = value; }
        }

        #endregion

        /// <summary>
        /// Initialize a new instance of the <see cref="Processor"/> class.
        /// </summary>
        /// <param name="vm">The virtual machine the processor belongs to.</param>
        /// <param name="processorSettings">The processor settings.</param>
        /// <param name="processor">The processor.</param>
        public Processor(VirtualMachine vm, ProcessorSettingData processorSettings, WMI.Processor processor)
        {
            VM= vm;
            WMI_Processor = processor;
            WMI_ProcessorSettings = processorSettings;
        }
    }
}
