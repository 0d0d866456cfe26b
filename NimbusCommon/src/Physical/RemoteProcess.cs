using System;
using System.IO;
using System.Management;
using System.Threading;

namespace NimbusCommon.Physical
{
    /// <summary>
    /// Runs a command line on a remote machine through WMI (Win32_Process.Create in its cimv2
    /// scope). Subclasses name an executable on the machine; the command line is then that
    /// executable followed by the arguments.
    /// </summary>
    public class RemoteProcess
    {
        private const int POLL_MS = 1000;
        private Computer m_computer;
        private String m_arguments;
        private TimeSpan m_maxWaitTime;
        private uint m_processId = 0;

        public RemoteProcess(Computer computer, String commandLine, TimeSpan maxWaitTime)
        {
            m_computer = computer;
            m_arguments = commandLine;
            m_maxWaitTime = maxWaitTime;
        }

        /// <summary>
        /// The executable as the remote machine sees it (null: the arguments are the whole command
        /// line).
        /// </summary>
        protected String RemoteExecutablePath { get; set; }
        /// <summary>
        /// The executable as seen from here, through the machine's admin share.
        /// </summary>
        protected String RemoteExecutableSharePath { get; set; }
        protected String RemoteExecutableName { get; set; }
        /// <summary>
        /// The remote working folder (null: the WMI default).
        /// </summary>
        protected String RemoteStorageFolder { get; set; }

        protected Computer Computer { get { return m_computer; } }
        /// <summary>
        /// The arguments after the executable (or the whole command line).
        /// </summary>
        protected String Arguments
        {
            get { return m_arguments; }
            set { m_arguments = value; }
        }

        /// <summary>
        /// Run by execute before the process starts and after it ends (or fails).
        /// </summary>
        protected virtual void PreRemoteExecution()
        {
        }

        protected virtual void PostRemoteExecution()
        {
        }

        private ManagementScope Scope
        {
            get
            {
                if (m_computer.CimV2Scope == null || !m_computer.CimV2Scope.IsConnected)
                {
                    m_computer.testWMI();
                }
                return m_computer.CimV2Scope;
            }
        }

        /// <summary>
        /// Starts the process; with waitForExit, waits until it ends, throwing when it still runs after
        /// the maximum wait. Throws when the machine refuses to start it; returns Create's return value (0).
        /// </summary>
        public virtual int execute(bool waitForExit)
        {
            PreRemoteExecution();
            try
            {
                return run(waitForExit);
            }
            finally
            {
                PostRemoteExecution();
            }
        }

        private int run(bool waitForExit)
        {
            String commandLine = m_arguments;
            if (RemoteExecutablePath != null)
            {
                commandLine = "\"" + RemoteExecutablePath + "\" " + m_arguments;
            }

            ManagementClass processes = new ManagementClass(Scope, new ManagementPath("Win32_Process"), null);
            ManagementBaseObject inParams = processes.GetMethodParameters("Create");
            inParams["CommandLine"] = commandLine;
            if (RemoteStorageFolder != null)
            {
                inParams["CurrentDirectory"] = RemoteStorageFolder;
            }
            ManagementBaseObject outParams = processes.InvokeMethod("Create", inParams, null);
            int result = Convert.ToInt32(outParams["ReturnValue"]);
            if (result != 0)
            {
                throw new Exception("Could not start \"" + commandLine + "\" on " + m_computer.ComputerName + " (error " + result + ")");
            }
            m_processId = Convert.ToUInt32(outParams["ProcessId"]);

            if (waitForExit)
            {
                DateTime giveUp = DateTime.Now + m_maxWaitTime;
                while (isProcessRunning())
                {
                    if (DateTime.Now > giveUp)
                    {
                        throw new TimeoutException("\"" + commandLine + "\" still runs on " + m_computer.ComputerName + " after " + m_maxWaitTime);
                    }
                    Thread.Sleep(POLL_MS);
                }
            }
            return result;
        }

        private ManagementObjectCollection findProcess()
        {
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Process WHERE ProcessId = " + m_processId);
            return new ManagementObjectSearcher(Scope, query).Get();
        }

        public bool isProcessRunning()
        {
            return m_processId != 0 && findProcess().Count > 0;
        }

        /// <summary>
        /// Ends the remote process if it still runs.
        /// </summary>
        public void cancelProcess()
        {
            if (m_processId == 0)
            {
                return;
            }
            foreach (ManagementObject process in findProcess())
            {
                process.InvokeMethod("Terminate", new object[] { 0 });
            }
        }
    }

    /// <summary>
    /// Copies a local executable into the remote machine's admin share folder, then runs it there.
    /// </summary>
    public class CopyAndExecuteRemoteProcess : RemoteProcess
    {
        private String m_localExecutablePath;

        public CopyAndExecuteRemoteProcess(Computer computer, String commandLineArguments, TimeSpan maxWaitTime, String localExecutablePath)
            : this(computer, commandLineArguments, maxWaitTime, localExecutablePath, Path.GetFileName(localExecutablePath))
        {
        }

        /// <summary>
        /// remoteName: the name the executable takes on the remote machine.
        /// </summary>
        public CopyAndExecuteRemoteProcess(Computer computer, String commandLineArguments, TimeSpan maxWaitTime, String localExecutablePath, String remoteName)
            : base(computer, commandLineArguments, maxWaitTime)
        {
            m_localExecutablePath = localExecutablePath;
            RemoteExecutableName = remoteName;
        }

        public override int execute(bool waitForExit)
        {
            RemoteStorageFolder = Computer.BrinodorSoftwareRemoteAdminPath;
            RemoteExecutablePath = RemoteStorageFolder + RemoteExecutableName;
            RemoteExecutableSharePath = Computer.BrinodorSoftwareRemoteAdminShare + RemoteExecutableName;
            MiscUtil.checkAndMakeDir(Computer.BrinodorSoftwareRemoteAdminShare);
            File.Copy(m_localExecutablePath, RemoteExecutableSharePath, true);
            return base.execute(waitForExit);
        }
    }
}
