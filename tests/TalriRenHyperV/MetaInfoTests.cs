using System.Runtime.Serialization;
using NimbusCommon;
using TalriRen.HyperV;
using Xunit;

namespace Tests.TalriRenHyperV
{
    // The Hyper-V metadata through the stored form (SerializerHelper); the objects are made
    // without their WMI sources, which only fill the same properties.
    public class MetaInfoTests
    {
        private static T Blank<T>()
        {
            return (T)FormatterServices.GetUninitializedObject(typeof(T));
        }

        private static T RoundTrip<T>(T value)
        {
            return SerializerHelper.Deserialize<T>(SerializerHelper.Serialize(value));
        }

        [Fact]
        public void VMMetaInfoKeepsItsDescription()
        {
            HyperVVMMetaInfo meta = Blank<HyperVVMMetaInfo>();
            meta.Description = "sql01";

            Assert.Equal("sql01", RoundTrip(meta).Description);
        }

        [Fact]
        public void VHDMetaInfoKeepsItsPath()
        {
            VHDMetaInfo meta = Blank<VHDMetaInfo>();
            meta.Path = @"D:\VMs\sql01.vhdx";

            Assert.Equal(@"D:\VMs\sql01.vhdx", RoundTrip(meta).Path);
        }

        [Fact]
        public void NetworkMetaInfoKeepsItsIdAndName()
        {
            NetworkMetaInfo meta = Blank<NetworkMetaInfo>();
            meta.Uuid = "{5a1c}";
            meta.Name = "External";

            NetworkMetaInfo back = RoundTrip(meta);
            Assert.Equal("{5a1c}", back.Uuid);
            Assert.Equal("External", back.Name);
        }
    }
}
