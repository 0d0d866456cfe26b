using System;
using System.Collections.Generic;
using NimbusCommon;
using Visor;
using Xunit;

namespace Tests.NimbusCommon
{
    public class PhysicalToolTests
    {
        [Fact]
        public void TheVisorRefusesAMachineThatNoKeyLicenses()
        {
            using (var db = new ProductDb())
            {
                // The machine as discovery saved it, and a stored key that does not decode.
                db.Exec("INSERT INTO product_key (productKey, installTime) VALUES ('AAAA-BBBB-CCCC', 1)");
                db.Exec("INSERT INTO host (hostID, hostName, virtType, uuid) VALUES (5, 'phys1', 10, 'phys1-uuid')");
                var native = new NativeImpl(db.BasePath);
                var vo = new VisorOptions(new Dictionary<string, string> { { "blockSize", "512" } }, new Job { JobId = "7" }, native, null,
                    new JobVmDetail { VmId = 42 }, native.getHostByGuid("phys1-uuid"), null, null, null);

                Assert.Equal("phys1 is not a licensed system.", Assert.Throws<Exception>(() => new PhysicalTool().Init(vo)).Message);
            }
        }
    }
}
