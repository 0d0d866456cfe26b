// Stand-in for the shadow copy provider's classes: a machine's persistent shadow copies
// (Win32_ShadowCopy, linked to their volume by Win32_ShadowFor) are those the file ShadowCopies in
// its folder (/name) lists, one "ID|volume device ID|exposed name" a line, as the diskshadow stand-in
// (stubs/WindowsTools) keeps it; they are read again whenever the file changed.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal static class Shadows
    {
        static readonly Dictionary<WmiNamespace, string> read = new Dictionary<WmiNamespace, string>();

        public static bool Serves(string cls)
        {
            return WmiNamespace.Same(cls, "Win32_ShadowCopy") || WmiNamespace.Same(cls, "Win32_ShadowFor");
        }

        public static void Refresh(WmiNamespace ns)
        {
            string file = "/" + ns.Machine.Name + "/ShadowCopies";
            string text = File.Exists(file) ? File.ReadAllText(file) : "";
            string before;
            if (read.TryGetValue(ns, out before) && before == text) return;
            read[ns] = text;
            foreach (Instance old in ns.Instances.Where(i => Serves(i.Class)).ToList()) old.Deleted = ns.Instances.Remove(old);
            foreach (string[] c in text.Split('\n').Where(l => l != "").Select(l => l.Split('|')))
            {
                Instance copy = ns.New("Win32_ShadowCopy", "ID", c[0], "VolumeName", c[1], "ExposedName", c[2] == "" ? null : c[2],
                    "Persistent", true, "State", 12u);
                Instance volume = ns.Instances.FirstOrDefault(v => WmiNamespace.Same(v.Class, "Win32_Volume") && WmiNamespace.Same(v.Text("DeviceID"), c[1]));
                if (volume != null) ns.Link("Win32_ShadowFor", "Antecedent", volume, "Dependent", copy);
            }
        }
    }
}
