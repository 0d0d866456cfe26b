using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>
    /// Runs a stand-in from stubs/ (python3 SCRIPT PORT ARGS) on a free 127.0.0.1 port until
    /// disposed; the script prints "ready" once it listens.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string RepoRoot = findRoot();
        public readonly int Port;
        private readonly Process m_process;

        public StandIn(string script, string args)
        {
            Port = FreePort();
            ProcessStartInfo start = new ProcessStartInfo("python3", script + " " + Port + " " + args);
            start.WorkingDirectory = RepoRoot;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_process = Process.Start(start);
            if (m_process.StandardOutput.ReadLine() != "ready")
            {
                throw new Exception("The stand-in " + script + " did not start");
            }
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string findRoot()
        {
            string root = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
            while (!File.Exists(Path.Combine(root, "Alike.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            return root;
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit();
            m_process.Dispose();
        }
    }
}
