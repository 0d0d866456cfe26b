/*
 * Turns the installed product licenses into a fixed set of named feature limits and flags, and
 * picks one license to treat as primary. The constructor reads the licenses from the NativeImpl
 * once and keeps only activated, unexpired ThreeOh licenses. It folds their editions and
 * quantities into local counters and stores the derived values in the policies dictionary, which
 * getPolicy reads by key. Policies are not recomputed, so a license change after construction is
 * only seen by a new FeatureManager. getPrimaryLicense asks NativeImpl for the licenses again on
 * every call and applies its own, looser filter.
 */
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;
using System.ServiceProcess;
using NimbusCommon;

namespace NimbusCommon
{
    public class FeatureManager
    {
        /// <summary>
        /// Keyed by the upper-case names added at the end of the constructor. Values are boxed bool
        /// or int, so callers must cast what getPolicy returns to the type stored for that key, and
        /// an unknown key makes the indexer throw.
        /// </summary>
        Dictionary<string, object> policies = new Dictionary<string, object>();
        NativeImpl native = null;
        SettingsManager settingsMan = null;

        public FeatureManager(NativeImpl native)
        {
            this.native = native;

            settingsMan = new SettingsManager();

            List<ProductLicense> licenses = native.getLicenses();

            bool supportsSlaves = false;
            bool phsyicalBeta = false;
            bool fileLevelEdition = false;
            bool offsite = false;
            int standardLicQty = 0;
            int standardLicVMQty = 0;
            int physicalLicQty = 0;
            int drLicQty = 0;
            bool enhancedBackups = false;
            bool commercialSupport = false;
            int predominateFlavor = 0;
            foreach (ProductLicense l in licenses)
            {
                if (l.Product != ProductType.ThreeOh)
                    continue;
                if (!l.IsActivated || l.isExpired())
                    continue;
                if (l.Flavor != FlavorType.Commercial)
                {
                    predominateFlavor = (int)l.Flavor;
                }
                // Standard and DR split quantity by flavor: physical flavors go to physicalLicQty
                // and the rest to standardLicQty or drLicQty, with quantities from several
                // licenses adding up.
                if (l.Edition == EditionType.Standard)
                {
                    supportsSlaves = true;
                    if (l.Flavor == FlavorType.Phsyical || l.Flavor == FlavorType.PhsyicalBeta)
                    {
                        physicalLicQty += l.Quantity;
                    }
                    else
                    {
                        standardLicQty += l.Quantity;
                    }
                    // Only ThreeOh licenses reach this point, so whether it sets enhancedBackups
                    // depends on how ProductType orders ThreeOh against Two_TwoOh.
                    if ((int)l.Product >= (int)ProductType.Two_TwoOh)
                        enhancedBackups = true;
                }
                else if (l.Edition == EditionType.Beta)
                {
                    phsyicalBeta = true;
                    standardLicVMQty += l.Quantity;
                }
                else if (l.Edition == EditionType.DR)
                {
                    enhancedBackups = true;
                    offsite = true;
                    supportsSlaves = true;
                    if (l.Flavor == FlavorType.Phsyical || l.Flavor == FlavorType.PhsyicalBeta)
                    {
                        physicalLicQty += l.Quantity;
                    }
                    else
                    {
                        drLicQty += l.Quantity;
                    }
                }
                else if (l.Edition == EditionType.MSP_Standard)
                {
                    enhancedBackups = true;
                    offsite = false;
                    supportsSlaves = true;
                    // An MSP license fixes the count at 1000 and leaves the loop, so later
                    // licenses are ignored while flags from earlier ones stay. The exception is
                    // offsite, which is reset to false even if an earlier DR license set it.
                    standardLicQty = 1000;
                    break;
                }
                else if (l.Edition == EditionType.MSP_DR)
                {
                    enhancedBackups = true;
                    offsite = true;
                    supportsSlaves = true;
                    drLicQty = 1000;
                    break;
                }
                else if (l.Edition == EditionType.Free && l.Flavor == FlavorType.FileLevel)
                {
                    fileLevelEdition = true;
                }
                else if (settingsMan.getSettingBool("nimbus", "enableOffsite"))
                {
                    supportsSlaves = true;
                }
                
            }
            
            int maxABDs = 1;
            int maxVersions = 2;
            int maxSchedules = 3;

            bool allowSlaves = false;
            bool allowGfs = false;

            // Without a slave-capable or Beta license the limits stay at 1 ABD, 2 versions and 3
            // schedules, and slaves and GFS stay off.
            if (supportsSlaves || phsyicalBeta)
            {
                commercialSupport = true;
                maxVersions = int.MaxValue;
                maxSchedules = int.MaxValue;
                allowSlaves = true;
                maxABDs = 99999;
                allowGfs = true;
            }


            int maxPhysical = physicalLicQty;

            int maxServers = 0;

            if(settingsMan.getSettingBool("nimbus", "enableOffsite"))
            {
                maxServers = 0;
            }

            // A nonzero drLicQty wins, then standardLicQty, then standardLicVMQty. For example, a
            // Standard Commercial license of 3 plus a DR license of 2 gives maxServers 2, not 5.
            if (standardLicQty != 0)
            {
                maxServers = standardLicQty;
            }
            else if (standardLicVMQty != 0)
            {
                maxServers = standardLicVMQty;
            }
            
            if (drLicQty != 0)
            {
                maxServers = drLicQty;
            }

            bool fileLevelRestore = false;
            if(supportsSlaves || fileLevelEdition)
            {
                fileLevelRestore = true;
            }

            // With only a Beta license of quantity 5, supportsSlaves stays false and maxPhysical
            // is 0, so maxServers is set to 5 above and then forced back to 1 here.
            if (!supportsSlaves && maxPhysical == 0)
                maxServers = 1;

            policies.Add("SUPPORTS_SLAVES", allowSlaves);
            policies.Add("MAX_VERSIONS", maxVersions);
            policies.Add("MAX_SCHEDULES", maxSchedules);
            policies.Add("MAX_SERVERS", maxServers);
            policies.Add("MAX_PHYSICAL", maxPhysical);
            policies.Add("COMMERCIAL_SUPPORT", commercialSupport);
            policies.Add("ENHANCED_BACKUPS", enhancedBackups);
            policies.Add("ALLOW_OFFSITE", offsite);
            policies.Add("PREDOMINATE_FLAVOR", predominateFlavor);
            policies.Add("FILELEVEL_RESTORE", fileLevelRestore);
            policies.Add("MAX_ABDS", maxABDs);
            policies.Add("ALLOW_GFS", allowGfs);
        }

