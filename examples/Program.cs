using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using NimbusCommon;
using NimbusCommon.Forms;
using standalone;
using XenServer;

namespace Examples
{
    /// <summary>
    /// Each library part as its caller uses it, run from the program's own folder on the sample DB
    /// (examples/run.sh): hyperv and physical do the job engine's part for a backup job, splash the
    /// windows' part, xen the target manager's part.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            NativeImpl native = new NativeImpl(basePath);
            if (args[0] == "hyperv")
            {
                backup(native, basePath, new TalriRen.HyperV.HyperVTool(), "hv1", "db01", "B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E");
            }
            else if (args[0] == "physical")
            {
                backup(native, basePath, new Visor.PhysicalTool(), "phys1", "phys1", "");
            }
            else if (args[0] == "splash")
            {
                splash(native, basePath);
            }
            else
            {
                pool(native.getAllHosts().Find(h => h.Name == "127.0.0.1"));
            }
        }

        // The job engine: a backup job of the VM on the host, its tool set up with the job's
        // VisorOptions through VisorInterface; then the job's log.
        static void backup(NativeImpl native, string basePath, VisorInterface tool, string hostName, string vmName, string uuid)
        {
            HostServer host = native.getAllHosts().Find(h => h.Name == hostName);
            JobVmDetail vm = new JobVmDetail();
            vm.Name = vmName;
            vm.Uuid = uuid;
            vm.HostId = host.Id;
            native.setVm(vm);
            Job job = new Job();
            job.JobType = JobType.BACKUP;
            job.JobOptions = "";
            native.setJob(job);

            Dictionary<string, string> settings = new SettingsManager(basePath).getSettings("nimbus");
            settings["dataStoreShare"] = Path.Combine(basePath, "ds");
            try
            {
                tool.Init(new VisorOptions(settings, job, native, new FeatureManager(native), native.getVm(vm.VmId, 1 << 20), host, null, null, null));
                tool.performEnhancedBackup();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            foreach (JobEntry entry in native.jobEntriesByJob(job))
            {
                Console.WriteLine(entry.Status + " " + entry.Description);
            }
        }

        // The splash kept on screen as long as it asks, a window with the licence control below it.
        static void splash(NativeImpl native, string basePath)
        {
            AlikeSplash splash = new AlikeSplash();
            splash.setLicenseInfo(native);
            AddLicenseControl control = new AddLicenseControl();
            control.setDBPath(basePath);
            splash.Show();
            Form window = new Form();
            window.StartPosition = FormStartPosition.Manual;
            window.Top = splash.Bottom;
            window.Left = splash.Left;
            window.ClientSize = control.Size;
            window.Controls.Add(control);
            window.Show();
            Timer timer = new Timer();
            timer.Interval = splash.getDelaySeconds() * 1000;
            timer.Tick += delegate { Application.Exit(); };
            timer.Start();
            Console.WriteLine("Splash shown for " + splash.getDelaySeconds() + " s");
            Application.Run();
        }

        // The target manager: the pool's hosts and their VMs, from its master.
        static void pool(HostServer master)
        {
            XenWrapper xen = new XenWrapper();
            xen.connect(ref master);
            foreach (HostServer h in xen.getHostVMDetailsForTargetManager())
            {
                Console.WriteLine(h.Name);
                foreach (VMInfo vm in h.guests)
                {
                    Console.WriteLine("  " + vm.Name + " " + vm.State);
                }
            }
        }
    }
}
