using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests.XenServer
{
    /// <summary>
    /// Runs stubs/XenServerHost (python3) on a free 127.0.0.1 port for the tests of a class.
    /// </summary>
    public class XenHostFixture : IDisposable
    {
        public readonly int Port;
        private readonly Process m_host;

        public XenHostFixture()
        {
            Port = FreePort();
            string root = Path.GetDirectoryName(typeof(XenHostFixture).Assembly.Location);
            while (!File.Exists(Path.Combine(root, "Alike.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            ProcessStartInfo start = new ProcessStartInfo("python3", "stubs/XenServerHost/xenhost.py " + Port);
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_host = Process.Start(start);
            if (m_host.StandardOutput.ReadLine() != "ready")
            {
                throw new Exception("The XenServer host stand-in did not start");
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

        public void Dispose()
        {
            m_host.Kill();
            m_host.WaitForExit();
            m_host.Dispose();
        }
    }
}
