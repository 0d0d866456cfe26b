using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Tests.TalriRenHyperV
{
    /// <summary>
    /// The domain controller the AD code binds to, as Debian's slapd on 127.0.0.1 (a free port) run
    /// as the current user with its own config and database in a temp folder: the domain
    /// example.local holding the computer accounts HV1, HV2 and the cluster HVCLUSTER, each with
    /// its objectSid, and the administrator whose DN the code binds with.
    /// </summary>
    public sealed class DomainController : IDisposable
    {
        public const string Admin = "cn=administrator,dc=example,dc=local", Password = "pw";
        /// <summary>The accounts' SIDs; their bytes stay below 0x80, the only ones Mono's text values keep.</summary>
        public static readonly string[][] Computers =
        {
            new[] { "HV1", "S-1-5-21-2032220737-1650547266-1213288016-1105" },
            new[] { "HV2", "S-1-5-21-2032220737-1650547266-1213288016-1106" },
            new[] { "HVCLUSTER", "S-1-5-21-2032220737-1650547266-1213288016-1107" },
        };

        public readonly int Port = StandIn.FreePort();
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_slapd;

        /// <summary>The domain as a host names it, and so the LDAP path the code binds to.</summary>
        public string Domain { get { return "127.0.0.1:" + Port; } }

        public static string Sid(string computer)
        {
            return Computers.First(c => c[0] == computer)[1];
        }

        public DomainController()
        {
            Directory.CreateDirectory(Path.Combine(m_dir, "db"));
            File.WriteAllText(Path.Combine(m_dir, "ad.schema"),
                "attributetype ( 1.2.840.113556.1.4.782 NAME 'objectCategory' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )\n" +
                "attributetype ( 1.2.840.113556.1.4.146 NAME 'objectSid' EQUALITY octetStringMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.40 SINGLE-VALUE )\n" +
                "objectclass ( 1.2.840.113556.1.3.30 NAME 'computer' SUP top STRUCTURAL MUST cn MAY ( objectCategory $ objectSid ) )\n");
            File.WriteAllText(Path.Combine(m_dir, "slapd.conf"), string.Join("\n",
                "include /etc/ldap/schema/core.schema", "include " + m_dir + "/ad.schema",
                "modulepath /usr/lib/ldap", "moduleload back_mdb", "pidfile " + m_dir + "/slapd.pid",
                "defaultsearchbase dc=example,dc=local", "database mdb", "suffix dc=example,dc=local",
                "rootdn " + Admin, "rootpw " + Password, "directory " + m_dir + "/db", ""));
            StringBuilder ldif = new StringBuilder("dn: dc=example,dc=local\nobjectClass: dcObject\nobjectClass: organization\no: example\ndc: example\n");
            foreach (string[] c in Computers)
            {
                byte[] sid = new byte[new SecurityIdentifier(c[1]).BinaryLength];
                new SecurityIdentifier(c[1]).GetBinaryForm(sid, 0);
                ldif.Append("\ndn: cn=" + c[0] + ",dc=example,dc=local\nobjectClass: computer\ncn: " + c[0] +
                    "\nobjectCategory: computer\nobjectSid:: " + Convert.ToBase64String(sid) + "\n");
            }
            File.WriteAllText(Path.Combine(m_dir, "data.ldif"), ldif.ToString());
            Run("/usr/sbin/slapadd", "-f slapd.conf -l data.ldif").WaitForExit();
            m_slapd = Run("/usr/sbin/slapd", "-f slapd.conf -h ldap://127.0.0.1:" + Port + "/ -d 0");
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    break;
                }
                catch (SocketException)
                {
                    if (i == 100 || m_slapd.HasExited) throw new Exception("slapd did not start");
                    Thread.Sleep(50);
                }
            }
        }

        private Process Run(string program, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, args) { WorkingDirectory = m_dir, UseShellExecute = false };
            return Process.Start(start);
        }

        public void Dispose()
        {
            m_slapd.Kill();
            m_slapd.WaitForExit();
            Directory.Delete(m_dir, true);
        }
    }
}
