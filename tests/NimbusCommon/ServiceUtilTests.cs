using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>The product's services on the local machine, as the WMI stand-in describes them.</summary>
    [Collection(WmiSamples.Name)]
    public class ServiceUtilTests
    {
        private static string service(string name, string state, int processId)
        {
            return "<Win32_Service><Name>" + name + "</Name><State>" + state + "</State><StartName>.\\alike</StartName>"
                + "<ProcessId type=\"uint32\">" + processId + "</ProcessId></Win32_Service>";
        }

        [Fact]
        public void SchedulerStopsWithItsProcessAndVaulterStarts()
        {
            var start = new ProcessStartInfo("cat") { UseShellExecute = false, RedirectStandardInput = true };
            using (Process scheduler = Process.Start(start))
            {
                WmiSamples.UseLocal(service(ServiceUtil.scheduler, "Running", scheduler.Id) + service(ServiceUtil.vaulter, "Stopped", 0));
                Assert.Equal(".\\alike", ServiceUtil.getServiceAccount());
                Assert.True(ServiceUtil.isBackupSchedulerServiceRunning());
                Assert.False(ServiceUtil.areAllAlikeServicesRunning());

                Assert.True(ServiceUtil.startVaulterService());
                Assert.True(ServiceUtil.areAllAlikeServicesRunning());

                // The scheduler's process ends once the service is told to stop; stopping waits for it.
                Task.Run(() =>
                {
                    while (ServiceUtil.isBackupSchedulerServiceRunning())
                        Thread.Sleep(20);
                    scheduler.StandardInput.Close();
                });
                Assert.True(ServiceUtil.stopBackupSchedulerService());
                Assert.True(scheduler.HasExited);
                Assert.False(ServiceUtil.isBackupSchedulerServiceRunning());
            }
        }

        [Fact]
        public void MissingServicesAreNotRunningAndDoNotStart()
        {
            WmiSamples.UseLocal("");
            Assert.Equal("unknown", ServiceUtil.getServiceAccount());
            Assert.False(ServiceUtil.isVaulterServiceRunning());
            Assert.False(ServiceUtil.startBackupSchedulerService());
        }
    }
}
