/*
 * Runs an external diagnostic tool for one host on a background thread and passes each line it
 * prints to message or error events. DiagnosticJobCompleted fires once the run ends, fails, or is
 * cancelled before launch. Cancelling works by request: callers set Cancelled, and the worker
 * notices within about two seconds. It then publishes a stopBenchmark message through the shared
 * InterprocConnection and waits for the tool to exit. IsDone and Cancelled are volatile because
 * the caller's thread and the worker thread both use them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace NimbusCommon
{
    public class ABDDiagnosticManager
    {
        public delegate void NewMessageTextDelegate(String message);
        public delegate void NewCompletedDelegate();
        /// <summary>
        /// Raised from the worker thread, not the thread that called start, so handlers that touch
        /// UI must marshal back themselves.
        /// </summary>
        public event NewCompletedDelegate DiagnosticJobCompleted;
        public event NewMessageTextDelegate NewMessageText;
        /// <summary>
        /// Receives the tool's stderr lines and the message of any exception the worker catches.
        /// </summary>
        public event NewMessageTextDelegate NewErrorMessageText;
        public string HostID { get { return m_hostID; } set { m_hostID = value; } }
        /// <summary>
        /// Set by onCompleted just before DiagnosticJobCompleted fires; start does not reset it.
        /// </summary>
        public volatile bool IsDone = false;
        /// <summary>
        /// Checked once before launch and then every two seconds while the tool runs.
        /// </summary>
        public volatile bool Cancelled;

        private string ExePath { get { return m_exePath; } set { m_exePath = value; } }
        private string m_exePath;

        private Process Process { get { return m_process; } set { m_process = value; } }        
        private Process m_process;

        private string m_hostID;
        private string m_message;
        private InterprocConnection m_ipc;

        public ABDDiagnosticManager(string exePath, string hostID, InterprocConnection IPC)
        {
            ExePath = exePath;
            HostID = hostID;
            m_ipc = IPC;
        }

        /// <summary>
        /// quick selects "-P" instead of "-p" in the tool's arguments; the method returns at once
        /// while the work continues on a new thread.
        /// </summary>
        public void start(bool quick)
        {
            Thread work = new Thread(
                () => 
            {
                try
                {
                    Process p = new Process();
                    p.StartInfo = new ProcessStartInfo();
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.FileName = ExePath;
                    // Async output processing requires events
                    p.OutputDataReceived += process_OutputDataReceived;
                    p.ErrorDataReceived += process_ErrorDataReceived;
                    // Launch DiagnosticTest app
                    if (quick)
                    {
                        p.StartInfo.Arguments = "-P -h " + HostID;
                    }
                    else
                    {
                        p.StartInfo.Arguments = "-p -h " + HostID;
                    }

                    // A cancel made before launch skips the tool but still completes, so anything
                    // waiting on DiagnosticJobCompleted is released.
                    if (Cancelled)
                    {
                        this.onCompleted();
                        return;
                    }

                    if (!p.Start())
                    {
                        throw new Exception("Could not start ABD Diag Test on host " + HostID + ". Path: " + ExePath);
                    }
                    
                    // Start output read loop
                    Process = p;
                    Process.BeginOutputReadLine();
                    Process.BeginErrorReadLine();
                    // WaitForExit(2000) returns true once the tool exits, so the loop ends on exit
                    // or at most about two seconds after Cancelled is set.
                    while (Cancelled == false)
                    {
                        // Exit loop when the process finishes
                        if (Process.WaitForExit(2000))
                            break;
                    }

                    if (!Process.HasExited && (Cancelled == true))
                    {
                        // If the IPC link is down, no stop request goes out, and the wait below
                        // runs its full ten minutes unless the tool ends by itself.
                        sendKillIPC();
                        Process.WaitForExit(10 * 60 * 1000); // 10 minute time out
                        if (!Process.HasExited)
                        {
                            // Lands in the catch below, which kills the tool and still reports
                            // completion.
                            throw new Exception("Could not end diagnostic test.");
                        }
                    }

                    // The process has exited; the wait without a limit returns once its output's
                    // last lines have been relayed, so that none comes after DiagnosticJobCompleted.
                    Process.WaitForExit();
                    this.onCompleted();
                    Process.Close();
                }
                catch (Exception ex)
                {
                    // Failures still end in onCompleted, so listeners see completion after the
                    // error text.
                    onNewError(ex.Message); 
                    if (Process != null && !Process.HasExited)
                    {
                        Process.Kill();
                    }
                    this.onCompleted();
                }
            }
                );

            work.Start();
        }

        private void sendKillIPC()
        {
            if (m_ipc.Connected)
            {
                Dictionary<string, string> outVals = new Dictionary<string, string>();
                outVals["stopBenchmark"] = "";
                // Sent on topic 1 as the single pair "stopBenchmark=", encoded by
                // InterprocConnection.send.
                m_ipc.send(outVals, 1);
            }
            else
            {
                onNewMessage("Cannot cancel job. Not connected to IPC.");
            }

        }

        private void onCompleted()
        {
            IsDone = true;
            if (DiagnosticJobCompleted != null)
            {
                DiagnosticJobCompleted();
            }
        }

        private void onNewError(string message)
        {
            if (NewErrorMessageText != null)
            {
                NewErrorMessageText(message);
            }
        }

        private void onNewMessage(string message)
        {
            if (NewMessageText != null)
            {
                NewMessageText(message);
            }
        }

        private void process_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            onNewError(e.Data);
        }

        private void process_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            onNewMessage(e.Data);
        }
    }
}
