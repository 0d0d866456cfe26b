using System;
using System.Collections.Generic;
using TalriRen.HyperV.WMI;
using System.Management;

namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// Wraps one virtual machine's ComputerSystem and the host it runs on.
    /// </summary>
    public class VirtualComputer
    {
        Host m_host;

        public Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }
        /// <summary>
        /// Values match the EnabledState codes the ComputerSystem reports; CurrentState casts the
        /// raw number straight to this enum.
        /// </summary>
        public enum State
        {
            Unknown = 0,
            Enabled = 2, //Turned On
            Disabled = 3, //Turned Off
            Paused = 32768,
            Suspended = 32769, //Saved
            Starting = 32770, //A Hyper-V Virtual Machine is starting up.
            Snapshotting = 32771, //A Hyper-V Virtual Machine is capturing its current state in a snapshot.
            Saving = 32773, //A Hyper-V Virtual Machine is saving its state.
            Stopping = 32774,//A Hyper-V Virtual Machine is between an “On” status and an “Off” status. This is usually a short term status and will not be seen often.
            Pausing = 32776, //A Hyper-V Virtual Machine is moving to a “Paused” status.
            Resuming = 32777  //A Hyper-V Virtual Machine is moving from a “Paused” status.
        }

        protected ComputerSystem m_computerSystem = null;
        VirtualSystemGlobalSettingData m_globalSettings = null;
        public VirtualSystemGlobalSettingData GlobalSettings
        {
            get
            {
                if (m_globalSettings == null)
                {
                    // Only the first related global settings object is cached; if none exists it
                    // stays null and is searched again next time.
                    foreach (ManagementObject settings in ComputerSystem.LateBoundObject.GetRelated("Msvm_VirtualSystemGlobalSettingData"))
                    {
                        m_globalSettings = new VirtualSystemGlobalSettingData(settings);                        
                        break;
                    }
                }
                return m_globalSettings;
            }
        }
        public ComputerSystem ComputerSystem
        {
            get { return m_computerSystem; }
            set { m_computerSystem = value; }
        }

        public VirtualComputer()
        {

        }

        public VirtualComputer(Host host, ComputerSystem computerSystem)
        {
            Host = host;
            ComputerSystem = computerSystem;
        }

        public virtual string Name
        {
            get
            {
                return ComputerSystem.ElementName;
            }
            // The setter ignores assigned values; a subclass may override it.
            set
            {
            }
        }

        public virtual string ID
        {
            get
            {
                return ComputerSystem.Name;
            }
        }

        public VirtualComputer.State CurrentState
        {
            get
            {
                return (VirtualComputer.State)ComputerSystem.EnabledState;
            }
        }        
        public List<string> IPs = new List<string>();

        /// <summary>
        /// Only global settings are cached here, so this is the only field to reset.
        /// </summary>
        public virtual void refresh()
        {
            m_globalSettings = null;            
        }

        protected virtual bool changeState(VirtualComputer.State requestedState)
        {
            ManagementPath path;
            // The one-minute TimeSpan is passed as the method's time period argument.
            uint ret = ComputerSystem.RequestStateChange((UInt16)requestedState, new TimeSpan(0, 1, 0), out path);
            // 0 means the change finished at once and 4096 means it was started as a job; any
            // other code fails here.
            if (ret != ReturnCode.Completed && ret != ReturnCode.Started)
            {
                throw new Exception("Could not invoke request state change method, return value: " + ret);                
            }

            // The job is waited on even for return value 0, so the path returned on that result is
            // handed to WaitOnJob too.
            Job job = new Job(this.Host);
            if (!job.WaitOnJob(path))
            {
                throw new HyperVJobException("Could not change computer system state", job);                
            }
            return true;
        }
    }
}
