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
                Assert.Equal(Interop.N_UIDAO_OK, Interop.connect_db(db.BasePath));
                Assert.Equal(new[] { "AAAA-BBBB-CCCC" }, listKeys());

                int product = 0, edition = 0, flavor = 0, quantity = 0, lifespan = 0, uid = 0, activation = 0;
                ulong installTime = 0;
                Assert.True(Interop.getProductFeatures("AAAA-BBBB-CCCC", ref product, ref edition, ref flavor, ref quantity,
                    ref lifespan, ref uid, ref activation, ref installTime) < 0);

                int result = 0;
                Assert.True(Interop.addProductKey("DDDD-EEEE-FFFF", "", ref result) < 0);
                Assert.Equal(new[] { "AAAA-BBBB-CCCC" }, listKeys());
            }
        }
    }
}
