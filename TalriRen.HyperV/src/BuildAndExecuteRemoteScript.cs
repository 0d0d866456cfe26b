/*
 * Runs a script on a Hyper-V host: the script text is written to a uniquely named .txt file under
 * a subdirectory of the host's admin share, the remote program is pointed at that file with /s,
 * and the file is deleted afterwards. PreRemoteExecution writes the file and sets both
 * m_targetFile and Arguments. PostRemoteExecution reads m_targetFile to clean up.
 */
using NimbusCommon.Physical;
using TalriRen.HyperV.Computer;
using System;
using System.IO;

namespace TalriRen.HyperV
{
    public class BuildAndExecuteRemoteScript : RemoteProcess
    {
        private string m_scriptValue = null;

        public string ScriptValue
        {
            get { return m_scriptValue; }
            set { m_scriptValue = value; }
        }

        private string m_subDir = null;
        private string m_targetFile = null;

        /// <summary>
        /// subDirectory must already exist under the admin share, because StreamWriter does not
        /// create missing folders and the write would fail.
        /// </summary>
        public BuildAndExecuteRemoteScript(
            Host host,
            string commandLineArguments,
            TimeSpan maxWaitTime,
            string localScriptContents,
            string subDirectory
            ) :
            base(host.Computer, commandLineArguments, maxWaitTime)
        {
            ScriptValue = localScriptContents;
            // The command-line arguments name the remote program; PreRemoteExecution gives it the
            // script as its arguments.
            RemoteExecutablePath = commandLineArguments;
            m_subDir = subDirectory;
        }

        protected override void PreRemoteExecution()
        {
            // Each run gets a fresh GUID name, so concurrent or repeated runs never overwrite each
            // other's script.
            string targetBasename = Globals.NewGuidString() + ".txt";
            m_targetFile = base.Computer.BrinodorSoftwareRemoteAdminShare + @"\" + m_subDir + @"\" + targetBasename;
            try
            {
                using (StreamWriter stream = new StreamWriter(m_targetFile))
                {
                    stream.Write(ScriptValue);
                }
            }
            catch (Exception e)
            {
                // Any write failure, such as an unreachable share, comes out as this wrapper, with
                // the original exception kept as the inner exception.
                throw new Exception("Could Not create remote script", e);
            }
            // The program reads the script (/s, as diskshadow and diskpart take it) from its path
            // on the host, which the host's WMI tells.
            if (base.Computer.CimV2Scope == null)
            {
                base.Computer.testWMI();
            }
            Arguments = "/s \"" + base.Computer.BrinodorSoftwareRemoteAdminPath + m_subDir + @"\" + targetBasename + "\"";
        }

        protected override void PostRemoteExecution()
        {
            try
            {
                // The delete is skipped when no target path was built, and any error from the
                // delete is caught and discarded.
                if (!string.IsNullOrEmpty(m_targetFile))
                {
                    File.Delete(m_targetFile);
                }
            }
            catch (Exception )
            {
            }
        }
    }
}
