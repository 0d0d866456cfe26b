/*
 * Maps the caption and version of a Win32_OperatingSystem sample to OSDetection's release values,
 * and checks the result when no WMI sample data is present at all.
 */
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// Shares the WMI sample collection, so these swaps of the local sample never run alongside
    /// other tests using it.
    /// </summary>
    [Collection(WmiSamples.Name)]
    public class OSDetectionTests
    {
        private static OSDetection.OSVersion local(string caption, string version)
        {
            // Replaces the local sample with this one entry before each reading, so every call
            // sees only its own caption and version.
            WmiSamples.UseLocal("<Win32_OperatingSystem><Caption>" + caption + "</Caption><Version>" + version + "</Version></Win32_OperatingSystem>");
            return OSDetection.getOSVersion();
        }

        [Fact]
        public void VersionAndServerCaptionOfTheLocalSystemGiveItsRelease()
        {
            // Version 6.1.7601 gives Win2k8_R2 or Win7, and 6.0.6002 gives Win2k8 or Vista,
            // depending on whether the caption names a Server edition.
            Assert.Equal(OSDetection.OSVersion.Win2k8_R2, local("Microsoft Windows Server 2008 R2 Standard ", "6.1.7601"));
            Assert.Equal(OSDetection.OSVersion.Win7, local("Microsoft Windows 7 Professional ", "6.1.7601"));
            Assert.Equal(OSDetection.OSVersion.Win2k8, local("Microsoft Windows Server 2008 Standard ", "6.0.6002"));
            Assert.Equal(OSDetection.OSVersion.Vista, local("Microsoft Windows Vista Business ", "6.0.6002"));
            Assert.Equal(OSDetection.OSVersion.Win2012, local("Microsoft Windows Server 2012 Standard", "6.2.9200"));
            // Version 5.2 with the x64 caption gives XP_64.
            Assert.Equal(OSDetection.OSVersion.XP_64, local("Microsoft Windows XP Professional x64 Edition", "5.2.3790"));
            // Version 10.0 matches no listed release and gives Unknown.
            Assert.Equal(OSDetection.OSVersion.Unknown, local("Microsoft Windows Server 2016 Standard", "10.0.14393"));
        }

        [Fact]
        public void WithoutWmiTheRunningSystemDecides()
        {
            // A new, empty folder holds no samples; getOSVersion then gives Unknown here.
            WmiSamples.Use(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"))).FullName);
            Assert.Equal(OSDetection.OSVersion.Unknown, OSDetection.getOSVersion());
        }
    }
}
