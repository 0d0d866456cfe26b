using System;
using System.IO;
using System.Threading;
using System.Management;
using NimbusCommon;
using NimbusCommon.Physical;


namespace NimbusCommon.Physical
{
    /// <summary>
    /// Implementation of our main replication client.  This calls
    /// the binary file directly on the remote side.
    /// </summary>
    public class RepClient
    {
        private Thread repClientThread = null;
        private ThreadStart repClientTS = null;
        private string m_remoteAdminSharePath = null;
        private int m_jobID = 0;
        private ManualResetEvent m_started = new ManualResetEvent(false);

        public bool isErrored;

        /// <summary>
        /// Issues a task to start repclient in the background; returns once it runs remotely or
        /// failed to start (isErrored).
        /// </summary>
        public void startRemote(Computer computer, mungeOptions opt, int jobID)
        {
            this.m_jobID = jobID;
            repClientTS = delegate() { startRepClientRemote(computer, opt); };
            repClientThread = new Thread(repClientTS);
            repClientThread.Start();
            m_started.WaitOne();
        }

        /// <summary>
        /// Will let repClient exit gracefully, by checking for
        /// a special file.
        /// </summary>
        public void stopRepClientRemote()
        {
            Interop.saveJobEntryBadDebug(m_jobID, "Stopping RepClient now");

            // The breaker file is written before the thread is joined so the remote client can see
            // it and exit. When no admin share path has been set yet, no file is written, but the
            // path is still returned.
            string breakerPath = makeBreakerFile(m_remoteAdminSharePath);

            // in case let's give repclient a chance to
            // shutdown normally.
            if (repClientThread != null && repClientThread.IsAlive)
            {
                // Join blocks for up to 10 seconds, so the client can see the breaker file and
                // return on its own; only a thread still alive after that is aborted.
                repClientThread.Join(10000);	// Intentional 10 seconds of turnaround to let interlocked access see the local abort and deal
                Interop.saveJobEntryBadDebug(m_jobID, "Issued an abort to RepClient!");
                repClientThread.Abort();
            }

            // wait 5 seconds for repclient to quit.
            waitForBreakerFile(5, breakerPath);
        }


        private void checkAndCleanRemoteProcess(string basePath)
        {
            string processBinary = "CALRERIA.exe";
            string fp = basePath + processBinary;
            if (!File.Exists(fp))
            {
                // ok, we're good.  bail out.
                return;
            }

            try
            {
                Interop.saveJobEntryBadDebug(m_jobID, "Remote " + processBinary + " file exists on source system.  Attempting to delete.");
                if (deleteFile(fp, 5))
                {
                    Interop.saveJobEntryBadDebug(m_jobID, "Successfully deleted remote " + processBinary + " file.");
                    return;
                }
            }
            catch (Exception ex) { }

            // The file was probably still in use.  Has repclient been deploy.  Let's attempt
            // to make a breaker file and wait for it to exit.
            string filePath = makeBreakerFile(basePath);
            // This runs only when the delete failed. The remote binary is likely still locked by a
            // running client, so a breaker file is written, and the code waits up to 5 seconds for
            // the client to remove it before it tries the delete once more.
            if (waitForBreakerFile(5, filePath))
            {
                // We need to attempt to remove again, in this case, it should work
                // since the remote process was probably killed.
                deleteFile(fp, 5);
            }
        }


        /// <summary>
        /// This will attempt a delete for as long as the delete actually throws.  
        /// If it's successful, we'll bail out, otherwise we'll wait 1 second and
        /// try the delete again.
        /// </summary>
        private bool deleteFile(string f, int seconds)
        {
            // Each pass waits one second, so the seconds argument is roughly the total wait. A
            // value of zero makes no attempt at all and returns false. A negative value never
            // reaches zero, so the loop runs until the delete succeeds.
            while (seconds != 0)
            {
                if (!File.Exists(f))
                {
                    Interop.saveJobEntryBadDebug(m_jobID, "File already removed: " + f);
                    return true;
                }
                try
                {
                    File.Delete(f);
                    Interop.saveJobEntryBadDebug(m_jobID, "File removed: " + f);
                    return true;
                }
                catch (Exception e) { }

                Interop.saveJobEntryBadDebug(m_jobID, "Waiting for " + f + " to exit so we can delete it.");
                Thread.Sleep(1000);
                seconds -= 1;
            }
            Interop.saveJobEntryBadDebug(m_jobID, "Failed to delete file: " + f + ".");
            return false;
        }

        /// <summary>
        /// Wait for a file to be removed.  This is a simple process
        /// where we call File.Exists and wait for it to go false.
        /// </summary>
        private bool waitForBreakerFile(int seconds, string breaker)
        {
            string sourceProcess = "CALRERIA";
            // Success means the breaker file is gone, which is taken as the remote client having
            // exited. Zero seconds returns false at once.
            while (seconds != 0)
            {
                if (!File.Exists(breaker))
                {
                    Interop.saveJobEntryBadDebug(m_jobID, "Waited for " + sourceProcess + " to exit, and it did!");
                    return true;
                }
                Interop.saveJobEntryBadDebug(m_jobID, "Waiting for " + sourceProcess + " to exit...");
                Thread.Sleep(1000);
                seconds -= 1;
            }
            return false;
        }

        private string makeBreakerFile(string basePath)
        {
            // The path is built even when basePath is null or empty. In that case the result is a
            // bare "\repbreaker" path that nothing writes to.
            string breaker = basePath + @"\repbreaker";

            if (!String.IsNullOrEmpty(basePath))
            {
                StreamWriter sw = new StreamWriter(breaker);
                sw.WriteLine("Wakey wakey, eggs and bacey");
                sw.Close();
            }
            return breaker;
        }


        private void startRepClientRemote(Computer computer, mungeOptions opt)
        {
            m_remoteAdminSharePath = computer.BrinodorSoftwareRemoteAdminShare;

            isErrored = true;
            try
            {
                // A leftover remote binary from an earlier run is removed first, because copying a
                // fresh one over a locked file would fail.
                checkAndCleanRemoteProcess(m_remoteAdminSharePath);

                // Figure out where the data thread binary is...
                string binDir = InternalsManager.getBasePath() + @"\bin\";
                string fullPath = binDir + "Replication-client.exe";
                // make some args
                string args = " -d QSRepPipe" + opt.jobID + opt.vmID + " -s " + opt.targetAddress + " -p " + opt.tcpPort;

                if (opt.useComp)
                {
                    args += " -c";
                }

                if (opt.paranoid)
                {
                    args += " -P";
                }

                Interop.saveJobEntryBad(m_jobID, Interop.LOG_INFO, "Establishing data connection to remote device on " + opt.targetAddress + ":" + opt.tcpPort);
                Interop.saveJobEntryBadDebug(m_jobID, "Starting repClient: " + args);


                // The timeout is 90 hours and 10 minutes.
                CopyAndExecuteRemoteProcess cep = new CopyAndExecuteRemoteProcess(computer, args, new TimeSpan(90, 10, 0), fullPath, "CALRERIA.exe");
                cep.execute(false);
                isErrored = false;
                m_started.Set();
                while (cep.isProcessRunning())
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Interop.saveJobEntryBad(m_jobID, Interop.LOG_ERROR, "Failure running replication client on target system (CALRERIA.exe). Error: " + ex.Message);
                isErrored = true;
            }
            finally
            {
                m_started.Set();
                Interop.saveJobEntryBadDebug(m_jobID, "CALRERIA.exe has exited");
            }
        }
    }
}
