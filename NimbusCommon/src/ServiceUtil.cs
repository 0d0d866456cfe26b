/*
 * Wraps Windows service queries and control for the scheduler and vaulter services named by the
 * constants. Status checks build a ServiceController and treat any exception, such as the service
 * not being installed, as false. Start and stop requests go through the private startService and
 * stopService helpers, which wait up to one minute for the target state and report failure as
 * false rather than throwing. stopService also waits for the service's host process to exit.
 * getServiceAccount reads the logon account through a WMI Win32_Service query.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;

namespace NimbusCommon 
{
    public static class ServiceUtil
    {
        public const string scheduler = "NimbusScheduler";
        public const string vaulter = "NimbusVaulter";
        public const string fileService = "Server";


        public static string getServiceAccount()
        {
            // Returned unchanged when no service named scheduler exists, because the loop then
            // runs zero times.
            string acct = "unknown";
            SelectQuery svcQuery = new SelectQuery(string.Format("select name, startname from Win32_Service where name = '{0}'", scheduler));
            using (ManagementObjectSearcher svcSearcher = new ManagementObjectSearcher(svcQuery))
            {
                foreach (ManagementObject svc in svcSearcher.Get())
                    acct = svc["startname"].ToString();
            }
            return acct;
        }

        public static bool isVaulterServiceInstalled()
        {
            try
            {
                // The constructor does not look the service up; reading Status throws when no
                // service of that name is installed.
                ServiceController controller = new ServiceController(vaulter);
                ServiceControllerStatus status = controller.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool isVaulterServiceRunning()
        {
            try
            {
                ServiceController controller = new ServiceController(vaulter);
                return controller.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        public static bool stopVaulterService()
        {
            return stopService(vaulter);
        }

        public static bool startVaulterService()
        {
            return startService(vaulter);
        }

        /// <summary>
        /// Returns true without doing anything when the service is not Running, including when it
        /// is paused or in a pending state.
        /// </summary>
        private static bool stopService(String serviceName)
        {
            try
            {
                ServiceController controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    // The process is found before Stop, while the service is running, so it can
                    // still be waited on after the service reaches Stopped.
                    ManagementObject wmiService = new ManagementObject("Win32_service.Name='" + controller.ServiceName + "'");
                    // ProcessId comes back as a boxed uint, which must be unboxed as uint before
                    // converting to int.
                    int processId = (int)(uint)wmiService.GetPropertyValue("ProcessId");
                    Process p = Process.GetProcessById(processId);

                    controller.Stop();
                    // If Stopped is not reached within a minute this throws, so the outer catch
                    // returns false and the process wait below is skipped.
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));

                    //wait for service process to exit first
                    // check state of our handle
                    bool handleValid;
                    try
                    {
                        p.Refresh();
                        handleValid = true;
                    }
                    catch
                    {
                        handleValid = false;
                    }
                    // The host process may still be running after Stopped is reported. A handle
                    // that cannot be refreshed is treated as gone.
                    if (handleValid && !p.HasExited)
                    {
                        try
                        {
                            // Waits up to 60 seconds for the process to exit and kills it if it
                            // has not.
                            if (!p.WaitForExit(60000))
                                p.Kill();
                        }
                        catch
                        {
                            // If Kill itself throws here, the exception reaches the outer catch
                            // and the method returns false.
                            p.Kill();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
                //It didn't stop
            }
        }

        private static bool startService(String serviceName)
        {
            try
            {
                ServiceController controller = new ServiceController(serviceName);
                // A service already Running returns true at once. Any other state, including
                // paused, gets a Start call and a one-minute wait, and a timeout or start error
                // returns false.
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
                //It didn't start
            }
        }

        public static bool isBackupSchedulerServiceInstalled()
        {
            try
            {
                ServiceController controller = new ServiceController(scheduler);
                ServiceControllerStatus status = controller.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool stopBackupSchedulerService()
        {
            return stopService(scheduler);
        }

        public static bool startBackupSchedulerService()
        {
            return startService(scheduler);
        }

        public static bool isBackupSchedulerServiceRunning()
        {
            try
            {
                ServiceController controller = new ServiceController(scheduler);
                return controller.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when both the scheduler and vaulter services report Running; fileService is
        /// not checked.
        /// </summary>
        public static bool areAllAlikeServicesRunning()
        {
            bool bku = isBackupSchedulerServiceRunning();
            bool vlt = isVaulterServiceRunning();
            
            if (bku && vlt)
                return true;
            return false;
        }
    }
}
