/*
 * Checks the policies FeatureManager gives when the only stored product key does not decode, read
 * in a separate program.
 */
using Xunit;

namespace Tests.NimbusCommon
{
    public class FeatureManagerTests
    {
        [Fact]
        public void WithoutAValidLicenceTheFreeLimitsHoldAndThereIsNoPrimaryLicence()
        {
            using (var db = new ProductDb())
            {
                // A stored key that does not decode, and offsite asked for in the settings.
                db.Exec("INSERT INTO product_key (productKey, installTime) VALUES ('AAAA-BBBB-CCCC', 1); "
                    + "INSERT INTO settings (name, value) VALUES ('enableOffsite', 'true')");
                string policies = db.Run("var f = new NimbusCommon.FeatureManager(new NimbusCommon.NativeImpl(@\"" + db.BasePath + "\")); "
                    + "System.Console.Write(string.Join(\",\", new[] { \"SUPPORTS_SLAVES\", \"MAX_VERSIONS\", \"MAX_SCHEDULES\", \"MAX_SERVERS\", "
                    + "\"MAX_PHYSICAL\", \"COMMERCIAL_SUPPORT\", \"ENHANCED_BACKUPS\", \"ALLOW_OFFSITE\", \"PREDOMINATE_FLAVOR\", \"FILELEVEL_RESTORE\", "
                    + "\"MAX_ABDS\", \"ALLOW_GFS\" }.Select(f.getPolicy)) + \"|\" + (f.getPrimaryLicense(false) == null));");

                // The free limits hold: offsite stays False despite enableOffsite, MAX_VERSIONS is
                // 2, MAX_SCHEDULES is 3, and there is no primary licence, hence the final True.
                Assert.Equal("False,2,3,1,0,False,False,False,0,False,1,False|True", policies);
            }
        }
    }
}
