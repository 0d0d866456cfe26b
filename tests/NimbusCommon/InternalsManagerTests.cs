/*
 * Checks three things: InternalsManager stores a named item in the product database, a second
 * instance reads it back as an integer, and asking for an item never set throws.
 */
using System;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class InternalsManagerTests
    {
        [Fact]
        public void ItemsRoundTripAndAMissingNumberThrows()
        {
            using (var db = new ProductDb())
            {
                // The native database connection must report N_UIDAO_OK before an InternalsManager
                // is used on the same folder.
                Assert.Equal(Interop.N_UIDAO_OK, Interop.connect_db(db.BasePath));
                var im = new InternalsManager(db.BasePath);
                im.setItem("lastVaultRun", "42");
                // A separate instance reads the item, and the stored string "42" comes back as the
                // int 42.
                Assert.Equal(42, new InternalsManager(db.BasePath).getItemInt("lastVaultRun"));
                Assert.Throws<Exception>(() => im.getItemInt("neverSet"));
            }
        }
    }
}
