/*
 * Represents a Hyper-V snapshot by wrapping its WMI settings object, reading related WMI instances
 * on first access and caching them. Resources gathers the resource allocation settings associated
 * with Settings, and also the storage allocation settings when the host OS name contains "2012".
 * VHDs filters Resources by disk subtype and wraps each match together with the owning VM. Parent
 * and Child walk the parent-child settings association in opposite directions. Settings and VM
 * must both be set before Resources or VHDs are read, and the constructor sets both.
 */
using System;
using System.Management;
using TalriRen.HyperV.WMI;
using TalriRen.HyperV.Networking;
using System.Collections.Generic;

namespace TalriRen.HyperV.Computer
{
    public class Snapshot
    {
        #region Private Members
        private VirtualSystemSettingData m_settings = null;
        private List<ResourceAllocationSettingData> m_resources = null;
        private VirtualSystemSettingData m_parent = null;
        private VirtualSystemSettingData m_child = null;
        private VirtualMachine m_vm;

        private List<VHD> m_vhds = null;

        #endregion

        #region Public Properties

        public VirtualMachine VM
        {
          get { return m_vm; }
          set { m_vm = value; }
        }

        public virtual List<VHD> VHDs
        {
          get
          {
            // An empty list counts as unbuilt, so a snapshot with no disks filters the cached
            // Resources again on every read.
            if (m_vhds == null || m_vhds.Count == 0)
            {
              m_vhds = new List<VHD>();
              // Only resources whose subtype is the virtual hard disk of the host's namespace
              // become VHD entries.
              if (m_vm.Host.OSName.Contains("2012"))
              {
                foreach (var res in Resources)
                  if (res.ResourceSubType == "Microsoft:Hyper-V:Virtual Hard Disk")
                    m_vhds.Add(new VHD(m_vm, res));
              }
              else
              {
                foreach (var res in Resources)
                  if (res.ResourceSubType == "Microsoft Virtual Hard Disk")
                    m_vhds.Add(new VHD(m_vm, res));
              }
            }

            return m_vhds;
          }
        }

        public VirtualSystemSettingData Child
        {
            get
            {
                // A null result is not remembered, so when no child exists the WMI query runs
                // again on each access.
                if (m_child == null)
                {
                    // With this settings object in the Antecedent role, the query returns the
                    // Dependent end of the association, which is the child settings.
                    ManagementObjectCollection resources = this.Settings.LateBoundObject.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_ParentChildSettingData", null, null, "Dependent", "Antecedent", false, null);
                    foreach (ManagementObject resource in resources)
                    {
                        //Should only be 1, but doing it right in case MS decides to have more than one down the road
                        m_child = new VirtualSystemSettingData(resource);
                        break;
                    }
                }

                return m_child;
            }
        }

        public VirtualSystemSettingData Parent
        {
            get
            {
                if (m_parent == null)
                {
                    // The roles are swapped from Child: this object is the Dependent, so the
                    // Antecedent that comes back is the parent.
                    ManagementObjectCollection resources = this.Settings.LateBoundObject.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_ParentChildSettingData", null, null, "Antecedent", "Dependent", false, null);
                    foreach (ManagementObject resource in resources)
                    {
                        //Should only be 1, but doing it right in case MS decides to have more than one down the road
                        m_parent = new VirtualSystemSettingData(resource);
                        break;
                    }
                }

                return m_parent;
            }
        }


        public List<ResourceAllocationSettingData> Resources
        {
            get
            {
                // The list is built once from WMI and never refreshed, so later changes on the
                // host are not seen by this instance.
                if (m_resources == null)
                {
                    m_resources = new List<ResourceAllocationSettingData>();
                    foreach (ManagementObject resource in this.Settings.LateBoundObject.GetRelated("Msvm_ResourceAllocationSettingData"))
                    {
                        m_resources.Add(new ResourceAllocationSettingData(resource));
                    }
                    // v2 hosts keep the disks' settings as storage allocation settings.
                    if (m_vm.Host.OSName.Contains("2012"))
                    {
                        foreach (ManagementObject resource in this.Settings.LateBoundObject.GetRelated("Msvm_StorageAllocationSettingData"))
                        {
                            m_resources.Add(new ResourceAllocationSettingData(resource));
                        }
                    }
                }

                return m_resources;
            }
        }


        /// <summary>
        /// The Settings in the WMI Management
        /// </summary>
        public VirtualSystemSettingData Settings
        {
            get { return m_settings; }
            set { m_settings = value; }
        }
        #endregion

        /// <summary>
        /// Neither argument is checked, and a null vm makes Resources and VHDs throw a
        /// NullReferenceException when they read the host's OS name.
        /// </summary>
        public Snapshot(VirtualMachine vm, VirtualSystemSettingData settings)
        {
            this.Settings = settings;
            this.VM = vm;
        }
    }
}
