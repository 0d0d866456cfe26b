/*
 * Checks that ABDCheckoutLock holds the machine-wide lock named ALIKE_ABD_CHECKOUT_LOCK while its
 * delegate runs, and lets it go once the constructor returns.
 */
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class ABDCheckoutLockTests
    {
        [Fact]
        public void CheckoutLockHoldsTheMachineLockWhileItsWorkRuns()
        {
            bool heldDuringWork = false;
            new ABDCheckoutLock(delegate
            {
                using (NamedLock other = new NamedLock("ALIKE_ABD_CHECKOUT_LOCK", 0, true))
                {
                    // A second holder of the same name fails to acquire it only while the checkout
                    // lock owns it.
                    heldDuringWork = !other.isAcquired;
                }
            });
            Assert.True(heldDuringWork);
            using (NamedLock after = new NamedLock("ALIKE_ABD_CHECKOUT_LOCK", 0, true))
            {
                Assert.True(after.isAcquired);
            }
        }
    }
}
