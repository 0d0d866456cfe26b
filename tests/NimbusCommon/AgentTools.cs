using System.IO;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// The product's agent tools as their stand-ins (stubs/AgentTools), installed in a base folder's
    /// bin folder under the names the code gives them.
    /// </summary>
    public static class AgentTools
    {
        public static string Install(string basePath)
        {
            string bin = Path.Combine(basePath, "bin");
            Directory.CreateDirectory(bin);
            foreach (string tool in Directory.GetFiles(Path.Combine(StandIn.RepoRoot, "stubs", "AgentTools"), "*.py"))
            {
                string name = Path.GetFileNameWithoutExtension(tool);
                foreach (string exe in name == "vssTool" ? new[] { "vssTool2k3", "vssToolxp", "vssTool2k8_32", "vssTool2k8_64" } : new[] { name })
                {
                    File.Copy(tool, Path.Combine(bin, exe + ".exe"), true);
                }
            }
            return bin;
        }
    }
}
