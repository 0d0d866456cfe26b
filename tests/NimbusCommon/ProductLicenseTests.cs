using System;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class ProductLicenseTests
    {
        private static ProductLicense installed(int daysAgo, int lifespan)
        {
            return new ProductLicense { Lifespan = lifespan, InstallTime = DateTime.Now.AddDays(-daysAgo) };
        }

        [Fact]
        public void TrialCountsDownAndExpiresAtTheEndOfItsLifespan()
        {
            ProductLicense running = installed(10, 30);
            Assert.False(running.isExpired());
            Assert.Equal(20, running.daysRemaining());

            ProductLicense over = installed(31, 30);
            Assert.True(over.isExpired());
            Assert.True(over.daysRemaining() <= 0);
        }

        [Fact]
        public void LicenceWithoutLifespanNeverExpires()
        {
            ProductLicense perpetual = installed(5000, 0);
            Assert.False(perpetual.isExpired());
            Assert.Equal(-1, perpetual.daysRemaining());
        }
    }
}
