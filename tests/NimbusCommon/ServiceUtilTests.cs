using System.Diagnostics;
using System.IO;
using System.Management;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>The product's services on the local machine, as the WMI stand-in describes them.</summary>
    [Collection(WmiSamples.Name)]
    public class ServiceUtilTests
    {
        private static string service(string name, string program)
        {
            return "<Win32_Service><Name>" + name + "</Name><State>Stopped</State><StartName>.\\alike</StartName>"
                + "<PathName>C:\\Windows\\alike\\" + program + "</PathName><ProcessId type=\"uint32\">0</ProcessId></Win32_Service>";
        }

        // The local machine's admin share (\\localhost\admin$) holds the services' program.
        private static void useServices(string scheduler, string vaulter)
        {
            WmiSamples.UseLocal("<Win32_Share><Name>ADMIN$</Name><Path>C:\\Windows</Path></Win32_Share>"
                + service(ServiceUtil.scheduler, scheduler) + service(ServiceUtil.vaulter, vaulter));
            Directory.CreateDirectory(@"\\localhost\admin$\alike");
            File.WriteAllText(@"\\localhost\admin$\alike\service.exe", "#!/bin/sh\nexec sleep 600\n");
            Process.Start("chmod", "+x /localhost/admin$/alike/service.exe").WaitForExit();
        }

        private static Process process(string service)
        {
            return Process.GetProcessById((int)(uint)new ManagementObject("Win32_Service.Name='" + service + "'")["ProcessId"]);
        }

        [Fact]
        public void ServicesStartTheirProgramAndStopWithIt()
        {
            useServices("service.exe", "service.exe");
            Assert.Equal(".\\alike", ServiceUtil.getServiceAccount());
            Assert.False(ServiceUtil.isBackupSchedulerServiceRunning());
            Assert.True(ServiceUtil.isBackupSchedulerServiceInstalled() && ServiceUtil.isVaulterServiceInstalled());

            Assert.True(ServiceUtil.startBackupSchedulerService());
            Assert.True(ServiceUtil.startVaulterService());
            Assert.True(ServiceUtil.areAllAlikeServicesRunning());
            Process scheduler = process(ServiceUtil.scheduler);
            Process vaulter = process(ServiceUtil.vaulter);
            Assert.NotEqual(scheduler.Id, vaulter.Id);

            // Stopping ends the service's process and waits for it.
            Assert.True(ServiceUtil.stopBackupSchedulerService());
            Assert.True(scheduler.HasExited);
            Assert.False(vaulter.HasExited);
            Assert.True(ServiceUtil.stopVaulterService());
            Assert.True(vaulter.HasExited);
            Assert.False(ServiceUtil.isVaulterServiceRunning());
        }

        [Fact]
        public void MissingServicesAndProgramsDoNotStart()
        {
            WmiSamples.UseLocal("");
            Assert.Equal("unknown", ServiceUtil.getServiceAccount());
            Assert.False(ServiceUtil.isBackupSchedulerServiceInstalled());
            Assert.False(ServiceUtil.isVaulterServiceInstalled());
            Assert.False(ServiceUtil.isVaulterServiceRunning());
            Assert.False(ServiceUtil.startBackupSchedulerService());

            useServices("missing.exe", "service.exe");
            Assert.False(ServiceUtil.startBackupSchedulerService());
            Assert.False(ServiceUtil.isBackupSchedulerServiceRunning());
        }
    }
}
