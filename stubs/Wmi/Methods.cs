// Stand-in for the WMI providers' methods that the code calls: the Hyper-V virtual system, snapshot
// and image management services and their jobs, RequestStateChange, Win32_Share, Win32_Process,
// StdRegProv (Win32_Process.Create runs a program: see Files.cs) and the failover cluster's groups,
// resources, shared volumes and available disks. Each is answered plainly on the described machine: a
// return value, the out-parameters callers read, a completed job (JobState 7) where callers wait on
// one, and the instances, associations and files it adds, changes or removes. A method it does not
// answer fails as WMI does for a method the class lacks (Invalid method).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal static class Methods
    {
        const uint Started = 4096, Failed = 32768, InvalidParameter = 32773, NotFound = 2;

        sealed class Call
        {
            public WmiNamespace Ns;
            public string Class, Method;
            public Instance Target;
            public ManagementBaseObject In, Out;

            public object Arg(string name) { return In.props.Get(name); }
            public string Str(string name) { return Cim.Text(Arg(name)); }

            /// <summary>A text, path or object argument, or an array of them, as strings.</summary>
            public string[] Strs(string name)
            {
                object v = Arg(name);
                IEnumerable items = v == null ? new object[0] : v is string || !(v is IEnumerable) ? new[] { v } : (IEnumerable)v;
                return items.Cast<object>().Select(x => (string)Cim.Convert(x, CimType.String, false)).ToArray();
            }

            public void Set(string name, object value) { Out.props.Set(name, value); }
            public uint Ret { set { Out.props.Set("ReturnValue", value); } }

            public Instance At(string path)
            {
                if (string.IsNullOrEmpty(path)) return null;
                ManagementPath p = new ManagementPath(path);
                WmiNamespace n = p.NamespacePath == "" ? Ns : Ns.Machine.Namespaces.ContainsKey(p.NamespacePath) ? Ns.Machine.Namespace(p.NamespacePath) : null;
                return n == null ? null : n.Find(p);
            }
        }

        /// <summary>Names of the parameters of a method called with positional arguments.</summary>
        public static string[] ParameterNames(string cls, string method)
        {
            if (Is(cls, "Win32_Process") && Is(method, "Create")) return new[] { "CommandLine", "CurrentDirectory", "ProcessStartupInformation", "ProcessId" };
            return new string[0];
        }

        public static ManagementBaseObject Invoke(WmiNamespace ns, string cls, Instance target, string method, ManagementBaseObject inParams, ManagementObject caller)
        {
            if (ns.Lacks(method)) throw new ManagementException(ManagementStatus.InvalidMethod);
            Call c = new Call { Ns = ns, Class = cls, Method = method, Target = target, In = inParams, Out = new ManagementBaseObject("__PARAMETERS") };
            c.Ret = 0;
            if (Is(cls, "StdRegProv")) Registry(c);
            else if (Is(cls, "Win32_Share") || Is(cls, "Win32_Process")) Windows(c);
            else if (Is(method, "RequestStateChange")) StateChange(c, caller);
            else if (cls.IndexOf("ImageManagement", StringComparison.OrdinalIgnoreCase) >= 0 || Is(method, "Unplug")) Image(c);
            else if (Is(ns.Path, @"root\mscluster")) Cluster(c);
            else Virtualization(c);
            return c.Out;
        }

        static bool Is(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A completed job for the call (Msvm_StorageJob for the image service), in the
        /// Hyper-V namespaces; the call returns 4096 (started) with the job's path.</summary>
        static Instance Job(Call c)
        {
            if (!c.Ns.Path.StartsWith(@"root\virtualization", StringComparison.OrdinalIgnoreCase)) return null;
            bool storage = c.Class.IndexOf("ImageManagement", StringComparison.OrdinalIgnoreCase) >= 0;
            // The job is made already finished (JobState 7, 100 percent) before the call returns
            // 4096. Hyper-V usually returns a job that is still running, so callers that poll it
            // see it complete at once in this stub.
            Instance j = c.Ns.New(storage ? "Msvm_StorageJob" : "Msvm_ConcreteJob", "InstanceID", Guid.NewGuid().ToString().ToUpperInvariant(),
                "Caption", c.Method, "ElementName", c.Method, "JobState", (ushort)7, "ErrorCode", (ushort)0, "PercentComplete", (ushort)100);
            c.Set("Job", new ManagementPath(j.Path));
            c.Ret = Started;
            return j;
        }

        static void StateChange(Call c, ManagementObject caller)
        {
            if (c.Target == null)
            {
                c.Ret = InvalidParameter;
                return;
            }
            ushort state = Convert.ToUInt16(c.Arg("RequestedState"));
            c.Target.Props.Set("EnabledState", state);
            if (caller != null) caller.props.Set("EnabledState", state);
            Job(c);
        }

        static void Virtualization(Call c)
        {
            Instance x;
            switch (c.Method.ToLowerInvariant())
            {
                case "definevirtualsystem":
                case "definesystem":
                    string[] settings = c.Strs(c.Arg("SystemSettings") != null ? "SystemSettings" : "SystemSettingData");
                    x = Define(c, settings.FirstOrDefault(), c.Strs("ResourceSettingData"));
                    c.Set(Is(c.Method, "DefineSystem") ? "ResultingSystem" : "DefinedSystem", new ManagementPath(x.Path));
                    Job(c);
                    break;
                case "destroyvirtualsystem":
                    x = c.At(c.Str("ComputerSystem"));
                    if (x == null) { c.Ret = InvalidParameter; return; }
                    foreach (Instance s in c.Ns.Machine.Related(x, null, null, null, null).Where(s => s.Class.EndsWith("SettingData", StringComparison.OrdinalIgnoreCase)))
                        RemoveSettings(c, s, false);
                    c.Ns.Machine.Remove(x);
                    Job(c);
                    break;
                case "modifyvirtualsystem":
                case "modifysystemsettings":
                    x = Apply(c, c.Strs(c.Arg("SystemSettings") != null ? "SystemSettings" : "SystemSettingData").FirstOrDefault());
                    if (x == null) { c.Ret = InvalidParameter; return; }
                    // The machine is named by its settings.
                    foreach (Instance cs in c.Ns.Machine.Related(x, "Msvm_ComputerSystem", "Msvm_SettingsDefineState", null, null))
                        cs.Props.Set("ElementName", x.Props.Get("ElementName"));
                    c.Set("ModifiedSettingData", new ManagementPath(x.Path));
                    Job(c);
                    break;
                case "modifyvirtualsystemresources":
                case "modifyresourcesettings":
                    string[] texts = c.Strs(c.Arg("ResourceSettings") != null ? "ResourceSettings" : "ResourceSettingData");
                    // A machine gets no more virtual processors than the host has logical ones.
                    object logical = c.Ns.Machine.Namespace(@"root\cimv2").Of("Win32_ComputerSystem").Select(h => h.Props.Get("NumberOfLogicalProcessors")).FirstOrDefault();
                    if (logical != null && texts.Select(Cim.Read).Any(r => r.className.EndsWith("ProcessorSettingData", StringComparison.OrdinalIgnoreCase)
                        && Convert.ToUInt64(r.props.Get("VirtualQuantity")) > Convert.ToUInt64(logical))) { c.Ret = InvalidParameter; return; }
                    List<Instance> changed = texts.Select(t => Apply(c, t)).ToList();
                    if (changed.Contains(null)) { c.Ret = InvalidParameter; return; }
                    c.Set("ResultingResourceSettings", changed.Select(i => new ManagementPath(i.Path)).ToArray());
                    Job(c);
                    break;
                case "addvirtualsystemresources":
                case "addresourcesettings":
                    x = c.At(c.Str(c.Arg("AffectedConfiguration") != null ? "AffectedConfiguration" : "TargetSystem"));
                    if (x != null && !x.Class.EndsWith("SettingData", StringComparison.OrdinalIgnoreCase)) x = Current(x);
                    if (x == null) { c.Ret = InvalidParameter; return; }
                    ManagementPath[] added = c.Strs(c.Arg("ResourceSettings") != null ? "ResourceSettings" : "ResourceSettingData")
                        .Select(t => new ManagementPath(AddResource(c.Ns, x, Cim.Read(t)).Path)).ToArray();
                    c.Set(Is(c.Method, "AddResourceSettings") ? "ResultingResourceSettings" : "NewResources", added);
                    Job(c);
                    break;
                case "removevirtualsystemresources":
                    foreach (string p in c.Strs("ResourceSettingData"))
                        if ((x = c.At(p)) != null) c.Ns.Machine.Remove(x);
                    Job(c);
                    break;
                case "createvirtualsystemsnapshot":
                case "createsnapshot":
                    x = c.At(c.Str(c.Arg("AffectedSystem") != null ? "AffectedSystem" : "SourceSystem"));
                    if (x == null || Current(x) == null) { c.Ret = InvalidParameter; return; }
                    c.Set(Is(c.Method, "CreateSnapshot") ? "ResultingSnapshot" : "SnapshotSettingData", new ManagementPath(Snapshot(c, x).Path));
                    Job(c);
                    break;
                case "removevirtualsystemsnapshot":
                case "removevirtualsystemsnapshottree":
                case "destroysnapshot":
                    x = c.At(c.Str(c.Arg("AffectedSnapshot") != null ? "AffectedSnapshot" : "SnapshotSettingData"));
                    if (x == null) { c.Ret = InvalidParameter; return; }
                    // Only a snapshot's disks are merged in the background: one without any is removed at once (0, no job).
                    bool merge = Components(x).Any(r => r.Text("ResourceType") == "21" || r.Text("ResourceType") == "31");
                    RemoveSettings(c, x, c.Method.EndsWith("Tree", StringComparison.OrdinalIgnoreCase));
                    if (merge) Job(c);
                    break;
                case "getsummaryinformation":
                    c.Set("SummaryInformation", c.Strs("SettingData").Select(p => Summary(c, c.At(p))).ToArray());
                    break;
                case "getvirtualsystemimportsettingdata":
                    ManagementBaseObject import = new ManagementBaseObject("Msvm_VirtualSystemImportSettingData");
                    import.props.Set("CurrentVirtualSystemDataRoot", c.Str("ImportDirectory"));
                    c.Set("ImportSettingData", import);
                    Job(c);
                    break;
                case "formaterror":
                    c.Set("ErrorMessage", string.Join("\n", c.Strs("Errors").Select(e => e.StartsWith("<") ? Cim.Text(Cim.Read(e)["Message"]) : e)));
                    break;
                case "geterrorex":
                    string error = c.Target == null ? "" : c.Target.Text("ErrorDescription");
                    ManagementBaseObject m = new ManagementBaseObject("Msvm_Error");
                    m.props.Set("Message", error);
                    c.Set("Errors", error == "" ? new string[0] : new[] { Cim.Write(m) });
                    break;
                case "exportvirtualsystemex":
                    x = c.At(c.Str("ComputerSystem"));
                    if (x == null || Current(x) == null) { c.Ret = InvalidParameter; return; }
                    if (!Export(c, x)) { c.Ret = Failed; return; }
                    Job(c);
                    break;
                default:
                    throw new ManagementException(ManagementStatus.InvalidMethod);
            }
        }

        /// <summary>Export: the machine's settings and resources (CIM-XML) in "Virtual Machines\&lt;id&gt;.exp" and,
        /// when the export settings copy storage, its disk files in "Virtual Hard Disks", in the export
        /// folder or a folder named after the machine there; false when that folder or a disk file is
        /// not in the machine's shares.</summary>
        static bool Export(Call c, Instance cs)
        {
            string text = c.Str("ExportSettingData");
            ManagementBaseObject options = text == "" ? new ManagementBaseObject("Msvm_VirtualSystemExportSettingData") : Cim.Read(text);
            string folder = Files.Local(c.Ns.Machine, c.Str("ExportDirectory"));
            List<Instance> settings = new List<Instance> { cs, Current(cs) };
            settings.AddRange(Components(settings[1]));
            List<string> disks = settings.Where(r => r.Text("ResourceType") == "21" && r.Props.Get("Connection") is string[])
                .SelectMany(r => (string[])r.Props.Get("Connection")).Select(d => Files.Local(c.Ns.Machine, d)).ToList();
            bool storage = Convert.ToBoolean(options.props.Get("CopyVmStorage"));
            if (folder == null || (storage && disks.Any(d => d == null || !File.Exists(d)))) return false;
            if (Convert.ToBoolean(options.props.Get("CreateVmExportSubdirectory"))) folder = Path.Combine(folder, cs.Text("ElementName"));
            Directory.CreateDirectory(Path.Combine(folder, "Virtual Machines"));
            File.WriteAllText(Path.Combine(folder, "Virtual Machines", cs.Text("Name") + ".exp"),
                "<DECLARATIONS>" + string.Concat(settings.Select(i => Cim.Write(new ManagementBaseObject(i.Class) { props = i.Props }))) + "</DECLARATIONS>");
            if (!storage) return true;
            Directory.CreateDirectory(Path.Combine(folder, "Virtual Hard Disks"));
            foreach (string d in disks) File.Copy(d, Path.Combine(folder, "Virtual Hard Disks", Path.GetFileName(d)), true);
            return true;
        }

        /// <summary>A new virtual machine: its computer system, current settings (from the given
        /// settings text, or global settings beside them), and its resources.</summary>
        static Instance Define(Call c, string settingsText, string[] resources)
        {
            string guid = Guid.NewGuid().ToString().ToUpperInvariant();
            ManagementBaseObject given = settingsText == null ? new ManagementBaseObject("Msvm_VirtualSystemSettingData") : Cim.Read(settingsText);
            string name = Cim.Text(given.props.Get("ElementName"));
            Instance cs = c.Ns.New("Msvm_ComputerSystem", "CreationClassName", "Msvm_ComputerSystem", "Name", guid, "ElementName", name,
                "Caption", "Virtual Machine", "EnabledState", (ushort)3);
            Instance vssd = new Instance { Class = "Msvm_VirtualSystemSettingData" };
            Instance global = given.className.IndexOf("Global", StringComparison.OrdinalIgnoreCase) >= 0 ? new Instance { Class = given.className, Props = given.props } : null;
            if (global == null) vssd.Props = given.props;
            vssd.Props.Set("VirtualSystemType", "Microsoft:Hyper-V:System:Realized");
            foreach (Instance s in new[] { vssd, global }.Where(s => s != null))
            {
                s.Props.Set("InstanceID", "Microsoft:" + guid);
                s.Props.Set("SystemName", guid);
                s.Props.Set("ElementName", name);
            }
            if (!V2(c.Ns)) vssd.Props.Set("SettingType", (ushort)3);
            c.Ns.Link("Msvm_SettingsDefineState", "ManagedElement", cs, "SettingData", c.Ns.Add(vssd));
            if (global != null) c.Ns.Link("Msvm_ElementSettingData", "ManagedElement", cs, "SettingData", c.Ns.Add(global));
            foreach (string r in resources) AddResource(c.Ns, vssd, Cim.Read(r));
            // The devices Hyper-V gives a new machine: memory, a processor and, in generation 1, two IDE controllers.
            string sub = V2(c.Ns) ? "Microsoft:Hyper-V:" : "Microsoft ";
            Device(c.Ns, vssd, "Msvm_MemorySettingData", 4, sub + (sub == "Microsoft " ? "Virtual Machine Memory" : "Memory"), "AllocationUnits", "MB", "VirtualQuantity", (ulong)512);
            Device(c.Ns, vssd, "Msvm_ProcessorSettingData", 3, sub + "Processor", "VirtualQuantity", (ulong)1);
            if (Cim.Text(vssd.Props.Get("VirtualSystemSubType")) != "Microsoft:Hyper-V:SubType:2")
                for (int n = 0; n < 2; n++) Device(c.Ns, vssd, "Msvm_ResourceAllocationSettingData", 5, sub + "Emulated IDE Controller", "Address", n.ToString());
            return cs;
        }

        /// <summary>Hyper-V's v2 namespace (2012 on): current settings and snapshots told apart by
        /// VirtualSystemType, not SettingType; snapshots linked to their system by Msvm_SnapshotOfVirtualSystem.</summary>
        static bool V2(WmiNamespace ns)
        {
            return ns.Path.EndsWith("v2", StringComparison.OrdinalIgnoreCase);
        }

        static void Device(WmiNamespace ns, Instance settings, string cls, int type, string subType, params object[] nameValues)
        {
            ManagementBaseObject d = new ManagementBaseObject(cls);
            for (int n = 0; n + 1 < nameValues.Length; n += 2) d.props.Set((string)nameValues[n], nameValues[n + 1]);
            d.props.Set("ResourceType", (ushort)type);
            d.props.Set("ResourceSubType", subType);
            AddResource(ns, settings, d);
        }

        /// <summary>The current settings of a computer system.</summary>
        static Instance Current(Instance cs)
        {
            return cs.Ns.Machine.Related(cs, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null).FirstOrDefault();
        }

        static Instance AddResource(WmiNamespace ns, Instance settings, ManagementBaseObject resource)
        {
            Instance r = new Instance { Class = resource.className, Props = resource.props.Copy() };
            r.Props.Set("InstanceID", settings.Text("InstanceID") + "\\" + Guid.NewGuid().ToString().ToUpperInvariant());
            ns.Link("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", ns.Add(r));
            return r;
        }

        /// <summary>Writes the properties of an instance given as text onto the described instance with
        /// the same keys.</summary>
        static Instance Apply(Call c, string text)
        {
            if (text == null) return null;
            ManagementBaseObject given = Cim.Read(text);
            Instance probe = new Instance { Class = given.className, Props = given.props, Ns = c.Ns };
            string rel = c.Ns.RelPath(probe);
            Instance i = c.Ns.Of(given.className).FirstOrDefault(x => string.Equals(c.Ns.RelPath(x), rel, StringComparison.OrdinalIgnoreCase));
            if (i != null) foreach (Prop p in given.props) i.Props.Set(p.Name, p.Value);
            return i;
        }

        static List<Instance> Components(Instance settings)
        {
            return settings.Ns.Machine.Related(settings, null, "Msvm_VirtualSystemSettingDataComponent", "PartComponent", "GroupComponent");
        }

        /// <summary>A snapshot: a copy of the current settings and their resources, the newest of the
        /// system, child of the one before.</summary>
        static Instance Snapshot(Call c, Instance cs)
        {
            Instance current = Current(cs);
            Instance snap = c.Ns.Add(new Instance { Class = current.Class, Props = current.Props.Copy() });
            snap.Props.Set("InstanceID", "Microsoft:" + Guid.NewGuid().ToString().ToUpperInvariant());
            if (V2(c.Ns)) snap.Props.Set("VirtualSystemType", "Microsoft:Hyper-V:Snapshot:Realized");
            else snap.Props.Set("SettingType", (ushort)5);
            snap.Props.Set("ElementName", cs.Text("ElementName") + " - (" + DateTime.Now.ToString("M/d/yyyy - h:mm:ss tt", Globalization.CultureInfo.InvariantCulture) + ")");
            snap.Props.Set("CreationTime", DateTime.Now);
            foreach (Instance r in Components(current)) AddResource(c.Ns, snap, new ManagementBaseObject(r.Class) { props = r.Props });
            Instance before = c.Ns.Machine.Related(cs, null, "Msvm_MostCurrentSnapshotInBranch", null, null).FirstOrDefault();
            if (before != null) c.Ns.Link("Msvm_ParentChildSettingData", "Antecedent", before, "Dependent", snap);
            foreach (Instance old in c.Ns.Machine.Relationships(cs, "Msvm_MostCurrentSnapshotInBranch", null)) c.Ns.Machine.Remove(old);
            c.Ns.Link("Msvm_MostCurrentSnapshotInBranch", "Antecedent", cs, "Dependent", snap);
            if (V2(c.Ns)) c.Ns.Link("Msvm_SnapshotOfVirtualSystem", "Antecedent", cs, "Dependent", snap);
            else c.Ns.Link("Msvm_ElementSettingData", "ManagedElement", cs, "SettingData", snap);
            return snap;
        }

        static void RemoveSettings(Call c, Instance settings, bool tree)
        {
            if (tree)
                foreach (Instance child in c.Ns.Machine.Related(settings, null, "Msvm_ParentChildSettingData", "Dependent", "Antecedent"))
                    RemoveSettings(c, child, true);
            foreach (Instance r in Components(settings)) c.Ns.Machine.Remove(r);
            c.Ns.Machine.Remove(settings);
        }

        /// <summary>The Msvm_SummaryInformation described for the system the settings belong to.</summary>
        static ManagementBaseObject Summary(Call c, Instance settings)
        {
            string system = settings == null ? null : settings.Text("SystemName");
            Instance s = c.Ns.Of("Msvm_SummaryInformation").FirstOrDefault(i => Is(i.Text("Name"), system));
            ManagementBaseObject o = new ManagementBaseObject("Msvm_SummaryInformation");
            if (s != null) o.props = s.Props.Copy();
            else o.props.Set("Name", system);
            return o;
        }

        /// <summary>Virtual hard disks are the described Msvm_VirtualHardDiskInfo instances, found by
        /// their Path; a new disk's file (holding the data written to it: none yet) is made in its
        /// folder when that is in the machine's shares.</summary>
        static Instance Disk(Call c, string path)
        {
            return c.Ns.Of("Msvm_VirtualHardDiskInfo").FirstOrDefault(i => Is(i.Text("Path"), path));
        }

        static void Image(Call c)
        {
            string path = c.Str("Path");
            Instance disk = Disk(c, path);
            switch (c.Method.ToLowerInvariant())
            {
                case "createdynamicvirtualharddisk":
                case "createdifferencingvirtualharddisk":
                case "createvirtualharddisk":
                    ManagementBaseObject given = c.Arg("VirtualDiskSettingData") != null ? Cim.Read(c.Str("VirtualDiskSettingData")) : c.In;
                    path = Cim.Text(given.props.Get("Path"));
                    string parent = Cim.Text(given.props.Get("ParentPath"));
                    Instance parentDisk = Disk(c, parent);
                    if (Disk(c, path) != null || path == "" || (parent != "" && parentDisk == null)) { c.Ret = Failed; return; }
                    ushort type = parent != "" ? (ushort)4 : given.props.Get("Type") != null ? Convert.ToUInt16(given.props.Get("Type")) : (ushort)3;
                    object size = parentDisk != null ? parentDisk.Props.Get("MaxInternalSize") : given.props.Get("MaxInternalSize");
                    c.Ns.New("Msvm_VirtualHardDiskInfo", "Path", path, "Type", type, "MaxInternalSize", Convert.ToUInt64(size ?? 0),
                        "FileSize", (ulong)(type == 2 ? Convert.ToUInt64(size ?? 0) : 4096), "ParentPath", parent == "" ? null : parent, "InUse", false);
                    string file = Files.Local(c.Ns.Machine, path);
                    // The disk file is written with no bytes, and only when its folder already
                    // exists. Hyper-V writes a real virtual hard disk file, so FileSize here comes
                    // only from the described instance and not from the file.
                    if (file != null && Directory.Exists(Path.GetDirectoryName(file))) File.WriteAllBytes(file, new byte[0]);
                    Job(c);
                    break;
                case "getvirtualharddiskinfo":
                case "getvirtualharddisksettingdata":
                    if (disk == null) { c.Ret = Failed; return; }
                    bool v2 = Is(c.Method, "GetVirtualHardDiskSettingData");
                    c.Set(v2 ? "SettingData" : "Info", Cim.Write(new ManagementBaseObject(v2 ? "Msvm_VirtualHardDiskSettingData" : "Msvm_VirtualHardDiskInfo") { props = disk.Props }));
                    Job(c);
                    c.Ret = 0;
                    break;
                case "mount":
                case "attachvirtualharddisk":
                    if (disk == null) { c.Ret = Failed; return; }
                    Mount(c, disk, Job(c));
                    break;
                case "unplug":
                    Instance image = c.Target;
                    if (image == null) { c.Ret = InvalidParameter; return; }
                    WmiNamespace cim = c.Ns.Machine.Namespace(@"root\cimv2");
                    foreach (Instance d in cim.Of("Win32_DiskDrive").Where(d => Is(d.Text("Model"), "Msft Virtual Disk SCSI Disk Device") &&
                        d.Text("SCSITargetId") == image.Text("TargetId") && d.Text("SCSILogicalUnit") == image.Text("Lun") && d.Text("SCSIPort") == image.Text("PortNumber")))
                        cim.Machine.Remove(d);
                    c.Ns.Machine.Remove(image);
                    break;
                default:
                    throw new ManagementException(ManagementStatus.InvalidMethod);
            }
        }

        /// <summary>A mounted image (linked to its job) and the SCSI disk drive the host then shows.</summary>
        static void Mount(Call c, Instance disk, Instance job)
        {
            byte target = (byte)c.Ns.Of("Msvm_MountedStorageImage").Count();
            Instance image = c.Ns.New("Msvm_MountedStorageImage", "Name", disk.Text("Path"), "TargetId", target, "Lun", (byte)0, "PortNumber", (byte)1, "PathId", (byte)0);
            if (job != null) c.Ns.Link("Msvm_AffectedJobElement", "AffectedElement", image, "AffectingElement", job);
            WmiNamespace cim = c.Ns.Machine.Namespace(@"root\cimv2");
            int index = cim.Of("Win32_DiskDrive").Count();
            string id = @"\\.\PHYSICALDRIVE" + index;
            cim.New("Win32_DiskDrive", "DeviceID", id, "Name", id, "Index", (uint)index, "Model", "Msft Virtual Disk SCSI Disk Device",
                "Caption", "Msft Virtual Disk SCSI Disk Device", "InterfaceType", "SCSI", "MediaType", "Fixed hard disk media",
                "SCSIBus", (uint)0, "SCSIPort", (ushort)1, "SCSITargetId", (ushort)target, "SCSILogicalUnit", (ushort)0,
                "Size", Convert.ToUInt64(disk.Props.Get("MaxInternalSize") ?? 0));
        }

        /// <summary>The failover cluster's methods, each on its class. A group moves with its resources
        /// to another node (and a virtual machine among them with it, see MoveMachine), as does a live
        /// migration (resource control 0x1600004, the node's name in UTF-16); a shared volume moves and
        /// changes mode; an available disk becomes a cluster disk with its resource; groups are made and
        /// typed. Failures throw, as the cluster provider's do.</summary>
        static void Cluster(Call c)
        {
            Instance cluster = c.Ns.Of("MSCluster_Cluster").First();
            switch ((c.Class + "." + c.Method).ToLowerInvariant())
            {
                case "mscluster_resourcegroup.creategroup":
                    string name = c.Str("GroupName");
                    if (name == "" || c.Ns.Of("MSCluster_ResourceGroup").Any(g => Is(g.Text("Name"), name)))
                        throw new ManagementException("The cluster group '" + name + "' already exists.");
                    c.Ns.Link("MSCluster_ClusterToResourceGroup", "GroupComponent", cluster, "PartComponent",
                        c.Ns.New("MSCluster_ResourceGroup", "Name", name, "GroupType", 9999u, "State", 1u));
                    break;
                case "mscluster_resourcegroup.setgrouptype":
                    c.Target.Props.Set("GroupType", Convert.ToUInt32(c.Arg("GroupType")));
                    break;
                case "mscluster_resourcegroup.movetonewnode":
                    MoveGroup(c, c.Target, c.Str("NodeName"));
                    break;
                case "mscluster_resource.executeresourcecontrol":
                    if (Convert.ToUInt32(c.Arg("ControlCode")) != 0x1600004 || c.Target.Text("Type") != "Virtual Machine")
                        throw new ManagementException("Incorrect function.");
                    MoveGroup(c, c.Ns.Machine.Related(c.Target, "MSCluster_ResourceGroup", "MSCluster_ResourceGroupToResource", null, null).First(),
                        Text.Encoding.Unicode.GetString((byte[])c.Arg("InputBuffer")));
                    break;
                case "mscluster_clustersharedvolume.movetonewhost":
                    Instance node = Node(c, c.Str("HostName"));
                    foreach (Instance r in c.Ns.Machine.Related(c.Target, "MSCluster_Resource", "MSCluster_ClusterSharedVolumeToResource", null, null))
                        Activate(c, r, "MSCluster_NodeToActiveResource", node);
                    break;
                case "mscluster_clustersharedvolume.turnonmaintenance":
                case "mscluster_clustersharedvolume.turnoffmaintenance":
                    c.Target.Props.Set("MaintenanceMode", c.Method.StartsWith("TurnOn", StringComparison.OrdinalIgnoreCase));
                    break;
                case "mscluster_clustersharedvolume.turnonredirectedaccess":
                case "mscluster_clustersharedvolume.turnoffredirectedaccess":
                    c.Target.Props.Set("RedirectedAccess", c.Method.StartsWith("TurnOn", StringComparison.OrdinalIgnoreCase));
                    break;
                case "mscluster_availabledisk.addtocluster":
                    Instance disk = c.Ns.New("MSCluster_Disk", "Id", c.Target.Text("Id"), "Name", c.Target.Text("Name"));
                    Instance resource = c.Ns.New("MSCluster_Resource", "Name", "Cluster Disk " + (c.Ns.Of("MSCluster_Resource").Count(r => r.Text("Type") == "Physical Disk") + 1),
                        "Type", "Physical Disk", "State", 2u);
                    c.Ns.Link("MSCluster_ResourceToDisk", "GroupComponent", resource, "PartComponent", disk);
                    c.Ns.Link("MSCluster_ClusterToResource", "GroupComponent", cluster, "PartComponent", resource);
                    c.Ns.Machine.Remove(c.Target);
                    c.Set("Path", disk.Path);
                    break;
                default:
                    throw new ManagementException(ManagementStatus.InvalidMethod);
            }
        }

        static Instance Node(Call c, string name)
        {
            Instance node = c.Ns.Of("MSCluster_Node").FirstOrDefault(n => Is(n.Text("Name"), name));
            if (node == null) throw new ManagementException("The cluster node '" + name + "' was not found.");
            return node;
        }

        // The node becomes the one the group or resource is active on.
        static void Activate(Call c, Instance x, string assoc, Instance node)
        {
            foreach (Instance old in c.Ns.Machine.Relationships(x, assoc, null)) c.Ns.Machine.Remove(old);
            c.Ns.Link(assoc, "GroupComponent", node, "PartComponent", x);
        }

        static void MoveGroup(Call c, Instance group, string nodeName)
        {
            Instance node = Node(c, nodeName);
            Activate(c, group, "MSCluster_NodeToActiveGroup", node);
            foreach (Instance r in c.Ns.Machine.Related(group, "MSCluster_Resource", "MSCluster_ResourceGroupToResource", "PartComponent", "GroupComponent"))
            {
                Activate(c, r, "MSCluster_NodeToActiveResource", node);
                if (r.Text("Type") == "Virtual Machine") MoveMachine(c, r, node);
            }
        }

        /// <summary>A clustered virtual machine (the VmID of its resource) is in the Hyper-V namespace of the
        /// node that runs it: its instances there (those naming its id and their settings' components) and
        /// the links among them move to the node's Hyper-V namespace, their paths with them; links to what
        /// stays behind go.</summary>
        static void MoveMachine(Call c, Instance resource, Instance node)
        {
            ManagementBaseObject vm = resource.Props.Get("PrivateProperties") as ManagementBaseObject;
            string id = vm == null ? "" : Cim.Text(vm.props.Get("VmID"));
            WmiNamespace from = c.Ns.Of("MSCluster_Node").SelectMany(n => Machines.Get(n.Text("Name")).Namespaces.Values).FirstOrDefault(n =>
                n.Path.StartsWith(@"root\virtualization", StringComparison.OrdinalIgnoreCase) && n.Of("Msvm_ComputerSystem").Any(s => Is(s.Text("Name"), id)));
            Machine target = Machines.Get(node.Text("Name"));
            WmiNamespace to;
            if (from == null || from.Machine == target) return;
            if (!target.Namespaces.TryGetValue(from.Path, out to))
                to = target.Namespaces.Values.First(n => n.Path.StartsWith(@"root\virtualization", StringComparison.OrdinalIgnoreCase));
            List<Instance> own = from.Instances.Where(i => new[] { "Name", "SystemName", "InstanceID", "DeviceID" }.Any(p => i.Text(p).IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            own = own.Concat(own.Where(i => i.Class.EndsWith("SettingData", StringComparison.OrdinalIgnoreCase)).SelectMany(Components)).Distinct().ToList();
            List<Instance> links = from.Instances.Where(a => a.IsAssociation && !own.Contains(a)).ToList();
            List<Instance> stay = links.Where(a => a.Props.Any(p => p.Type == CimType.Reference && !own.Contains(from.Machine.Resolve(p)))).ToList();
            own.AddRange(links.Except(stay));
            foreach (Instance a in stay.Where(a => a.Props.Any(p => p.Type == CimType.Reference && own.Contains(p.Target)))) from.Machine.Remove(a);
            string before = @"\\" + from.Machine.Name + @"\" + from.Path + ":";
            foreach (Instance i in own)
            {
                from.Instances.Remove(i);
                to.Add(i);
                foreach (Prop p in i.Props.Where(p => p.Value is string && ((string)p.Value).StartsWith(before, StringComparison.OrdinalIgnoreCase)))
                    p.Value = @"\\" + target.Name + @"\" + to.Path + ":" + ((string)p.Value).Substring(before.Length);
            }
        }

        static void Windows(Call c)
        {
            bool share = Is(c.Class, "Win32_Share");
            if (Is(c.Method, "Create") && share)
            {
                string name = c.Str("Name");
                if (c.Ns.Of("Win32_Share").Any(s => Is(s.Text("Name"), name))) { c.Ret = 22; return; }
                c.Ns.New("Win32_Share", "Name", name, "Caption", name, "Path", c.Str("Path"), "Type", Convert.ToUInt32(c.Arg("Type") ?? 0),
                    "Description", c.Str("Description"), "MaximumAllowed", c.Arg("MaximumAllowed") == null ? null : (object)Convert.ToUInt32(c.Arg("MaximumAllowed")),
                    "AllowMaximum", c.Arg("MaximumAllowed") == null, "Status", "OK");
            }
            else if (Is(c.Method, "Create"))
            {
                Instance process;
                c.Ret = Files.Start(c.Ns, c.Str("CommandLine"), c.Str("CurrentDirectory"), out process);
                if (process != null) c.Set("ProcessId", process.Props.Get("ProcessId"));
            }
            else if (c.Target == null) c.Ret = InvalidParameter;
            else if (Is(c.Method, "Delete") || Is(c.Method, "Terminate"))
            {
                if (c.Target.Process != null && !c.Target.Process.HasExited) c.Target.Process.Kill();
                c.Ns.Machine.Remove(c.Target);
            }
            else if (Is(c.Method, "SetShareInfo"))
                foreach (string p in new[] { "MaximumAllowed", "Description" })
                    if (c.Arg(p) != null) c.Target.Props.Set(p, c.Arg(p));
            else throw new ManagementException(ManagementStatus.InvalidMethod);
        }

        /// <summary>StdRegProv over the machine's described registry, in its default hive HKLM (the code names no hDefKey).</summary>
        static void Registry(Call c)
        {
            Dictionary<string, PropBag> reg = c.Ns.Machine.Registry;
            // Every key is looked up under HKLM. An hDefKey argument, if one is passed, is never
            // read, whereas StdRegProv uses the hive it names and falls back to HKLM only when it
            // is missing.
            string key = ("HKLM\\" + c.Str("sSubKeyName")).Trim('\\');
            PropBag values;
            reg.TryGetValue(key, out values);
            Prop value = values == null ? null : values.Find(c.Str("sValueName"));
            switch (c.Method.ToLowerInvariant())
            {
                case "createkey":
                    c.Ns.Machine.AddKey(key);
                    return;
                case "enumkey":
                    if (values != null)
                        c.Set("sNames", reg.Keys.Where(k => k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', key.Length + 1) < 0)
                            .Select(k => k.Substring(key.Length + 1)).ToArray());
                    break;
                case "enumvalues":
                    if (values != null)
                    {
                        c.Set("sNames", values.Select(v => v.Name).ToArray());
                        c.Set("Types", values.Select(v => v.IsArray ? (v.Type == CimType.UInt8 ? 3 : 7) : v.Type == CimType.UInt32 ? 4 : v.Type == CimType.UInt64 ? 11 : 1).ToArray());
                    }
                    break;
                case "deletekey":
                    if (values != null) reg.Remove(key);
                    break;
                case "setstringvalue":
                    if (values == null) break;
                    values.RemoveAll(v => Is(v.Name, c.Str("sValueName")));
                    values.Add(new Prop { Name = c.Str("sValueName"), Type = CimType.String, Value = Cim.Convert(c.Arg("sValue"), CimType.String, false) });
                    return;
                case "getstringvalue":
                case "getdwordvalue":
                    if (value != null) c.Set(Is(c.Method, "GetStringValue") ? "sValue" : "uValue", value.Value);
                    c.Ret = value == null ? NotFound : 0;
                    return;
                case "deletevalue":
                    c.Ret = values != null && values.Remove(value) ? 0 : NotFound;
                    return;
                default:
                    throw new ManagementException(ManagementStatus.InvalidMethod);
            }
            c.Ret = values == null ? NotFound : 0;
        }
    }
}
