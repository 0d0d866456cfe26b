/*
 * Tracks one asynchronous WMI job in the host's virtualization scope. WaitOnJob loads the job from
 * its path, polls its state every 50 ms until it leaves Starting and Running, and records the
 * job's ErrorCode when it ends in any state but Completed. ErrorMessage then asks the current job
 * for its extended errors and turns them into text through the host's virtual system management
 * service.
 */
using System;
using System.Management;
using System.Threading;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV
{
    public class Job
    {
        public const ushort New = 2;
        public const ushort Starting = 3;
        public const ushort Running = 4;
        public const ushort Suspended = 5;
        public const ushort ShuttingDown = 6;
        public const ushort Completed = 7;
        public const ushort Terminated = 8;
        public const ushort Killed = 9;
        public const ushort Exception = 10;
        public const ushort Service = 11;
        private ManagementObject m_currentJob = null;
        private Host m_host = null;

        protected Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }

        public ManagementObject CurrentJob
        {
            get { return m_currentJob; }
        }
        public string ErrorMessage
        {
            get
            {
                // CurrentJob is set by the path constructor or by WaitOnJob; with the host-only
                // constructor and no wait it is null and this call throws. An empty string is
                // returned when GetErrorEx itself does not report Completed.
                ManagementBaseObject errorEx = CurrentJob.InvokeMethod("GetErrorEx", null, null);
                uint returnValue = (uint)errorEx["ReturnValue"];
                if (returnValue != WMI.ReturnCode.Completed) return "";

                string[] errors = (string[])errorEx["Errors"];
                string errorMessage;
                returnValue = Host.ManagementServices.VirtualSystemManagementService.FormatError(errors, out errorMessage);
                return errorMessage;
            }
        }
        private ushort m_errorCode = 0;

        object lockError = new object();
        public ushort ErrorCode
        {
            get
            {
                ushort tmp = 0;
                // The lock guards the field, so reads and writes from different threads go through
                // one monitor.
                lock (lockError){
                    tmp = m_errorCode;
                }
                return tmp;
            }
            set
            {   
                lock (lockError)
                {
                    m_errorCode = value;
                }
            }
        }

        public bool WaitOnJob(ManagementPath job)
        {
            // A null path means there is no job to wait for, and the method reports success.
            if (job != null)
            {
                ManagementObject jobObj = new ManagementObject(Host.VirtualizationScope, job, null);
                jobObj.Get();
                m_currentJob = jobObj;
                while ((ushort)jobObj["JobState"] == Job.Starting || (ushort)jobObj["JobState"] == Job.Running)
                {
                    System.Threading.Thread.Sleep(50);
                    // Get re-reads the object from WMI; without it JobState would keep its first
                    // value and the loop would never end.
                    jobObj.Get();
                }
                bool success = true;
                ushort jobState = (ushort)jobObj["JobState"];
                if (jobState != Job.Completed)
                {
                    ErrorCode = (ushort)jobObj["ErrorCode"];
                    success = false;
                }
                return success;
            }
            else return true;
        }
        public Job(Host host, ManagementPath job)
        {
            Host = host;
            m_currentJob = new ManagementObject(Host.VirtualizationScope, job, null);

        }
        public Job(Host host)
        {
            Host = host;
        }
    }
}
