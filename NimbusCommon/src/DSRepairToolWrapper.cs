/*
 * Runs an external repair executable as a hidden child process and relays each line of its
 * standard output and standard error through two events. The constructor fixes the path, arguments
 * and stream redirection and wires the handlers; run starts the process and waits up to a timeout,
 * and kill ends it.
 */
using System;
using System.Diagnostics;
namespace NimbusCommon {

    public class DSRepairToolFlags{
	    public bool generateHCL = false; 
        public bool resetBDBSigs = false; 
	}
    public class DSRepairToolWrapper {
        public delegate void NewMessageDelegate(string message);
        public event NewMessageDelegate NewStandardOutMessage;
        public event NewMessageDelegate NewStandardErrorMessage;

        private Process m_dsRepairTool = null;
        private DSRepairToolFlags m_flags = null;

        public DSRepairToolFlags Flags {
			get { return m_flags; }
			set { m_flags = value; }
		}
        
        private Process DsRepairTool {
            get { return m_dsRepairTool; }
            set { m_dsRepairTool= value; }
        }
        /// <summary>
        /// Arguments are built here from flags, so flags must be non-null, and later changes to
        /// Flags don't reach the process.
        /// </summary>
        public DSRepairToolWrapper(String exeDirectory, DSRepairToolFlags flags) {
            Flags = flags;
	        DsRepairTool = new Process();
            DsRepairTool.StartInfo.FileName   = exeDirectory + @"\DSRepairTool.exe";
            DsRepairTool.StartInfo.Arguments  = buildArgs();
            DsRepairTool.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            DsRepairTool.StartInfo.CreateNoWindow = true;
            DsRepairTool.StartInfo.UseShellExecute = false;
            DsRepairTool.StartInfo.RedirectStandardOutput = true;
            DsRepairTool.StartInfo.RedirectStandardError = true;
            
            DsRepairTool.OutputDataReceived += DsRepairTool_OutputDataReceived;
            DsRepairTool.ErrorDataReceived  += DsRepairTool_ErrorDataReceived;            
        }

        /// <summary>
        /// At end of stream the Process class passes a null e.Data, so subscribers of either event
        /// can receive null.
        /// </summary>
        void DsRepairTool_ErrorDataReceived(object sender, DataReceivedEventArgs e) {
            if(NewStandardErrorMessage != null) NewStandardErrorMessage(e.Data);
        }

        /// <summary>
        /// timeout is in milliseconds; once it passes, run returns even if the tool is still
        /// running, and kill can then stop it.
        /// </summary>
        public void run(int timeout) {
            DsRepairTool.Start();
            DsRepairTool.BeginOutputReadLine();
            DsRepairTool.BeginErrorReadLine();
	        DsRepairTool.WaitForExit(timeout);
        }
        public void kill() {
            DsRepairTool.Kill();
        }
        void DsRepairTool_OutputDataReceived(object sender, DataReceivedEventArgs e) {
            if(NewStandardOutMessage != null)
                NewStandardOutMessage(e.Data);
        }
        /// <summary>
        /// generateHCL wins: both flags set gives "-g"; resetBDBSigs alone gives "-s -y"; neither
        /// gives an empty string.
        /// </summary>
        private String buildArgs(){
            String args = "";
            if(Flags.generateHCL) {
                args += "-g";
            } else {
                if(Flags.resetBDBSigs) {
                    args += "-s -y";
                }
            }
            
            return args;
        }
    }
}
