using System;

namespace NimbusCommon
{
    /// <summary>
    /// A product key with the features it decodes to. Lifespan is in days from InstallTime; a
    /// lifespan of 0 never expires.
    /// </summary>
    public class ProductLicense
    {
        public string Key { get; set; }
        public ProductType Product { get; set; }
        public EditionType Edition { get; set; }
        public FlavorType Flavor { get; set; }
        public int Quantity { get; set; }
        public int Lifespan { get; set; }
        public bool IsActivated { get; set; }
        public DateTime InstallTime { get; set; }

        public bool isExpired()
        {
            return Lifespan > 0 && DateTime.Now >= InstallTime.AddDays(Lifespan);
        }

        /// <summary>
        /// Whole days left, counting a started day; negative once expired, and -1 for a licence
        /// that never expires.
        /// </summary>
        public int daysRemaining()
        {
            if (Lifespan <= 0)
            {
                return -1;
            }
            return (int)Math.Ceiling((InstallTime.AddDays(Lifespan) - DateTime.Now).TotalDays);
        }

        public string getEditionName()
        {
            return Edition.ToString();
        }
    }
}
