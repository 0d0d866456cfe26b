using System;
using System.Collections.Generic;
using System.IO;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV.VSS
{
    /// <summary>
    /// Makes and removes persistent shadow copies of host volumes with the host's diskshadow. Each
    /// copy is exposed as a share named after the job and the volume's place in the list, so the
    /// delete script and getShadowCopyForVolume find the copies that job made.
    /// </summary>
    public class VSSProvider
    {
        /// <summary>
        /// Folder of the host's admin share that receives the scripts.
        /// </summary>
        private const string SCRIPT_DIRECTORY = "vss";
        private static readonly TimeSpan MAX_WAIT = new TimeSpan(0, 30, 0);

        private Host m_host;
        private List<Volume> m_volumes;
        private List<VolumeToExpose> m_exposed = new List<VolumeToExpose>();

        public VSSProvider(Host host, List<Volume> volumes)
        {
            m_host = host;
            m_volumes = volumes;
        }

        public void createShadowCopies(int jobID)
        {
            runScript(scriptGenerator(jobID).createShadowCopyScript().ToString());
        }

        public void deleteShadowCopies(int jobID)
        {
            runScript(scriptGenerator(jobID).deleteShadowCopyScript().ToString());
        }

        /// <summary>
        /// The copy of the volume (matched by ID) that the last script exposed; null when the host
        /// has none.
        /// </summary>
        public ShadowCopy getShadowCopyForVolume(Volume volume)
        {
            foreach (VolumeToExpose exposed in m_exposed)
            {
                if (exposed.Volume.ID != volume.ID)
                {
                    continue;
                }
                // The host caches its shadow copies; they are read again to see the new ones.
                m_host.refresh();
                foreach (ShadowCopy copy in m_host.ShadowCopies)
                {
                    if (copy.ExposeName == exposed.ExposedName)
                    {
                        return copy;
                    }
                }
            }
            return null;
        }

        private DiskShadowScriptGenerator scriptGenerator(int jobID)
        {
            m_exposed = new List<VolumeToExpose>();
            for (int i = 0; i < m_volumes.Count; i++)
            {
                m_exposed.Add(new VolumeToExpose(m_volumes[i], Globals.TALRIREN_FOLDER_NAME + "_" + jobID + "_" + i));
            }
            return new DiskShadowScriptGenerator(m_exposed);
        }

        private void runScript(string script)
        {
            Directory.CreateDirectory(m_host.Computer.BrinodorSoftwareRemoteAdminShare + SCRIPT_DIRECTORY);
            new BuildAndExecuteRemoteScript(m_host, "diskshadow.exe", MAX_WAIT, script, SCRIPT_DIRECTORY).execute(true);
        }
    }
}
