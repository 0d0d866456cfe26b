using System;
using System.IO;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// Points the WMI stand-in (stubs/Wmi) at a folder of machine descriptions and makes the admin
    /// share \\name\admin$ of each machine there (/name/admin$ under MONO_IOMAP=all, as .ci/run does).
    /// WMI_STANDIN_DIR is process-wide, so the tests that set it run one at a time.
    /// </summary>
    [CollectionDefinition(Name)]
    public class WmiSamples
    {
        public const string Name = "WMI stand-in";

        /// <summary>stubs/Wmi/samples, found by walking up to Alike.slnx.</summary>
        public static string Folder
        {
            get { return Path.Combine(StandIn.RepoRoot, "stubs", "Wmi", "samples"); }
        }

        public static void Use(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                Directory.CreateDirectory(@"\\" + Path.GetFileNameWithoutExtension(file) + @"\admin$");
            }
            Environment.SetEnvironmentVariable("WMI_STANDIN_DIR", folder);
        }

        /// <summary>Uses a new folder whose local machine (localhost.xml) holds the given root\cimv2
        /// instances (description elements, as in the samples).</summary>
        public static void UseLocal(string cimv2)
        {
            string folder = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "localhost.xml"), @"<machine><namespace path=""root\cimv2"">" + cimv2 + "</namespace></machine>");
            Use(folder);
        }

        /// <summary>The id a machine keeps in its admin share (written on first use).</summary>
        public static string GuidOf(string machine)
        {
            return File.ReadAllText(@"\\" + machine + @"\admin$\QSI\guid.id").Trim();
        }
    }
}
