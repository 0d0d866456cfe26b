/*
 * Launches a command line as a local process through WMI Win32_Process.Create.
 */
using System.Management;

namespace TalriRen.HyperV.Local
{
    public class LocalProcess
    {
        private string m_commandline;
        public string CommandLine { get { return m_commandline; } set { m_commandline = value; } }

        public LocalProcess(string commandLine)
        {
            CommandLine = commandLine;
        }

        public virtual void execute()
        {

            ManagementClass management = new ManagementClass("Win32_Process");
            // The arguments follow Create's order: command line, no working directory, no startup
            // settings, and a slot for the returned process ID.
            object[] methodArgs = { CommandLine, null, null, 0 };
            object returnCode = management.InvokeMethod("Create", methodArgs);


        }
    }
}
