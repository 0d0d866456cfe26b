using System;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class NamedLockTests
    {
        [Fact]
        public void SecondHolderWaitsUntilFirstReleases()
        {
            string name = "alike-test-" + Guid.NewGuid().ToString("N");
            using (NamedLock first = new NamedLock(name, 1000, true))
            {
                Assert.True(first.isAcquired);
                using (NamedLock second = new NamedLock(name, 300, true))
                {
                    Assert.False(second.isAcquired);
                }
            }
            using (NamedLock third = new NamedLock(name, 1000, true))
            {
                Assert.True(third.isAcquired);
            }
        }

        [Fact]
        public void CheckoutLockHoldsTheMachineLockWhileItsWorkRuns()
        {
            bool heldDuringWork = false;
            new ABDCheckoutLock(delegate
            {
                using (NamedLock other = new NamedLock("ALIKE_ABD_CHECKOUT_LOCK", 0, true))
                {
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
