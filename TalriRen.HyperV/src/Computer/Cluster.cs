/*
 * Wraps a failover cluster reached through one connection context and an AD object, and builds two
 * lazily cached lists from it: one host wrapper per cluster node and one virtual machine entry per
 * virtual machine resource group. The VMs list depends on FailoverHosts, because each group's VmID
 * is matched against the machines every host reports, so reading VMs first also fills the host
 * list. Both lists are built on first read and kept for the object's lifetime, and nothing shown
 * clears them, so later cluster changes are not picked up. The lookup methods scan these cached
 * lists in order and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using TalriRen.HyperV.ActiveDirectory;
using TalriRen.HyperV.FailoverClustering;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public class Cluster
    {
        /// <summary>
        /// Supplies the domain suffix for each node's host name, and is handed to every DomainHost
        /// and to the FailoverCluster.
        /// </summary>
        private TalriRen.HyperV.ActiveDirectory.AD m_ad;
        /// <summary>
        /// These credentials are reused for every per-node connection built in FailoverHosts.
        /// </summary>
        private ConnectionContext   m_context;
        /// <summary>
        /// Null until FailoverHosts is first read; the null check is what marks the list as not yet
        /// built, and the same holds for m_vms.
        /// </summary>
        private List<FailoverClusterHost> m_failoverHosts = null;
        private List<FailoverClusterVirtualMachine> m_vms = null;
        /// <summary>
        /// Created once in the constructor; every read of Nodes and ResourceGroups goes through
        /// this one object.
        /// </summary>
        private TalriRen.HyperV.FailoverClustering.FailoverCluster m_failovercluster = null; 
       
        private TalriRen.HyperV.ActiveDirectory.AD AD
        {
            get
            {
                return m_ad;
            }
        }
        private ConnectionContext Context
        {
            get
            {
                return m_context;
            }
        }

        /// <summary>
        /// Each virtual machine group yields exactly one entry. It is built from the group's last
        /// "Virtual Machine" and last "Virtual Machine Configuration" resource, because later
        /// matches overwrite earlier ones, and either may be null if the group has none.
        /// </summary>
        public List<FailoverClusterVirtualMachine> VMs
        {
            get
            {
                if (m_vms == null)
                {
                    //Contact cluster, find virtual machine resource groups
                    //and all the nodes they can migrate between. 
                    m_vms = new List<FailoverClusterVirtualMachine>();                  
                    foreach (ResourceGroup rg in FailoverCluster.ResourceGroups)
                    {
                        ResourceGroup rgVM = null;
                        FailoverClustering.Resource vmResource = null;
                        FailoverClustering.Resource vmConfigResource = null;

                        if (rg.GroupType == ResourceGroup.VirtualMachineGroupType) //All virtual machine rgs == 111
                        {
                            rgVM = rg; 
                            foreach(FailoverClustering.Resource res in rgVM.Resources)
                            {
                                if (res.TypeName == "Virtual Machine")
                                {
                                    vmResource = res;                                    
                                }
                                else if (res.TypeName == "Virtual Machine Configuration")
                                {
                                    vmConfigResource = res; 
                                }
                            }
                            // Parse the virtual machine resources, find the one which has the 
                            // correct resource id; 
                            VirtualMachine vm = null;
                            // A group with no "Virtual Machine" resource has no machine to look for.
                            if (vmResource != null)
                            {
                                // The nested breaks stop at the first host whose machine ID equals
                                // the resource's VmID, compared case-insensitively through
                                // ToLower. If two hosts report the same ID, the host earlier in
                                // FailoverHosts wins.
                                foreach(FailoverClusterHost fcH in FailoverHosts)
                                {
                                    foreach(VirtualMachine ivm in fcH.Host.VMs)
                                    {
                                        System.Management.ManagementBaseObject obj = vmResource.PrivateProperties;
                                        // VmID is read from the WMI private properties of the
                                        // Virtual Machine resource; if no property has that name,
                                        // vm stays null for this host's machine.
                                        foreach (System.Management.PropertyData prop in obj.Properties)
                                        {
                                            if (prop.Name == "VmID")
                                            {
                                                if (prop.Value.ToString().ToLower() == ivm.ID.ToLower())
                                                {
                                                    vm = ivm;
                                                    break;
                                                }
                                            }
                                        }
                                        if (vm != null)
                                        {
                                            break;
                                        }
                                    }
                                    if (vm != null)
                                    {
                                        break;
                                    }
                                }
                            }
                            // Added even when no host reports the machine, so the entry's VM may
                            // be null; getFailoverVMForVM passes over such entries.
                            FailoverClusterVirtualMachine failoverVM = new FailoverClusterVirtualMachine(vm, vmResource, vmConfigResource, rgVM);
                            m_vms.Add(failoverVM);
                        }
                    }
                }
                return m_vms;
            }
        }

        /// <summary>
        /// Each node's host name is node.Name, a dot, and AD.Domain, so node "hv01" in domain
        /// "corp.local" becomes "hv01.corp.local". One DomainHost is created per node, in the order
        /// FailoverCluster.Nodes gives them.
        /// </summary>
        public List<FailoverClusterHost> FailoverHosts
        {
            get
            {
                if (m_failoverHosts == null)
                {
                    m_failoverHosts = new List<FailoverClusterHost>();         

                    //Contact the cluster, find the hosts it is supporting...
                    foreach (Node node in FailoverCluster.Nodes)
                    {
                        //Contact the node, get the host information
                        ConnectionContext hostContext = new ConnectionContext(node.Name + "." + AD.Domain, Context.Username, Context.Password);
                        DomainHost hostManager = new DomainHost(hostContext,AD);
                        m_failoverHosts.Add(new FailoverClusterHost(hostManager, node));
                    }
                }
                return m_failoverHosts;
            }
        }

        public FailoverCluster FailoverCluster
        {
            get
            {
                return m_failovercluster; 
            }
        }

        public Cluster(ConnectionContext context, TalriRen.HyperV.ActiveDirectory.AD ad)
        {
            m_context = context;
            m_ad = ad; 
            m_failovercluster = new TalriRen.HyperV.FailoverClustering.FailoverCluster(context, AD);
        }

        /// <summary>
        /// Exact, case-sensitive match on Host.ID; returns the first match, or null.
        /// </summary>
        public FailoverClusterHost getHostForHostID(string hostID)
        {
            foreach(FailoverClusterHost fch in this.FailoverHosts)
            {
                if (fch.Host.ID == hostID)
                {
                    return fch; 
                }
            }
            return null; 
        }

        public FailoverClusterHost getHostForVM(VirtualMachine vm)
        {
            return getHostForVMID(vm.ID);
        }

        /// <summary>
        /// Unlike the VMs property, this compares IDs with case-sensitive equality, so an ID that
        /// differs only in letter case finds no host. On first use, reading FailoverHosts here
        /// makes the per-node connections.
        /// </summary>
        public FailoverClusterHost getHostForVMID(String vmID)
        {
            //Parse the hosts, find one which has the virtual machine in question
            foreach(FailoverClusterHost hst in FailoverHosts)
            {
                foreach(VirtualMachine vm in hst.Host.VMs)
                {
                    if (vm.ID == vmID)
                    {
                        return hst; 
                    }
                }
            }
            return null; 
        }

        public FailoverClusterVirtualMachine addVMToCluster(VirtualMachine vm)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Scans the cached VMs list, which is built on first use; entries whose VM is null never
        /// match. vm must not be null.
        /// </summary>
        public FailoverClusterVirtualMachine getFailoverVMForVM(VirtualMachine vm)
        {
            foreach (FailoverClusterVirtualMachine fvm in VMs)
            {
                if (fvm.VM != null && fvm.VM.ID == vm.ID)
                {
                    return fvm;
                }
            }
            return null;
        }
    }
}
