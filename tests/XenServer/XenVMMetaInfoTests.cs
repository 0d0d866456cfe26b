/*
 * Checks that a XenVMMetaInfo carrying boot settings, platform flags, one VIF and one VBD survives
 * SerializerHelper serialization typed as its base VMMetaInfo. It comes back as the derived type
 * with each checked value intact, including the nested network of the VIF.
 */
using NimbusCommon;
using XenServer;
using Xunit;

namespace Tests.XenServer
{
    public class XenVMMetaInfoTests
    {
        [Fact]
        public void MetaInfoSurvivesTheStoredFormWithItsVifsAndVbds()
        {
            // 8L << 30 is 8 × 2^30 = 8589934592 bytes, or 8 GiB; the VBD size 40L << 30 is 40 GiB
            // in the same way.
            XenVMMetaInfo meta = new XenVMMetaInfo { Name = "db01", Uuid = "vm-2", NumCPUs = 4, Memory = 8L << 30, MemoryStaticMax = 8L << 30, HVMBootPolicy = "BIOS order", HVMShadowMultiplier = 1.5 };
            meta.HVMBootParams["order"] = "dc";
            meta.Platform["nx"] = "true";
            qVIF vif = new qVIF { uuid = "vif-1", mac = "8a:3c:5e:11:22:03", mtu = 9000 };
            vif.network.uuid = "net-1";
            vif.network.name = "Storage";
            meta.vifs.Add(vif);
            meta.vbds.Add(new qVBD { uuid = "vbd-1", name = "db01 0", size = 40L << 30, bootable = true, userdevice = "0", device = "xvda", vdi = "vdi-1" });

            // As the backup stores a VM's meta info and the restore reads it back.
            XenVMMetaInfo back = Assert.IsType<XenVMMetaInfo>(SerializerHelper.Deserialize<VMMetaInfo>(SerializerHelper.Serialize<VMMetaInfo>(meta)));

            Assert.Equal("db01", back.Name);
            Assert.Equal(4, back.NumCPUs);
            Assert.Equal(8L << 30, back.MemoryStaticMax);
            Assert.Equal(1.5, back.HVMShadowMultiplier);
            Assert.Equal("dc", back.HVMBootParams["order"]);
            Assert.Equal("true", back.Platform["nx"]);
            qVIF v = Assert.Single(back.vifs);
            // The nested network name comes back with the VIF, and mtu is compared as a boxed int,
            // as it was set.
            Assert.Equal(new object[] { "vif-1", "8a:3c:5e:11:22:03", 9000, "Storage" }, new object[] { v.uuid, v.mac, v.mtu, v.network.name });
            qVBD b = Assert.Single(back.vbds);
            Assert.Equal(new object[] { "vbd-1", 40L << 30, true, "0", "xvda", "vdi-1", (int)qVBD.DriveType.disk }, new object[] { b.uuid, b.size, b.bootable, b.userdevice, b.device, b.vdi, b.type });
        }
    }
}