        public object getPolicy(string name)
        {
            return policies[name];
        }

        public ProductLicense getPrimaryLicense()
        {
            return getPrimaryLicense(true);
        }
        public ProductLicense getPrimaryLicense(bool onlyCurrent)
        {
            List<ProductLicense> licenses = native.getLicenses();
            ProductLicense currentLic = null;
            ProductLicense currentBetaLic = null;
            ProductLicense currentFreeLic = null;
            ProductLicense currentFileLevelLic = null;
            List<ProductLicense> adminLic = licenses.FindAll(l => (l.Product != ProductType.ThreeOh || l.Edition == EditionType.Free) ? false : true);
            // Passing false widens the search to other products only when no non-Free ThreeOh
            // license exists; otherwise it behaves like true.
            if ((!onlyCurrent) && adminLic != null && adminLic.Count > 0)
            {
                onlyCurrent = true;
            }

            // Activation and expiry are not checked here. Each license lands in the first matching
            // slot, and a later license overwrites an earlier one in the same slot.
            foreach (ProductLicense l in licenses)
            {
                if (onlyCurrent && l.Product != ProductType.ThreeOh)
                    continue;

                if (l.Edition >= EditionType.Beta && l.daysRemaining() == -1)
                    currentBetaLic = l;
                else if (l.Flavor != FlavorType.Commercial && l.Flavor != FlavorType.FileLevel)
                    currentFileLevelLic = l;
                else if (l.daysRemaining() > 0)
                    currentLic = l;
                else if(l.Edition == EditionType.Free)
                    currentFreeLic = l;
            }
            // The Beta slot wins first, then currentFileLevelLic, which holds licenses whose
            // flavor is neither Commercial nor FileLevel. After that come a license with days
            // remaining, then Free, and null if all are empty.
            return currentBetaLic != null ? currentBetaLic : (currentFileLevelLic != null ? currentFileLevelLic : (currentLic != null ? currentLic : currentFreeLic));
        }
    }
}
