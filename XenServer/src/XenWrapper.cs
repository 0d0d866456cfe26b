using NimbusCommon;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace XenServer
{
    /// <summary>
    /// One session with a XenServer pool over its XML-RPC management API: the pool, its hosts,
    /// storage repositories, networks and VMs mapped onto the NimbusCommon model. Every call
    /// answered with a failure throws with the error it names.
    /// </summary>
    public class XenWrapper
    {
        private XenRpc m_rpc;
        private string m_session;

        public XenWrapper()
        {
        }

        /// <summary>
        /// Logs in to the host named by host.Name on host.Port (443 when unset: https; any other
        /// port plain http).
        /// </summary>
        public void connect(ref HostServer host)
        {
            int port = host.Port > 0 ? host.Port : 443;
            m_rpc = new XenRpc((port == 443 ? "https://" : "http://") + host.Name + ":" + port + "/");
            m_session = (string)value(m_rpc.invoke("session.login_with_password", host.Username, host.Password));
        }

        /// <summary>
        /// One HostServer per host of the connected pool, with its hardware, software, memory,
        /// the VMs it runs (or has affinity to), the pool's networks and the SRs plugged into it.
        /// </summary>
        public List<HostServer> getHostVMDetailsForTargetManager()
        {
            List<HostServer> list = new List<HostServer>();
            foreach (KeyValuePair<string, object> h in records("host"))
            {
                HostServer host = new HostServer();
                host.Name = (string)((Dictionary<string, object>)h.Value)["name_label"];
                fill(host, h.Key);
                list.Add(host);
            }
            return list;
        }

        private List<vNetwork> networks()
        {
            List<vNetwork> list = new List<vNetwork>();
            foreach (object o in records("network").Values)
            {
                Dictionary<string, object> r = (Dictionary<string, object>)o;
                vNetwork n = new vNetwork();
                n.uuid = (string)r["uuid"];
                n.name = (string)r["name_label"];
                foreach (object t in (object[])r["tags"])
                {
                    n.Tags.Add((string)t);
                }
                list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// Calls a method of the API in the current session and hands back its value.
        /// </summary>
        private object call(string method, params string[] args)
        {
            string[] withSession = new string[args.Length + 1];
            withSession[0] = m_session;
            args.CopyTo(withSession, 1);
            return value(m_rpc.invoke(method, withSession));
        }

        /// <summary>
        /// The value of an answer; an answer with a failure throws with the error it names.
        /// </summary>
        private static object value(object answer)
        {
            Dictionary<string, object> a = (Dictionary<string, object>)answer;
            if ((string)a["Status"] != "Success")
            {
                throw new Exception(string.Join(" ", (object[])a["ErrorDescription"]));
            }
            return a["Value"];
        }

        /// <summary>
        /// Every object of a class, record by reference.
        /// </summary>
        private Dictionary<string, object> records(string cls)
        {
            return (Dictionary<string, object>)call(cls + ".get_all_records");
        }

        /// <summary>
        /// The record of the connected pool (a XenServer host belongs to exactly one).
        /// </summary>
        private Dictionary<string, object> thePool()
        {
            Dictionary<string, object> pools = records("pool");
            foreach (object p in pools.Values)
            {
                return (Dictionary<string, object>)p;
            }
            throw new Exception("No pool");
        }

        private static object field(Dictionary<string, object> records, string reference, string name)
        {
            object r;
            return records.TryGetValue(reference, out r) ? ((Dictionary<string, object>)r)[name] : null;
        }

        private void fill(HostServer host, string reference)
        {
            Dictionary<string, object> r = (Dictionary<string, object>)records("host")[reference];
            Dictionary<string, object> pool = thePool();
            Dictionary<string, object> cpu = (Dictionary<string, object>)r["cpu_info"];
            Dictionary<string, object> software = (Dictionary<string, object>)r["software_version"];
            Dictionary<string, object> metrics = records("host_metrics");

            host.Type = VirtType.XenServer;
            host.UUID = (string)r["uuid"];
            host.PoolID = (string)pool["uuid"];
            host.isMaster = (string)pool["master"] == reference;
            host.socketNum = int.Parse((string)cpu["socket_count"]);
            host.CpuNum = int.Parse((string)cpu["cpu_count"]);
            host.CpuInfo = (string)cpu["modelname"];
            host.CpuSpeed = (int)double.Parse((string)cpu["speed"], CultureInfo.InvariantCulture);
            string version = (string)software["product_version"];
            host.SoftwareInfo = software["product_brand"] + " " + version;
            string[] parts = version.Split('.');
            host.VersionMajor = int.Parse(parts[0]);
            host.VersionMinor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            host.TotalMemory = long.Parse((string)field(metrics, (string)r["metrics"], "memory_total"));
            host.UsedMemory = host.TotalMemory - long.Parse((string)field(metrics, (string)r["metrics"], "memory_free"));

            List<VMInfo> guests;
            host.guests = vmsByHost().TryGetValue(reference, out guests) ? guests : new List<VMInfo>();
            host.networks = networks();
            host.SRs = srsOf(reference);
        }

        /// <summary>
        /// The SRs that a PBD plugs into the host.
        /// </summary>
        private List<StorageRepo> srsOf(string hostReference)
        {
            Dictionary<string, object> srs = records("SR");
            List<StorageRepo> list = new List<StorageRepo>();
            foreach (object o in records("PBD").Values)
            {
                Dictionary<string, object> pbd = (Dictionary<string, object>)o;
                object sr;
                if ((string)pbd["host"] == hostReference && srs.TryGetValue((string)pbd["SR"], out sr))
                {
                    list.Add(toSR((Dictionary<string, object>)sr));
                }
            }
            return list;
        }

        private static StorageRepo toSR(Dictionary<string, object> r)
        {
            StorageRepo sr = new StorageRepo();
            sr.Id = (string)r["name_label"];
            sr.Uuid = (string)r["uuid"];
            return sr;
        }

        /// <summary>
        /// The pool's VMs (no templates, snapshots or control domains) by the host they run on;
        /// a VM that does not run stands under its affinity host, else under the pool master.
        /// </summary>
        private Dictionary<string, List<VMInfo>> vmsByHost()
        {
            Dictionary<string, object> hosts = records("host");
            Dictionary<string, object> vbds = records("VBD");
            Dictionary<string, object> vdis = records("VDI");
            Dictionary<string, object> vifs = records("VIF");
            Dictionary<string, object> networks = records("network");
            Dictionary<string, object> pool = thePool();
            Dictionary<string, List<VMInfo>> byHost = new Dictionary<string, List<VMInfo>>();
            foreach (object o in records("VM").Values)
            {
                Dictionary<string, object> r = (Dictionary<string, object>)o;
                if ((bool)r["is_a_template"] || (bool)r["is_a_snapshot"] || (bool)r["is_control_domain"])
                {
                    continue;
                }
                string on = (string)r["resident_on"];
                if (!hosts.ContainsKey(on))
                {
                    on = hosts.ContainsKey((string)r["affinity"]) ? (string)r["affinity"] : (string)pool["master"];
                }
                VMInfo vm = new VMInfo((string)r["name_label"], (string)field(hosts, on, "name_label"));
                vm.Guid = (string)r["uuid"];
                vm.PoolID = (string)pool["uuid"];
                vm.virtType = VirtType.XenServer;
                VMState state;
                vm.State = Enum.TryParse((string)r["power_state"], out state) ? state : VMState.unknown;
                vm.Memory = long.Parse((string)r["memory_static_max"]);
                vm.CpuNum = long.Parse((string)r["VCPUs_max"]);
                foreach (object b in (object[])r["VBDs"])
                {
                    string vdi = (string)field(vbds, (string)b, "VDI");
                    if (vdi == null || !vdis.ContainsKey(vdi))
                    {
                        continue;
                    }
                    VMDisk d = new VMDisk();
                    d.position = (string)field(vbds, (string)b, "userdevice");
                    d.size = long.Parse((string)field(vdis, vdi, "virtual_size"));
                    d.vdiUUID = (string)field(vdis, vdi, "uuid");
                    d.description = (string)field(vdis, vdi, "name_description");
                    d.label = (string)field(vdis, vdi, "name_label");
                    vm.Disks.Add(d);
                    vm.Size += d.size;
                }
                foreach (object v in (object[])r["VIFs"])
                {
                    VMNIC n = new VMNIC();
                    n.uuid = (string)field(vifs, (string)v, "uuid");
                    n.mac = (string)field(vifs, (string)v, "MAC");
                    n.name = (string)field(networks, (string)field(vifs, (string)v, "network"), "name_label");
                    vm.NICs.Add(n);
                }
                if (!byHost.ContainsKey(on))
                {
                    byHost[on] = new List<VMInfo>();
                }
                byHost[on].Add(vm);
            }
            return byHost;
        }
    }
}
