using System.ComponentModel;
using System.IO;
using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class DiskUtilTests
    {
        /// <summary>
        /// A share's size and free space are those of the disk holding it: \\phys1\admin$ is the
        /// folder /phys1/admin$ here. A host that cannot be reached has no free space, and no size.
        /// </summary>
        [Fact]
        public void AShareHasTheSpaceOfItsDisk()
        {
            Directory.CreateDirectory(@"\\phys1\admin$");
            DriveInfo disk = DriveInfo.GetDrives().Where(d => "/phys1/admin$".StartsWith(d.RootDirectory.FullName))
                .OrderBy(d => d.RootDirectory.FullName.Length).Last();

            Assert.Equal(disk.TotalSize, DiskUtil.getDriveSize(@"\\phys1\admin$"));
            Assert.InRange(DiskUtil.getFreeSpace(@"\\phys1\admin$"), disk.TotalFreeSpace - (1L << 30), disk.TotalFreeSpace + (1L << 30));

            Assert.Equal(0, DiskUtil.getFreeSpace(@"\\no-such-host\share"));
            Assert.Equal(53, Assert.Throws<Win32Exception>(() => DiskUtil.getDriveSize(@"\\no-such-host\share")).NativeErrorCode);
        }
    }
}
