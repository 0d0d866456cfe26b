/*
 * Gives a host access to three Hyper-V service objects: the virtual system management service, its
 * settings, and the image management service. On first use, each getter lists the instances of its
 * WMI class in the host's virtualization scope, wraps the first one and caches the wrapper for
 * this object's lifetime. Host must be set, as the constructor does, before any getter is read.
 */
using System.Management;
using TalriRen.HyperV.WMI;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV
{
    /// <summary>
    /// ManagementServices
    /// Convenient wrapper class for the hyper-v management services.
    /// </summary>
    
    public class ManagementServices
    {
        public VirtualSystemManagementServiceSettingData ManagementServiceSettings
        {
            get
            {
                // Later reads return the cached wrapper even if Host is changed through the
                // setter, since the cache is never cleared.
                if (m_managementServiceSettings == null)
                {
                    ManagementPath path = new ManagementPath("Msvm_VirtualSystemManagementServiceSettingData");
                    ManagementClass virtualSystemManagementServiceSettingData = new ManagementClass(Host.VirtualizationScope, path, null);
                    ManagementObjectCollection virtualSystemManagementServiceSettingDataCollection = virtualSystemManagementServiceSettingData.GetInstances();
                    ManagementObject virtualSystemManagementServiceSettingDataInstance = null;
                    // Only the first instance is kept; if the class has none, null is passed to
                    // the wrapper constructor.
                    foreach (ManagementObject item in virtualSystemManagementServiceSettingDataCollection)
                    {
                        virtualSystemManagementServiceSettingDataInstance = item;
                        break;
                    }
                    m_managementServiceSettings = new VirtualSystemManagementServiceSettingData(virtualSystemManagementServiceSettingDataInstance);
                }
                return m_managementServiceSettings;
            }
        }
        private Host m_host;
        public Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }
        public WMI.VirtualSystemManagementService VirtualSystemManagementService
        {
            get
            {
                if (m_virtualSystemManagementService == null)
                {
                    ManagementPath path = new ManagementPath("Msvm_VirtualSystemManagementService");
                    // Building the class object with the host's scope runs the query against that
                    // host's virtualization scope instead of the local default scope.
                    ManagementClass virtualSystemManagementServiceClass = new ManagementClass(Host.VirtualizationScope, path, null);
                    ManagementObjectCollection virtualSystemManagementServiceCollection = virtualSystemManagementServiceClass.GetInstances();
                    ManagementObject virtualSystemManagementServiceInstance = null;
                    foreach (ManagementObject item in virtualSystemManagementServiceCollection)
                    {
                        virtualSystemManagementServiceInstance = item;
                        break;
                    }
                    // Job.ErrorMessage relies on this wrapper's FormatError to turn job errors
                    // into text.
                    m_virtualSystemManagementService = new VirtualSystemManagementService(virtualSystemManagementServiceInstance);
                }
                return m_virtualSystemManagementService;
            }
        }
        public WMI.ImageManagementService ImageManagementService
        {
            get
            {
                if (m_imageManagementService == null)
                {
                    ManagementPath path = new ManagementPath("Msvm_ImageManagementService");
                    ManagementClass imageManagementServiceClass = new ManagementClass(Host.VirtualizationScope, path, null);
                    ManagementObjectCollection imageManagementServiceCollection = imageManagementServiceClass.GetInstances();
                    ManagementObject imageManagementServiceInstance = null;
                    foreach (ManagementObject item in imageManagementServiceCollection)
                    {
                        imageManagementServiceInstance = item;
                        break;
                    }
                    m_imageManagementService = new ImageManagementService(imageManagementServiceInstance);
                }
                return m_imageManagementService;
            }
        }
        private ImageManagementService m_imageManagementService = null;
        private VirtualSystemManagementService m_virtualSystemManagementService = null;
        private VirtualSystemManagementServiceSettingData m_managementServiceSettings = null;
        /// <summary>
        /// No service is queried here; each is fetched only on first access to its getter.
        /// </summary>
        public ManagementServices(Host host)
        {
            Host = host;
        } 
    }
}
