/*
 * Holds the host name and credentials for a connection, and offers a static test of whether a host
 * name resolves to this machine.
 */
using System;
using System.Net;
using System.Management;

namespace TalriRen.HyperV
{
    public class ConnectionContext
    {
        public static bool isIPLocal(string host)
        {
            try
            {
                // Returns true if any address of the host is a loopback address or equals any
                // address of the local machine's own name; for "localhost" the loopback check
                // succeeds at once.
                var hostIPs = Dns.GetHostAddresses(host);
                var localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (var hostIP in hostIPs)
                {
                    if (IPAddress.IsLoopback(hostIP)) return true;

                    foreach (var localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private string m_username;
        private string m_password;
        private string m_computerName;
        public string Username { get { return m_username; } set { m_username = value; } }
        public string Password { get { return m_password; } set { m_password = value; } }
        public string ComputerName { get { return m_computerName; } set { m_computerName = value; } }
        public ConnectionContext(string hostname, string username, string password)
        {
            ComputerName = hostname;
            Username = username;
            Password = password;
        }
    }
}
