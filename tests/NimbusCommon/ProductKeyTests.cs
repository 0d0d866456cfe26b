using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class ProductKeyTests
    {
        private static string[] listKeys()
        {
            string[] keys = Enumerable.Repeat(new string(' ', Interop.STR_LEN), 8).ToArray();
            int max = keys.Length;
            Assert.Equal(Interop.N_UIDAO_OK, Interop.getAllProductKeys(keys, ref max));
            return keys.Take(max).ToArray();
        }

        [Fact]
        public void StoredKeysAreListedButNoneDecodesOrActivates()
        {
            using (var db = new ProductDb())
            {
                db.Exec("INSERT INTO product_key (productKey, installTime) VALUES ('AAAA-BBBB-CCCC', 1)");
                var native = new NativeImpl(db.BasePath);
                Assert.Equal(new[] { "AAAA-BBBB-CCCC" }, listKeys());
                Assert.Empty(native.getLicenses());
                Assert.Throws<DaoException>(() => native.loadLicenseKey("AAAA-BBBB-CCCC"));
                Assert.Throws<LicenseException>(() => native.addProductKey("DDDD-EEEE-FFFF"));
                Assert.Equal(new[] { "AAAA-BBBB-CCCC" }, listKeys());
            }
        }
    }
}
