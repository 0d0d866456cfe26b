// Stand-in for the Windows service manager behind System.ServiceProcess.ServiceController: the
// members the code calls, on the services of the local machine as the WMI stand-in (stubs/Wmi)
// describes them (Win32_Service, by Name; its State, PathName and ProcessId). Start runs the
// service's program (PathName) through the WMI stand-in's Win32_Process.Create and records its
// ProcessId; a program that is not there fails the start as Windows does. Stop ends that process.
// Both set the State that Status then reads; like other changes made through the WMI stand-in they
// stay in the running process.
using System.ComponentModel;
using System.Management;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        /// <summary>Names a service of the local machine without looking it up.</summary>
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>The service's state; InvalidOperationException when the machine has no such service.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string state = Convert.ToString(service()["State"]).Replace(" ", "");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state, true);
            }
        }

        public void Start()
        {
            ManagementObject s = service();
            object[] args = { s["PathName"], null, null, null };
            uint result = Convert.ToUInt32(new ManagementClass("Win32_Process").InvokeMethod("Create", args));
            if (result != 0)
            {
                // 9: the program is not there (ERROR_FILE_NOT_FOUND); else it does not run here (ERROR_BAD_EXE_FORMAT).
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.'.", new Win32Exception(result == 9 ? 2 : 193));
            }
            change(s, "Running", args[3]);
        }

        public void Stop()
        {
            ManagementObject s = service();
            using (ManagementObjectSearcher processes = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Process WHERE ProcessId = " + Convert.ToUInt32(s["ProcessId"])))
            {
                foreach (ManagementObject p in processes.Get())
                    p.InvokeMethod("Terminate", null);
            }
            change(s, "Stopped", 0u);
        }

        /// <summary>Waits until the service is in the given state; TimeoutException after the timeout.</summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        private ManagementObject service()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Service WHERE Name = '" + ServiceName.Replace("'", "\\'") + "'"))
            {
                foreach (ManagementObject s in searcher.Get())
                    return s;
            }
            throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
        }

        private void change(ManagementObject s, string state, object processId)
        {
            s["State"] = state;
            s["ProcessId"] = processId;
            s.Put();
        }
    }
}
