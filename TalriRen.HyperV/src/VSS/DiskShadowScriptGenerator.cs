/*
 * Builds the text of DiskShadow scripts that create persistent shadow copies of a set of volumes,
 * expose each copy under a given name, and later delete them by that name. The create script runs
 * in a fixed order: context and options, backup start, one alias per volume, writer rules, create,
 * one expose per volume, and backup end. Each command is preceded by a line break rather than
 * followed by one, so the scripts end without a trailing newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalriRen.HyperV.VSS
{
    public class DiskShadowScriptGenerator
    {

        private List<string> m_writersToExclude = new List<string>();
        /// <summary>
        /// When true, the context line gains nowriters, and the writer verify and exclude lists are
        /// left out of the script.
        /// </summary>
        public bool NoWriters
        {
            get { return m_nowriters; }
            set { m_nowriters = value; }
        }

        private List<string> m_writersToInclude = new List<string>();
        public List<string> WritersToInclude
        {
            get { return m_writersToInclude; }
            set { m_writersToInclude = value; }
        }

        public List<string> WritersToExclude
        {
            get { return m_writersToExclude; }
            set { m_writersToExclude = value; }
        }

        private bool m_nowriters = false;

        private string m_metaDataFile = String.Empty;
        public string MetaDataFile
        {
            get { return m_metaDataFile; }
            set { m_metaDataFile = value; }
        }

        private List<VolumeToExpose> m_volumes = new List<VolumeToExpose>();
        public List<VolumeToExpose> Volumes
        {
            get { return m_volumes; }
            set { m_volumes = value; }
        }

        public DiskShadowScriptGenerator(List<VolumeToExpose> volumes)
        {
            Volumes = volumes;
        }

        public StringBuilder createShadowCopyScript()
        {
            StringBuilder script = new StringBuilder();

            //header
            script.Append("set context persistent");
            if (NoWriters)
            {
                script.Append(" nowriters");
            }
            if (MetaDataFile != String.Empty)
            {
                script.AppendLine(String.Empty);
                script.Append("set metadata ");
                script.Append(MetaDataFile);
            }
            script.AppendLine(String.Empty);
            script.Append("set verbose on");
            script.AppendLine(String.Empty);
            script.Append("begin backup");

            // Holds the alias made for each volume in Volumes order, so the expose loop can pair
            // shadows[i] with Volumes[i].
            List<string> shadows = new List<string>();
            
            //volume alias declaration
            foreach (VolumeToExpose volume in Volumes)
            {
                script.AppendLine(String.Empty);
                script.Append("add volume ");
                script.Append(volume.Volume.ID);
                script.Append(" alias ");

                // A fresh alias is made on every call, so running the method twice yields
                // different aliases for the same volumes.
                string shadow = Globals.NewGuidString();
                script.Append(shadow);
                shadows.Add(shadow);
            }

            if (!NoWriters)
            {
                //Writer inclusion and exclusion
                foreach (string writer in WritersToInclude)
                {
                    script.AppendLine(String.Empty);
                    script.Append("writer verify ");
                    script.Append(writer);

                }
                foreach (string writer in WritersToExclude)
                {
                    script.AppendLine(String.Empty);
                    script.Append("writer exclude ");
                    script.Append(writer);
                }
            }

            //footer declaration 
            script.AppendLine(String.Empty);
            script.Append("create");

            //volume exposure
            for (int i = 0; i < Volumes.Count; i++)
            {
                script.AppendLine(String.Empty);
                // The percent signs make DiskShadow substitute the alias set by add volume; for
                // example, a volume exposed as X: gives EXPOSE %alias% X:.
                script.Append("EXPOSE %");
                script.Append(shadows[i]);
                script.Append("% ");
                script.Append(Volumes[i].ExposedName);
            }

            script.AppendLine(String.Empty);
            script.Append("end backup");

            return script;
        }

        public StringBuilder deleteShadowCopyScript()
        {
            StringBuilder script = new StringBuilder();

            // Deletes by exposed name only, so it matches the shadows exposed under the same
            // ExposedName values the create script used; the output begins with an empty line.
            foreach (VolumeToExpose volume in Volumes)
            {
                script.AppendLine(String.Empty);
                script.Append("delete shadows exposed ");
                script.Append(volume.ExposedName);
            }

            return script;
        }
        
    }
}
