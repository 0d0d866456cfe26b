using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// The appliance stand-in (stubs/ABD/appliance.py: sshd on a free 127.0.0.1 port, reached through
    /// SSH_STANDIN_PORT) with its data store share \\127.0.0.1\ads\nimbus, and a product DB for the job log.
    /// </summary>
    public sealed class ABDAppliance : IDisposable
    {
        public const string Password = "appliance";
        public const string DataStore = @"\\127.0.0.1\ads\nimbus";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "abd" + Guid.NewGuid().ToString("N"));
        public readonly string VmUuid = Guid.NewGuid().ToString();
        public readonly ProductDb Db = new ProductDb();
        public readonly NativeImpl Native;
        private readonly StandIn m_server;

        public ABDAppliance()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "net", "127.0.0.1", "ads", "nimbus"));
            m_server = new StandIn("stubs/ABD/appliance.py", Dir + " " + Password + " " + VmUuid);
            Native = new NativeImpl(Db.BasePath);
            Use();
        }

        /// <summary>Makes this the appliance that port 22 reaches, and its DB the one the job log goes to.</summary>
        public void Use()
        {
            Environment.SetEnvironmentVariable("SSH_STANDIN_PORT", m_server.Port.ToString());
            new NativeImpl(Db.BasePath);
        }

        /// <summary>The SSH connections open to the appliance.</summary>
        public int Sessions()
        {
            string port = ":" + m_server.Port.ToString("X4");
            return System.IO.File.ReadAllLines("/proc/net/tcp").Concat(System.IO.File.ReadAllLines("/proc/net/tcp6")).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Count(f => f[2].EndsWith(port) && f[3] == "01");
        }

        /// <summary>A path on the appliance (e.g. /share/devices/xvdb) as the local file that stands for it.</summary>
        public string File(string appliancePath) { return Path.Combine(Dir, "abd") + appliancePath; }

        /// <summary>A path in the data store share.</summary>
        public string Store(string relative) { return Path.Combine(Dir, "net", "127.0.0.1", "ads", "nimbus", relative); }

        public ABD Connect()
        {
            var abd = new ABD { Uuid = VmUuid, PrivateIP = "127.0.0.1" };
            abd.connect("root", Password);
            return abd;
        }

        public mungeOptions Options(long jobID, string device)
        {
            return new mungeOptions { dsUNCPath = DataStore, dsUser = @"SITE\alike", dsPass = "secret", jobID = jobID, vmID = 3,
                fileName = device, blockSize = 4, numThreads = 2, baseMsg = "Job " + jobID + " " };
        }

        /// <summary>A device file on the appliance: a tar archive of the given files (the stand-in's file system).</summary>
        public void Device(string appliancePath, params string[] files)
        {
            string content = Path.Combine(Dir, "content");
            Directory.CreateDirectory(content);
            foreach (string f in files)
                System.IO.File.WriteAllText(Path.Combine(content, f), "this is " + f + new string('.', 9000));
            Process.Start("tar", "-cf " + File(appliancePath) + " -C " + content + " .").WaitForExit();
            Directory.Delete(content, true);
        }

        /// <summary>Waits for a job log line (the progress threads write their last line after the job returns).</summary>
        public bool Logged(long jobID, string line)
        {
            for (int i = 0; i < 100; i++)
            {
                if (Native.jobEntriesByJob(new Job { JobId = jobID.ToString() }).Any(e => e.Description == line)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            m_server.Dispose();
            Process.Start("rm", "-rf " + Dir).WaitForExit(); // the appliance's folder holds links to folders
            Db.Dispose();
        }
    }
}
