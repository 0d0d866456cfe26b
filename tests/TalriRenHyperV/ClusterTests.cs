using System.IO;
using System.Linq;
using System.Management;
using NimbusCommon;
using TalriRen.HyperV;
using TalriRen.HyperV.ActiveDirectory;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.FailoverClustering;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>Computer accounts in the domain, and the failover cluster found through them.</summary>
    [Collection(WmiSamples.Name)]
    public class ClusterTests
    {
        [Fact]
        public void ComputersAreFoundInTheDomainByName()
        {
            using (DomainController dc = new DomainController())
            {
                AD ad = new AD(dc.Domain, DomainController.Admin, DomainController.Password);
                Assert.Equal(DomainController.Sid("HV1"), ad.getComputerSIDByName("hv1"));
                Assert.True(ad.isComputerInDomain("HV2"));
                Assert.False(ad.isComputerInDomain("hv3"));
                Assert.False(new AD(dc.Domain, DomainController.Admin, "wrong").isComputerInDomain("hv1"));
                Assert.Equal("hv2", ad.getComputerNameBySID(DomainController.Sid("HV2")));

                // A host saved by its SID is reached by its name.
                WmiSamples.Use(WmiSamples.Folder);
                Assert.Equal("hv2", new HyperVWrapper(DomainController.Sid("HV2"), dc.Domain, DomainController.Admin, DomainController.Password).Host.Name);
            }
        }

        // The cluster of hv1, with hv1 and hv2 members of the domain.
        private static Cluster Clustered(DomainController dc, FreshSamples samples)
        {
            foreach (string host in new[] { "hv1", "hv2" })
            {
                string file = Path.Combine(samples.Folder, host + ".xml");
                File.WriteAllText(file, File.ReadAllText(file).Replace("<Domain>WORKGROUP</Domain>", "<Domain>" + dc.Domain + "</Domain>"));
            }
            return ClusterFinder.getClusterForHost(new Host(new ConnectionContext("hv1", DomainController.Admin, DomainController.Password)));
        }

        [Fact]
        public void AClusteredHostIsReadWithItsClusterNodesAndMachines()
        {
            using (DomainController dc = new DomainController())
            using (FreshSamples samples = new FreshSamples())
            {
                string hv1 = Path.Combine(samples.Folder, "hv1.xml");
                File.WriteAllText(hv1, File.ReadAllText(hv1).Replace("Node and Disk Majority", "No Majority: Disk Only"));
                Cluster cluster = Clustered(dc, samples);

                FailoverCluster fc = cluster.FailoverCluster;
                Assert.Equal(new object[] { "HVCLUSTER", DomainController.Sid("HVCLUSTER"), "Cluster Disk 1", Quorum.QuorumTypes.DiskOnly },
                    new object[] { fc.Name, fc.ID, fc.Quorum.Name, fc.QuorumType });
                Assert.Equal(new[] { "HV1", "HV2" }, fc.Nodes.Select(n => n.Name));
                Assert.Equal(new[] { DomainController.Sid("HV1"), DomainController.Sid("HV2") }, cluster.FailoverHosts.Select(h => h.Host.ID));
                FailoverClusterVirtualMachine web = Assert.Single(cluster.VMs);
                Assert.Equal(new[] { "web01", "web01", "Virtual Machine Configuration web01" },
                    new[] { web.VM.Name, web.Resource_Group.Name, web.Resource_VM_Config.Name });
                Assert.Equal("HV1", cluster.getHostForVMID(web.VM.ID).Node.Name);

                // The host reports the cluster as its pool.
                HostServer server = new HostServer(1, "hv1", DomainController.Admin, DomainController.Password, VirtType.HyperV, true);
                XenPool pool = new HyperVWrapper(server).getPool();
                Assert.Equal(new object[] { fc.ID, fc.ID, "HVCLUSTER", "HV1", "Cluster Disk 1", true },
                    new object[] { server.PoolID, pool.UUID, pool.Name, pool.MasterHost, pool.DefaultSR, pool.HaEnabled });
                // So do its nodes, each with its machines.
                Assert.Equal(new[] { fc.ID + " " + fc.ID + "," + fc.ID, fc.ID + " " + fc.ID },
                    new HyperVWrapper(server).getHostsInPool().Select(h => h.PoolID + " " + string.Join(",", h.guests.Select(g => g.PoolID))));
            }
        }

        [Fact]
        public void MachinesGroupsAndVolumesAreMovedAndChangedInTheCluster()
        {
            using (DomainController dc = new DomainController())
            using (FreshSamples samples = new FreshSamples())
            {
                Cluster cluster = Clustered(dc, samples);
                FailoverCluster fc = cluster.FailoverCluster;
                FailoverClusterVirtualMachine web = Assert.Single(cluster.VMs);
                Node hv1 = fc.Nodes[0];
                Node hv2 = fc.Nodes[1];

                // A group moved to another node takes its machine to that node's Hyper-V; a live
                // migration brings it back.
                web.quickMigrate(hv2);
                Cluster moved = Clustered(dc, samples);
                Assert.Equal("HV2", moved.getHostForVMID(web.VM.ID).Node.Name);
                Assert.Equal("web01", Assert.Single(moved.VMs).VM.Name);
                moved.VMs[0].liveMigrate(hv1);
                Assert.Equal("HV1", Clustered(dc, samples).getHostForVMID(web.VM.ID).Node.Name);

                ClusteredSharedVolume csv = Assert.Single(fc.CSVs);
                Assert.Equal("HV1", csv.OwnerNode.Name);
                csv.moveToNewHost(hv2);
                csv.turnOnMaintenance();
                csv.refresh();
                Assert.Equal(new object[] { "HV2", true }, new object[] { csv.OwnerNode.Name, csv.MSCluster_Resource.GetRelated("MSCluster_ClusterSharedVolume").Cast<ManagementObject>().Single()["MaintenanceMode"] });

                // A new group takes a free name; an available disk becomes a cluster disk.
                ResourceGroup group = ResourceGroup.CreateGroup(fc, "web01");
                group.setGroupType(ResourceGroup.VirtualMachineGroupType);
                Disk disk = Assert.Single(fc.AvailableDisk).addToCluster();
                fc.refresh();
                Assert.Equal(new[] { "web01 111", group.Name + " 111" }, fc.ResourceGroups.Select(g => g.Name + " " + g.GroupType));
                Assert.Equal("Cluster Disk 3", disk.Name);
                Assert.Empty(fc.AvailableDisk);

                // The new group holds no machine yet: it is listed without one.
                Cluster regrouped = Clustered(dc, samples);
                Assert.Equal(new[] { "web01", null }, regrouped.VMs.Select(v => v.VM == null ? null : v.VM.Name));
                Assert.Null(regrouped.getFailoverVMForVM(regrouped.FailoverHosts[0].Host.findVMByName("db01")));
            }
        }
    }
}
