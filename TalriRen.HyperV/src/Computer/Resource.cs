using TalriRen.HyperV.WMI;
namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// Virtual Machines Resource class.
    /// Defines common functionality for all resource allocation settings objects.
    /// Though a bit uneccessary to define it, this makes it much easier to store
    /// and manipulate wider ranges of resources (like controllers and drives) in the
    /// virtual machine class. We just use them as generic resources until we need to fill 
    /// in specific operations on the actual resource (i.e. Disk Drives)
    /// </summary>

    public class Resource
    {
        /// <summary>
        /// Virtual so subclasses can return a more specific settings wrapper.
        /// </summary>
        public virtual ResourceAllocationSettingData Settings
        {
            get { return m_settings; }
            set { m_settings = value; }
        }
        protected ResourceAllocationSettingData m_settings = null;
        public Resource(ResourceAllocationSettingData settings)
        {
            Settings = settings;
        }
        
    }    
}
