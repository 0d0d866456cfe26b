// Stand-in for the Windows WMI service behind System.Management: the machines it answers for. Each
// machine is one description file <name>.xml in the folder named by the environment variable
// WMI_STANDIN_DIR (see samples/ and README.md); the local machine ("." or "localhost") is the file
// named by WMI_STANDIN_LOCAL, "localhost" by default. A description is read once per process and
// changes made through methods, Put and Delete stay in this process. Hyper-V's two namespaces (v1
// root\virtualization, v2 root\virtualization\v2) answer only their own classes and methods.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace System.Management
{
    /// <summary>One property: name, CIM type, array flag and value (a reference holds a path).</summary>
    internal sealed class Prop
    {
        public string Name;
        public CimType Type;
        public bool IsArray;
        public object Value;
        public Instance Target;

        public Prop Copy()
        {
            Prop p = (Prop)MemberwiseClone();
            if (Value is Array) p.Value = ((Array)Value).Clone();
            if (Value is ManagementBaseObject) p.Value = ((ManagementBaseObject)Value).Clone();
            return p;
        }
    }

    /// <summary>Properties in order, found by name whatever the case.</summary>
    internal sealed class PropBag : List<Prop>
    {
        public Prop Find(string name)
        {
            return Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public object Get(string name)
        {
            Prop p = Find(name);
            return p == null ? null : p.Value;
        }

        /// <summary>Sets a value, converted to the property's type; a new property takes the value's type.</summary>
        public void Set(string name, object value)
        {
            Prop p = Find(name);
            if (p == null)
            {
                p = new Prop { Name = name };
                Cim.Infer(value, out p.Type, out p.IsArray);
                Add(p);
            }
            p.Value = Cim.Convert(value, p.Type, p.IsArray);
            p.Target = null;
        }

        public PropBag Copy()
        {
            PropBag b = new PropBag();
            foreach (Prop p in this) b.Add(p.Copy());
            return b;
        }
    }

    internal sealed class Instance
    {
        public string Class;
        public PropBag Props = new PropBag();
        public WmiNamespace Ns;
        public bool Deleted;
        /// <summary>The program a Win32_Process instance stands for (see Files.cs); the instance is listed while it runs.</summary>
        public Diagnostics.Process Process;

        public bool IsAssociation { get { return Props.Exists(p => p.Type == CimType.Reference); } }
        public string Path { get { return Ns.FullPath(this); } }
        public string Text(string name) { return Convert.ToString(Props.Get(name)); }
    }

    internal sealed class ClassDef
    {
        public string Name;
        public string Base;
        public string[] Keys;
    }

    internal sealed class WmiNamespace
    {
        public string Path;
        public Machine Machine;
        public readonly List<Instance> Instances = new List<Instance>();
        public readonly Dictionary<string, ClassDef> Classes = new Dictionary<string, ClassDef>(StringComparer.OrdinalIgnoreCase);

        public List<string> Derivation(string cls)
        {
            List<string> list = new List<string>();
            ClassDef d;
            while (cls != null && Classes.TryGetValue(cls, out d) && d.Base != null && list.Count < 32)
            {
                list.Add(d.Base);
                cls = d.Base;
            }
            return list;
        }

        public bool IsA(string cls, string target)
        {
            return string.IsNullOrEmpty(target) || Same(cls, target) || Derivation(cls).Exists(c => Same(c, target));
        }

        public IEnumerable<Instance> Of(string cls)
        {
            if (Lacks(cls)) throw new ManagementException(ManagementStatus.InvalidClass);
            if (Shadows.Serves(cls)) Shadows.Refresh(this);
            if (Files.Serves(cls)) Files.Refresh(this);
            return Instances.Where(i => IsA(i.Class, cls) && (i.Process == null || !i.Process.HasExited)).ToList();
        }

        /// <summary>Hyper-V's classes and methods (of the ones the code names) that only its v1 namespace
        /// root\virtualization (up to 2008 R2) has, and those that only root\virtualization\v2 (from 2012 on) has.</summary>
        static readonly string[] V1Only =
        {
            "Msvm_VirtualSystemGlobalSettingData", "DefineVirtualSystem", "DestroyVirtualSystem", "ModifyVirtualSystem",
            "ModifyVirtualSystemResources", "AddVirtualSystemResources", "RemoveVirtualSystemResources", "CreateVirtualSystemSnapshot",
            "RemoveVirtualSystemSnapshot", "RemoveVirtualSystemSnapshotTree", "GetVirtualSystemImportSettingData", "ExportVirtualSystemEx",
            "CreateDynamicVirtualHardDisk", "CreateDifferencingVirtualHardDisk", "GetVirtualHardDiskInfo", "Mount"
        };
        static readonly string[] V2Only =
        {
            "Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSnapshotService", "Msvm_SnapshotOfVirtualSystem",
            "Msvm_VirtualHardDiskSettingData", "DefineSystem", "ModifySystemSettings", "ModifyResourceSettings", "AddResourceSettings",
            "CreateSnapshot", "DestroySnapshot", "CreateVirtualHardDisk", "GetVirtualHardDiskSettingData", "AttachVirtualHardDisk"
        };

        /// <summary>Whether this is one of Hyper-V's namespaces and the class or method belongs to the other one only.</summary>
        public bool Lacks(string name)
        {
            string[] other = Same(Path, @"root\virtualization") ? V2Only : Same(Path, @"root\virtualization\v2") ? V1Only : new string[0];
            return other.Any(n => Same(n, name));
        }

        /// <summary>Key properties: declared for the class or a base; else an association's references;
        /// else the first of InstanceID, DeviceID, Name that the instance has; none makes a singleton.</summary>
        public string[] Keys(Instance i)
        {
            ClassDef d;
            for (string c = i.Class; c != null; c = d.Base)
            {
                if (!Classes.TryGetValue(c, out d)) break;
                if (d.Keys != null) return d.Keys;
            }
            if (i.IsAssociation) return i.Props.Where(p => p.Type == CimType.Reference).Select(p => p.Name).ToArray();
            foreach (string k in new[] { "InstanceID", "DeviceID", "Name" })
                if (i.Props.Find(k) != null) return new[] { k };
            return new string[0];
        }

        public string RelPath(Instance i)
        {
            return ManagementPath.Compose(i.Class, Keys(i).Select(k => new KeyValuePair<string, object>(k, i.Props.Get(k))));
        }

        public string FullPath(Instance i)
        {
            return @"\\" + Machine.Name + @"\" + Path + ":" + RelPath(i);
        }

        /// <summary>Whether the class (or a class it derives from or to) has the property anywhere here.</summary>
        public bool HasProperty(string cls, string name)
        {
            return Instances.Exists(i => (IsA(i.Class, cls) || IsA(cls, i.Class)) && i.Props.Find(name) != null);
        }

        public Instance Find(ManagementPath p)
        {
            if (p.IsSingleton) return Of(p.ClassName).FirstOrDefault();
            List<KeyValuePair<string, string>> keys = p.KeyValues;
            if (keys.Count == 0) return null;
            return Of(p.ClassName).FirstOrDefault(i => keys.All(k =>
                string.Equals(Cim.Text(k.Key == "" ? i.Props.Get(Keys(i).FirstOrDefault() ?? "") : i.Props.Get(k.Key)), k.Value, StringComparison.OrdinalIgnoreCase)));
        }

        public Instance Add(Instance i)
        {
            i.Ns = this;
            Instances.Add(i);
            return i;
        }

        /// <summary>Adds an instance of the class with the given name/value pairs.</summary>
        public Instance New(string cls, params object[] nameValues)
        {
            Instance i = new Instance { Class = cls };
            for (int n = 0; n + 1 < nameValues.Length; n += 2) i.Props.Set((string)nameValues[n], nameValues[n + 1]);
            return Add(i);
        }

        /// <summary>Adds an association instance linking a (in role1) and b (in role2).</summary>
        public Instance Link(string cls, string role1, Instance a, string role2, Instance b)
        {
            Instance l = new Instance { Class = cls };
            l.Props.Add(new Prop { Name = role1, Type = CimType.Reference, Value = a.Path, Target = a });
            l.Props.Add(new Prop { Name = role2, Type = CimType.Reference, Value = b.Path, Target = b });
            return Add(l);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class Machine
    {
        public string Name;
        public readonly Dictionary<string, WmiNamespace> Namespaces = new Dictionary<string, WmiNamespace>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Registry keys ("HKLM\SOFTWARE\X") and their values, for StdRegProv.</summary>
        public readonly Dictionary<string, PropBag> Registry = new Dictionary<string, PropBag>(StringComparer.OrdinalIgnoreCase);

        public WmiNamespace Namespace(string path)
        {
            WmiNamespace ns;
            if (!Namespaces.TryGetValue(Norm(path), out ns)) throw new ManagementException(ManagementStatus.InvalidNamespace);
            return ns;
        }

        public static string Norm(string nsPath)
        {
            return (nsPath ?? "").Replace('/', '\\').Trim('\\');
        }

        public void AddKey(string key)
        {
            for (string k = key.Trim('\\'); k.Length > 0 && !Registry.ContainsKey(k); k = k.Substring(0, Math.Max(k.LastIndexOf('\\'), 0)))
                Registry[k] = new PropBag();
        }

        public Instance Resolve(Prop r)
        {
            if (r.Target != null && !r.Target.Deleted) return r.Target;
            ManagementPath p = new ManagementPath(Convert.ToString(r.Value));
            WmiNamespace ns;
            if (!Namespaces.TryGetValue(Norm(p.NamespacePath), out ns)) return null;
            r.Target = ns.Find(p);
            return r.Target;
        }

        /// <summary>The associations that refer to x, each with the reference that does.</summary>
        public List<KeyValuePair<Instance, Prop>> Referrers(Instance x)
        {
            List<KeyValuePair<Instance, Prop>> list = new List<KeyValuePair<Instance, Prop>>();
            foreach (WmiNamespace ns in Namespaces.Values)
                foreach (Instance a in ns.Instances)
                    foreach (Prop r in a.Props)
                        if (r.Type == CimType.Reference && !r.IsArray && Resolve(r) == x) list.Add(new KeyValuePair<Instance, Prop>(a, r));
            return list;
        }

        /// <summary>Objects associated with x: resultClass, assocClass, resultRole and role narrow them when given.</summary>
        public List<Instance> Related(Instance x, string resultClass, string assocClass, string resultRole, string role)
        {
            List<Instance> list = new List<Instance>();
            foreach (KeyValuePair<Instance, Prop> link in Referrers(x))
            {
                Instance a = link.Key;
                if (!a.Ns.IsA(a.Class, assocClass) || (role != null && !WmiNamespace.Same(role, link.Value.Name))) continue;
                foreach (Prop o in a.Props)
                {
                    if (o == link.Value || o.Type != CimType.Reference || (resultRole != null && !WmiNamespace.Same(resultRole, o.Name))) continue;
                    Instance other = Resolve(o);
                    if (other != null && other.Ns.IsA(other.Class, resultClass) && !list.Contains(other)) list.Add(other);
                }
            }
            return list;
        }

        public List<Instance> Relationships(Instance x, string assocClass, string role)
        {
            return Referrers(x).Where(l => l.Key.Ns.IsA(l.Key.Class, assocClass) && (role == null || WmiNamespace.Same(role, l.Value.Name)))
                .Select(l => l.Key).Distinct().ToList();
        }

        /// <summary>Removes an instance and the associations that refer to it.</summary>
        public void Remove(Instance i)
        {
            if (i.Deleted) return;
            i.Deleted = true;
            i.Ns.Instances.Remove(i);
            foreach (KeyValuePair<Instance, Prop> link in Referrers(i)) Remove(link.Key);
        }
    }

    /// <summary>Finds and reads the machine descriptions.</summary>
    internal static class Machines
    {
        public const string DirVariable = "WMI_STANDIN_DIR";
        public const string LocalVariable = "WMI_STANDIN_LOCAL";
        public static readonly object Sync = new object();
        static readonly Dictionary<string, Machine> loaded = new Dictionary<string, Machine>();

        public static Machine Get(string server)
        {
            string name = (server ?? "").Trim();
            if (name == "" || name == "." || name == "127.0.0.1" || name == "::1" ||
                WmiNamespace.Same(name, "localhost") || WmiNamespace.Same(name, Environment.MachineName))
                name = Environment.GetEnvironmentVariable(LocalVariable) ?? "localhost";
            lock (Sync)
            {
                string dir = Environment.GetEnvironmentVariable(DirVariable);
                // A machine also answers to its DNS name (host.domain): its file is named by the host part.
                string[] files = string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? new string[0] : Directory.GetFiles(dir, "*.xml");
                string file = files.FirstOrDefault(f => WmiNamespace.Same(System.IO.Path.GetFileNameWithoutExtension(f), name))
                    ?? files.FirstOrDefault(f => WmiNamespace.Same(System.IO.Path.GetFileNameWithoutExtension(f) + ".", name.Substring(0, name.IndexOf('.') + 1)));
                if (file == null)
                    throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
                file = System.IO.Path.GetFullPath(file);
                Machine m;
                if (!loaded.TryGetValue(file, out m)) loaded[file] = m = Load(file, name);
                return m;
            }
        }

        /// <summary>Reads a description: &lt;machine&gt; holding &lt;registry&gt; (&lt;key path&gt; with
        /// &lt;value name type&gt;) and &lt;namespace path&gt; elements; a namespace holds &lt;class name key
        /// base&gt; declarations and instances, one element per instance named by its class, one child
        /// element per property (attribute type, default string; "[]" arrays hold &lt;v&gt; items; "ref"
        /// and "path" name another instance by its id attribute).</summary>
        static Machine Load(string file, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Machine m = new Machine { Name = name };
            Dictionary<string, Instance> ids = new Dictionary<string, Instance>();
            List<Prop> pending = new List<Prop>();
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (e.Name == "registry")
                {
                    foreach (XmlElement k in e.ChildNodes.OfType<XmlElement>())
                    {
                        string key = k.GetAttribute("path").Trim('\\');
                        m.AddKey(key);
                        foreach (XmlElement v in k.ChildNodes.OfType<XmlElement>())
                            m.Registry[key].Add(ReadProp(v, v.GetAttribute("name"), ids, pending));
                    }
                    continue;
                }
                WmiNamespace ns = new WmiNamespace { Path = Machine.Norm(e.GetAttribute("path")), Machine = m };
                m.Namespaces[ns.Path] = ns;
                foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>())
                {
                    if (c.Name == "class")
                    {
                        string keys = c.GetAttribute("key");
                        ns.Classes[c.GetAttribute("name")] = new ClassDef
                        {
                            Name = c.GetAttribute("name"),
                            Base = c.HasAttribute("base") ? c.GetAttribute("base") : null,
                            Keys = keys == "" ? null : keys.Split(',').Select(s => s.Trim()).ToArray()
                        };
                        continue;
                    }
                    Instance i = ns.Add(new Instance { Class = c.Name });
                    if (c.HasAttribute("id")) ids[c.GetAttribute("id")] = i;
                    foreach (XmlElement p in c.ChildNodes.OfType<XmlElement>()) i.Props.Add(ReadProp(p, p.Name, ids, pending));
                }
            }
            foreach (Prop p in pending)
            {
                Instance t;
                if (!ids.TryGetValue((string)p.Value, out t)) continue;
                p.Value = t.Path;
                if (p.Type == CimType.Reference) p.Target = t;
            }
            return m;
        }

        static Prop ReadProp(XmlElement e, string name, Dictionary<string, Instance> ids, List<Prop> pending)
        {
            string type = e.HasAttribute("type") ? e.GetAttribute("type") : "string";
            Prop p = new Prop { Name = name, IsArray = type.EndsWith("[]") };
            type = type.TrimEnd('[', ']');
            p.Type = type == "path" ? CimType.String : Cim.FromName(type);
            Func<XmlElement, object> read = x => p.Type == CimType.Object
                ? Embedded(x.ChildNodes.OfType<XmlElement>().First(), ids, pending)
                : Cim.Parse(x.InnerText, p.Type);
            if (!p.IsArray) p.Value = read(e);
            else p.Value = Cim.Convert(e.ChildNodes.OfType<XmlElement>().Where(v => v.Name == "v").Select(read).ToArray(), p.Type, true);
            if (type == "path" || type == "ref") pending.Add(p);
            return p;
        }

        static ManagementBaseObject Embedded(XmlElement e, Dictionary<string, Instance> ids, List<Prop> pending)
        {
            ManagementBaseObject o = new ManagementBaseObject(e.Name);
            foreach (XmlElement p in e.ChildNodes.OfType<XmlElement>()) o.props.Add(ReadProp(p, p.Name, ids, pending));
            return o;
        }
    }
}
