// Stand-in for a described machine's files and the programs it runs. Its files are those in the
// folders of its shares: share NAME with path P is the folder /machine/NAME (\\machine\NAME under
// MONO_IOMAP=all; the name matched whatever its case), so P\x is /machine/NAME/x. Win32_Directory,
// CIM_DataFile, Win32_Subdirectory and CIM_DirectoryContainsFile answer from these folders, and
// Win32_MountPoint links each described Win32_Volume to the directory of its Name (D:\ is the
// folder of the share with path D:\). Win32_Process.Create runs the
// program the command line names there (a bare name in the current directory or the system32
// folder), with the command line's arguments (split at blanks, quotes grouping, backslashes as they
// are) and the environment variables WMI_STANDIN_MAP ("P|folder;…") for mapping the machine's paths
// and WMI_STANDIN_VOLUMES ("Win32_Volume DeviceID|Name;…") naming its volumes;
// its Win32_Process instance is listed while it runs. It runs from a copy of its file taken at the
// start, so removing that file (which Windows refuses while the program runs) does not end it.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Management
{
    internal static class Files
    {
        public const uint UnknownFailure = 8, PathNotFound = 9;

        /// <summary>The machine's shares that have a folder here: path (no trailing \) and folder, longest path first.</summary>
        static List<KeyValuePair<string, string>> Shares(Machine m)
        {
            WmiNamespace cim;
            string root = "/" + m.Name;
            if (!Directory.Exists(root) || !m.Namespaces.TryGetValue(@"root\cimv2", out cim)) return new List<KeyValuePair<string, string>>();
            string[] folders = Directory.GetDirectories(root);
            return cim.Instances.Where(s => WmiNamespace.Same(s.Class, "Win32_Share") && s.Text("Path") != "")
                .Select(s => new KeyValuePair<string, string>(s.Text("Path").TrimEnd('\\'),
                    folders.FirstOrDefault(f => WmiNamespace.Same(Path.GetFileName(f), s.Text("Name")))))
                .Where(s => s.Value != null).OrderByDescending(s => s.Key.Length).ToList();
        }

        /// <summary>A path of the machine (under one of its shares, or \\host\share\…) as a path here; null when none.</summary>
        public static string Local(Machine m, string path)
        {
            if (path.StartsWith(@"\\")) return Unix(path);
            foreach (KeyValuePair<string, string> s in Shares(m))
                if (path.StartsWith(s.Key, StringComparison.OrdinalIgnoreCase) && (path.Length == s.Key.Length || path[s.Key.Length] == '\\'))
                    return s.Value + Unix(path.Substring(s.Key.Length));
            return null;
        }

        static string Unix(string path)
        {
            return "/" + string.Join("/", path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool Serves(string cls)
        {
            return new[] { "Win32_Directory", "CIM_DataFile", "Win32_Subdirectory", "CIM_DirectoryContainsFile", "Win32_MountPoint" }.Any(c => WmiNamespace.Same(c, cls));
        }

        /// <summary>Replaces the directories, files and subdirectory links of the namespace by those the share folders hold now.</summary>
        public static void Refresh(WmiNamespace ns)
        {
            foreach (Instance old in ns.Instances.Where(i => Serves(i.Class)).ToList()) old.Deleted = ns.Instances.Remove(old);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> s in Shares(ns.Machine)) Add(ns, s.Key.Length == 2 ? s.Key + "\\" : s.Key, s.Value, null, seen);
            foreach (Instance v in ns.Of("Win32_Volume"))
            {
                Instance d = ns.Instances.FirstOrDefault(i => WmiNamespace.Same(i.Class, "Win32_Directory") && WmiNamespace.Same(i.Text("Name").TrimEnd('\\'), v.Text("Name").TrimEnd('\\')));
                if (d != null) ns.Link("Win32_MountPoint", "Volume", v, "Directory", d);
            }
        }

        static void Add(WmiNamespace ns, string name, string folder, Instance parent, HashSet<string> seen)
        {
            if (!seen.Add(name)) return;
            Instance d = ns.New("Win32_Directory", "Name", name, "Caption", name);
            if (parent != null) ns.Link("Win32_Subdirectory", "GroupComponent", parent, "PartComponent", d);
            string prefix = name.TrimEnd('\\') + "\\";
            foreach (string f in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                ns.Link("CIM_DirectoryContainsFile", "GroupComponent", d, "PartComponent",
                    ns.New("CIM_DataFile", "Name", prefix + Path.GetFileName(f), "FileSize", (ulong)new FileInfo(f).Length));
            foreach (string sub in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) Add(ns, prefix + Path.GetFileName(sub), sub, d, seen);
        }

        /// <summary>Win32_Process.Create: starts the named program and adds its instance; PathNotFound when it is
        /// not there, UnknownFailure when it does not start (not executable here).</summary>
        public static uint Start(WmiNamespace ns, string commandLine, string currentDirectory, out Instance process)
        {
            process = null;
            List<string> args = Split(commandLine);
            string cwd = string.IsNullOrEmpty(currentDirectory) ? null : Local(ns.Machine, currentDirectory);
            Instance os = ns.Of("Win32_OperatingSystem").FirstOrDefault();
            string system32 = os == null ? null : Local(ns.Machine, os.Text("WindowsDirectory") + @"\system32");
            string exe = args.Count == 0 ? "" : args[0];
            string file = exe.IndexOf('\\') >= 0 ? Local(ns.Machine, exe)
                : new[] { cwd, system32 }.Where(d => d != null && exe != "").Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
            if (file == null || !File.Exists(file)) return PathNotFound;

            string image = Path.Combine(Path.GetTempPath(), "wmi-standin-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(file));
            File.Copy(file, image);
            ProcessStartInfo start = new ProcessStartInfo(image, string.Join(" ", args.Skip(1).Select(a => "'" + a.Replace("'", @"'\''") + "'")))
            {
                UseShellExecute = false,
                WorkingDirectory = cwd ?? Path.GetDirectoryName(file),
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["WMI_STANDIN_MAP"] = string.Join(";", Shares(ns.Machine).Select(s => s.Key + "|" + s.Value));
            start.EnvironmentVariables["WMI_STANDIN_VOLUMES"] = string.Join(";", ns.Of("Win32_Volume").Select(v => v.Text("DeviceID") + "|" + v.Text("Name")));
            Process p;
            try { p = Process.Start(start); }
            catch (ComponentModel.Win32Exception)
            {
                File.Delete(image);
                return UnknownFailure;
            }
            p.EnableRaisingEvents = true;
            p.Exited += (o, e) => File.Delete(image);
            p.ErrorDataReceived += (o, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            string name = exe.Substring(exe.LastIndexOf('\\') + 1);
            process = ns.New("Win32_Process", "Handle", p.Id.ToString(), "ProcessId", (uint)p.Id, "CommandLine", commandLine,
                "ExecutablePath", exe, "Name", name, "Caption", name);
            process.Process = p;
            return 0;
        }

        static List<string> Split(string commandLine)
        {
            List<string> args = new List<string>();
            StringBuilder arg = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in commandLine + " ")
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any) args.Add(arg.ToString());
                    arg.Clear();
                    any = false;
                }
                else
                {
                    arg.Append(ch);
                    any = true;
                }
            }
            return args;
        }
    }
}
