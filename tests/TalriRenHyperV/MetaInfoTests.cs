/*
 * Checks that Hyper-V metadata objects keep the properties a test sets after one pass through
 * SerializerHelper. Blank builds each object without running any constructor, and RoundTrip
 * serializes and then deserializes it before the values are compared.
 */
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
            // GetUninitializedObject runs no constructor or field initializer, so only the
            // properties the test sets afterwards carry values.
            return (T)FormatterServices.GetUninitializedObject(typeof(T));
        }

        private static T RoundTrip<T>(T value)
        {
            return SerializerHelper.Deserialize<T>(SerializerHelper.Serialize(value));
        }

        [Fact]
        public void MetaInfoKeepsWhatItsStoredFormWrites()
        {
            HyperVVMMetaInfo vm = Blank<HyperVVMMetaInfo>();
            vm.Description = "sql01";
            VHDMetaInfo vhd = Blank<VHDMetaInfo>();
            vhd.Path = @"D:\VMs\sql01.vhdx";
            NetworkMetaInfo network = Blank<NetworkMetaInfo>();
            network.Uuid = "{5a1c}";
            network.Name = "External";

            // network is round-tripped once into back, so Uuid and Name are read from the same
            // copy.
            NetworkMetaInfo back = RoundTrip(network);
            Assert.Equal(new[] { "sql01", @"D:\VMs\sql01.vhdx", "{5a1c}", "External" },
                new[] { RoundTrip(vm).Description, RoundTrip(vhd).Path, back.Uuid, back.Name });
        }
    }
}
