using System.Collections.Generic;
using NimbusCommon;
using NimbusCommon.Physical;
using Xunit;

namespace Tests.NimbusCommon
{
    public class VMMetaInfoTests
    {
        [Fact]
        public void PhysicalMachineMetaInfoSurvivesTheStoredForm()
        {
            Disk boot = new Disk { index = 0, size = 100UL << 30, description = "system disk" };
            boot.volumes.Add(new Volume { driveLetter = "C:", primary = true, bootable = true });
            Disk data = new Disk { index = 1, size = 50UL << 30, description = "data disk" };
            Computer puter = new Computer { DisplayName = "file01", NumCPUs = 4 };
            puter.Disks = new List<Disk> { boot, data };

            // As PhysicalTool stores it in the VM record and the restore side reads it back.
            string stored = SerializerHelper.Serialize<VMMetaInfo>(puter.getMetaInfo());
            VMMetaInfo back = SerializerHelper.Deserialize<VMMetaInfo>(stored);

            Assert.Equal("file01", back.Name);
            Assert.Equal(4, back.NumCPUs);
            Assert.Equal(1048576, back.MemoryStaticMin);
            Assert.Equal("dc", back.HVMBootParams["order"]);
            Assert.Equal("true", back.Platform["viridian"]);
            Assert.Equal(2, back.vbds.Count);
            Assert.True(back.vbds[0].bootable);
            Assert.Equal("system disk", back.vbds[0].description);
            Assert.False(back.vbds[1].bootable);
            Assert.Equal(50L << 30, back.vbds[1].size);
        }
    }
}
