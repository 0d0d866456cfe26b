using System.Reflection;
using System.Runtime.Serialization;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class RestoreOptionsTests
    {
        [Fact]
        public void SerializedOptionsComeBackWithTheirTargetHost()
        {
            var ro = new RestoreOptions { sr_uuid = "sr-1", sr_name = "Local storage", force = true, boot = true, overwriteTarget = false,
                runBackup = true, pushReplicate = false, ova = true, replicationType = (int)ReplicationType.QHB_REP };
            ro.host = new HostServer { Id = 4, Name = "hv1", Username = "admin", Password = "pw", Port = 5985, UUID = "h-1", PoolID = "p-1", Type = VirtType.hyperv };

            RestoreOptions back = SerializerHelper.Deserialize<RestoreOptions>(SerializerHelper.Serialize(ro));

            Assert.Equal(new object[] { "sr-1", "Local storage", true, false, true, false, false, true, true, false, false, (int)ReplicationType.QHB_REP },
                new object[] { back.sr_uuid, back.sr_name, back.force, back.restore, back.boot, back.overwriteTarget, back.shutdownSource,
                    back.runBackup, back.ova, back.compressOVA, back.pushReplicate, back.replicationType });
            Assert.Equal(new object[] { 4, "hv1", "admin", "pw", 5985, "h-1", "p-1", VirtType.hyperv },
                new object[] { back.host.Id, back.host.Name, back.host.Username, back.host.Password, back.host.Port, back.host.UUID, back.host.PoolID, back.host.Type });
        }

        [Fact]
        public void OptionsSavedBeforeReplicationKeepTheReplicationDefaults()
        {
            var info = new SerializationInfo(typeof(RestoreOptions), new FormatterConverter());
            info.AddValue("hostname", "xen1"); info.AddValue("username", "root"); info.AddValue("password", "pw");
            info.AddValue("port", 443); info.AddValue("hostID", 2); info.AddValue("sr_uuid", "sr-2"); info.AddValue("sr_name", "nfs");
            info.AddValue("force", false); info.AddValue("restore", true); info.AddValue("boot", false);
            info.AddValue("overwriteTarget", true); info.AddValue("shutdownSource", true); info.AddValue("UUID", "h-2"); info.AddValue("POOLID", "p-2");

            var old = new RestoreOptions(info, new StreamingContext());

            Assert.Equal(new object[] { "xen1", 2, "p-2", true, true }, new object[] { old.host.Name, old.host.Id, old.host.PoolID, old.restore, old.shutdownSource });
            Assert.Equal(new[] { false, true }, new[] { old.runBackup, old.pushReplicate });
        }
    }
}
