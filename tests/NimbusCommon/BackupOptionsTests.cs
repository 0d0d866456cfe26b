/*
 * Checks that BackupOptions survives serialize followed by deserialize: the snapshot flags, the
 * pre-VM script, the policy hosts, and each VM with its drives, paths, extensions and volumes.
 */
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class BackupOptionsTests
    {
        [Fact]
        public void SerializeRoundTripKeepsVmsFlagsAndPolicyHosts()
        {
            // Every list gets a value, and drives and policy hosts get two each, so loss or
            // reordering shows.
            var vm = new BackupVMInfo { VMID = 7, VmName = "web01", SnapUUID = "snap-1", SiteId = 2 };
            vm.drives.Add(0); vm.drives.Add(3);
            vm.excludePaths.Add("C:\\temp"); vm.includePaths.Add("D:\\data");
            vm.excludeExtensions.Add(".tmp"); vm.volumes.Add("C:");
            var opts = new BackupOptions { ShutdownVmBeforeSnap = true, PowerOnVmAfterSnap = false, preVmScript = "pre.bat" };
            opts.VMs.Add(vm);
            opts.policyHosts.Add(4); opts.policyHosts.Add(9);

            // A fresh instance, so each value checked below can only come from the serialized
            // text.
            var back = new BackupOptions();
            back.deserialize(opts.serialize());

            Assert.True(back.ShutdownVmBeforeSnap);
            Assert.False(back.PowerOnVmAfterSnap);
            Assert.Equal("pre.bat", back.preVmScript);
            // Order is kept: 4 before 9.
            Assert.Equal(new[] { 4, 9 }, back.policyHosts);
            var b = Assert.Single(back.VMs);
            Assert.Equal(7, b.VMID);
            Assert.Equal("web01", b.VmName);
            Assert.Equal("snap-1", b.SnapUUID);
            Assert.Equal(2, b.SiteId);
            Assert.Equal(new[] { 0, 3 }, b.drives);
            Assert.Equal(new[] { "C:\\temp" }, b.excludePaths);
            Assert.Equal(new[] { "D:\\data" }, b.includePaths);
            Assert.Equal(new[] { ".tmp" }, b.excludeExtensions);
            Assert.Equal(new[] { "C:" }, b.volumes);
        }
    }
}
