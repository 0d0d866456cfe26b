/*
 * Fills a product database with hosts, VMs, versions, schedules and stored statistic rows.
 * AlikeStats then loads them in a separate program, and the test checks the pipe-separated string
 * it builds.
 */
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// Tests in the WmiSamples collection never run in parallel, since they share its WMI answers.
    /// </summary>
    [Collection(WmiSamples.Name)]
    public class AlikeStatsTests
    {
        [Fact]
        public void StatisticsOfTheSiteAreGatheredIntoTheirStringForm()
        {
            using (var db = new ProductDb())
            {
                // UseLocal supplies this operating system as the local machine's WMI answer.
                WmiSamples.UseLocal("<Win32_OperatingSystem><Caption>Microsoft Windows Server 2008 R2 Standard</Caption><Version>6.1.7601</Version></Win32_OperatingSystem>");
                db.Exec("INSERT INTO host (hostName, poolID) VALUES ('a', 'p1'), ('b', 'p1'), ('c', 'p2')");
                db.Exec("INSERT INTO vm (VMID, hostID, VMName) VALUES (1, 1, 'web'), (2, 1, 'db'); INSERT INTO vm_version (VMID, VMVersion) VALUES (1, 1), (1, 2)");
                // Active, inactive, active offsite.
                db.Exec("INSERT INTO schedule (name, days, active) VALUES ('a', '1,1,1,1,1,1,1', 1), ('b', '1,1,1,1,1,1,1', 0), ('c', '1,1,1,1,1,1,1', 3)");
                db.Exec("INSERT INTO statistic (name, value) VALUES ('numberOfBlocks', '100'), ('numberOfBDBFiles', '4'), "
                    + "('virtualBytesStored', '5000000000'), ('actualBytesConsumed', '3000000000'), ('numberOfVMFiles', '6'), "
                    + "('numberOfCorruptVMFiles', '1'), ('numberOfActiveGrovels', '2'), ('numberOfJobsRun', '30'), "
                    + "('numberOfJobsRunFailed', '3'), ('numberOfRestoreJobsRun', '5'), ('averageJobSpeed', 'fast'), ('numberOfNonABDVMs', '9')");

                // db.Run runs the code in its own program and returns what it writes.
                string stats = db.Run("var s = new NimbusCommon.AlikeStats(); s.loadData(new NimbusCommon.NativeImpl(@\"" + db.BasePath
                    + "\")); System.Console.Write(s.getString());");

                // Stored values such as 100 blocks, 4 BDB files and 5000000000 virtual bytes pass
                // through unchanged; the last field is actualBytesConsumed.
                Assert.Equal("3|2|9|1|1|100|4|5000000000|7|6|1|2|30|3|5|0|0|3000000000", stats);
            }
        }
    }
}
