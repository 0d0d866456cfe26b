/*
 * Tests MiscUtil's share helpers against WMI sample data. One test maps a local folder to its
 * share's UNC path and back, finds a share by name and deletes it. The other test connects, maps
 * and unmaps remote shares, checking the numeric results.
 */
using System;
using System.IO;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// Keeps these tests out of parallel runs with other classes in the same collection, since they
    /// all swap the shared WMI samples.
    /// </summary>
    [Collection(WmiSamples.Name)]
    public class MiscUtilTests
    {
        [Fact]
        public void DataStoreShareIsFoundFromItsFolderAndItsUncPathAndDeleted()
        {
            string ads = Path.Combine(Path.GetTempPath(), "ads-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ads, "jobs", "4"));
            Directory.CreateDirectory(ads + "-2");
            // Share paths are compared in backslash form, so the folder is converted before it is
            // written into the sample.
            string folder = ads.Replace('/', '\\');
            try
            {
                // A hidden share of a folder above it is passed over.
                WmiSamples.UseLocal("<Win32_Share><Name>T$</Name><Path>" + Path.GetDirectoryName(folder) + "</Path></Win32_Share>"
                    + "<Win32_Share><Name>QSDS</Name><Path>" + folder + "</Path></Win32_Share>");

                // A folder below the shared folder maps to \\machine\share followed by the rest of
                // its path.
                Assert.Equal(@"\\" + Environment.MachineName + @"\QSDS\jobs\4", MiscUtil.getShareFromLocalPath(folder + @"\jobs\4"));
                // A folder beside the share's, its name beginning with the share's folder name, is not in it.
                Assert.Equal("No share found", Assert.Throws<Exception>(() => MiscUtil.getShareFromLocalPath(folder + "-2")).Message);
                // The host part of the UNC path is not compared with the machine name here; the
                // share name and the rest of the path lead back to the local folder.
                Assert.Equal(folder + @"\jobs\4", MiscUtil.getLocalPathFromUNC(@"\\127.0.0.1\QSDS\jobs\4"));
                // The lookup by name finds QSDS even though it is asked for in lower case.
                Assert.Equal(folder, MiscUtil.getLocalShareByName("qsds").Path0);

                // After deletion, the name lookup yields null and the folder no longer resolves to
                // any share.
                MiscUtil.deleteLocalShareByName("QSDS");
                Assert.Null(MiscUtil.getLocalShareByName("QSDS"));
                Assert.Equal("No share found", Assert.Throws<Exception>(() => MiscUtil.getShareFromLocalPath(folder)).Message);
            }
            finally
            {
                // ads is removed recursively because it holds jobs\4; the sibling folder is empty.
                Directory.Delete(ads, true);
                Directory.Delete(ads + "-2");
            }
        }

        [Fact]
        public void ShareConnectionsTestTheShareOfTheUncPath()
        {
            WmiSamples.Use(WmiSamples.Folder);
            // 0 means the credentials were accepted for the share in the path; an unknown share
            // gives error 53 instead.
            Assert.Equal(0, MiscUtil.testUNCCreds("administrator", "pw", @"\\phys1\admin$\QSI", false));
            Assert.Equal(53, MiscUtil.testUNCCreds("administrator", "pw", @"\\phys1\missing$\QSI", false));
            Assert.Equal(0, MiscUtil.connectToRemoteShare(@"\\phys1\admin$\QSI", "administrator", "pw"));

            Assert.Equal(0, MiscUtil.mapShare(@"\\phys1\admin$", "administrator", "pw"));
            Assert.Equal(0, MiscUtil.unmapShare(@"\\phys1\admin$"));
            // The first unmap removed the mapping, so a second unmap of the same share returns
            // 2250 instead of 0.
            Assert.Equal(2250, MiscUtil.unmapShare(@"\\phys1\admin$"));
        }
    }
}
