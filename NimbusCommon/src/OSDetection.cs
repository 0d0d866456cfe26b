/*
 * Identifies the Windows version the process runs on and whether this machine is a domain
 * controller. getOSVersion asks WMI for the first Win32_OperatingSystem instance and maps its
 * Version prefix to an OSVersion value, refined by whether Caption mentions SERVER or XP. If
 * anything in that path throws, it falls back to Environment.OSVersion, which looks only at major
 * and minor numbers, so the two paths can disagree for the same machine. isDomainController works
 * independently through Active Directory lookups.
 */
using System;
using System.Management;
using System.Net;
using System.DirectoryServices.ActiveDirectory;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;

namespace NimbusCommon
{
    public class OSDetection
    {


        /// <summary>
        /// Members are not in release order (Win2k follows Win7), so ordinal comparisons do not
        /// track OS age. getOSVersion never returns Win2k3.
        /// </summary>
        public enum OSVersion
        {
            XP,
            XP_64,
            Vista,
            Win7,
            Win2k,
            Win2k3,
            Win2k3_R2,
            Win2k8_R2,
            Win2k8,
            Win8,
            Win2012,
            Unknown
        }

        static public bool isDomainController()
        {
            // This lookup sits outside the try, so a DNS failure propagates to the caller instead
            // of yielding false.
            string hostName = Dns.GetHostEntry("").HostName;

            try
            {
                // Both names are lower-cased before comparing, so a match needs the two strings to
                // be equal apart from case.
                foreach (DomainController dc in Domain.GetCurrentDomain().DomainControllers)
                    if (dc.Name.ToLower() == hostName.ToLower())
                        return true;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                // This machine is not a member of a domain
                return false;
            }
            catch (ActiveDirectoryOperationException)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Gets the current operating system version.
        /// </summary>
        public static OSVersion getOSVersion()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem");

            try
            {
                ManagementObject mo = null;

                // Only the first instance returned is used. If there is none, mo stays null and
                // the indexer below throws, which sends control to the fallback.
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    mo = managementObject;
                    break;
                }
                string scaption = mo["Caption"].ToString().Trim();
                string sVersion = mo["Version"].ToString().Trim();
                // Each SERVER or XP check comes before the plain check for the same prefix, since
                // the plain one would otherwise catch both. Any version outside the 5.0 to 5.2 and
                // 6.0 to 6.2 prefixes, such as 6.3 or 10.0, returns Unknown.
                if (sVersion.StartsWith("6.1") && scaption.ToUpperInvariant().Contains("SERVER"))
                {
                    return OSVersion.Win2k8_R2;
                }
                else if (sVersion.StartsWith("6.1"))
                {
                    return OSVersion.Win7;
                }
                else if (sVersion.StartsWith("6.0") && scaption.ToUpperInvariant().Contains("SERVER"))
                {
                    return OSVersion.Win2k8;
                }
                else if (sVersion.StartsWith("6.0"))
                {
                    return OSVersion.Vista;
                }
                else if (sVersion.StartsWith("5.2") && scaption.ToUpperInvariant().Contains("XP"))
                {
                    return OSVersion.XP_64;
                }
                else if (sVersion.StartsWith("5.2"))
                {
                    return OSVersion.Win2k3_R2;    // same as win2k3 unfortunately
                }
                else if (sVersion.StartsWith("5.1"))
                {
                    return OSVersion.XP;
                }
                else if (sVersion.StartsWith("5.0"))
                {
                    return OSVersion.Win2k;
                }
                else if ((sVersion.StartsWith("6.2")) && (scaption.ToUpperInvariant().Contains("SERVER")))
                {
                    return OSVersion.Win2012;
                }
                else if (sVersion.StartsWith("6.2"))
                {
                    return OSVersion.Win8;
                }
                else
                {
                    return OSVersion.Unknown;
                }

            }
            catch
            // fallback when WMI cannot be queried
            {
                // Version numbers alone cannot tell workstation from server, so this path maps 6.0
                // to Win2k8 and 6.1 to Win2k8_R2 even on Vista or Windows 7. It maps every NT 5.x
                // other than 5.0 to XP, including 5.2.
                OperatingSystem osInfo = Environment.OSVersion;
                Version version = osInfo.Version;

                // Every Win9x minor version yields Unknown, as do NT 3 and 4, and unmatched cases
                // fall through to the final return.
                if (osInfo.Platform == PlatformID.Win32Windows)
                {
                    // Win9x series
                    switch (version.Minor)
                    {
                        case 0:
                            return OSVersion.Unknown;
                        case 10:
                            if (version.Revision.ToString() == "2222A")
                                return OSVersion.Unknown;
                            else
                                return OSVersion.Unknown;
                        case 90:
                            return OSVersion.Unknown;
                    }
                }
                else if (osInfo.Platform == PlatformID.Win32NT)
                {
                    // Win NT series
                    switch (version.Major)
                    {
                        case 3:
                            return OSVersion.Unknown;
                        case 4:
                            return OSVersion.Unknown;
                        case 5:
                            if (version.Minor == 0)
                                return OSVersion.Win2k;
                            else
                                return OSVersion.XP;
                        case 6:
                            if (version.Minor == 0)
                                return OSVersion.Win2k8;
                            else if (version.Minor == 1)
                                return OSVersion.Win2k8_R2;
                            break;
                    }
                }

                return OSVersion.Unknown;
            }
        }

    }
}
