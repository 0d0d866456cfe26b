/*
 * Defines shared job-side types: an exception carrying a numeric error class, a handler for
 * inter-process messages that cancels or stops the running job, an options bundle handed to the
 * visor layer, and plain records for replication networks and images. The XTException codes are
 * negative, and IPCHelper also uses them as process exit statuses. IPCHelper's handler matches an
 * event-handler signature. It affects the job either by clearing keepRunning or by ending the
 * process.
 */
using System;
using System.Collections.Generic;


namespace NimbusCommon
{
    /// <summary>
    /// Exception whose error_class holds one of the negative codes below, so callers can branch on
    /// the kind of failure rather than parse text.
    /// </summary>
    public class XTException : Exception
    {
        public const int BAD_ARGS = -1;
        public const int ENV_FAIL = -2;
        public const int SNAP_FAIL = -3;
        public const int CONNECT_FAIL = -4;
        public const int CLEANUP_FAIL = -5;
        public const int DOWNLOAD_FAIL = -6;
        public const int LICENSE_FAIL = -7;
        public const int DUPLICATE_IMAGE = -8;
        public const int IMPORT_FAILURE = -9;
        public const int MEM_FAIL = -10;
        public const int TMP_DIR_FAIL = -11;
        public const int AUTH_FAIL = -12;
        public const int ABORTED = -13;
        public const int HVL_ERROR = -14;
        public const int REP_FAIL = -15;

        private string ghetto_error;
        public string Ghetto_error
        {
            get { return ghetto_error; }
            set { ghetto_error = value; }
        }

        public int error_class = ENV_FAIL;

        /// <summary>
        /// Copy constructor: carries over the class and the text only, because the base Exception
        /// is built with its default constructor and gets no message of its own.
        /// </summary>
        public XTException(XTException cloneme)
        {
            error_class = cloneme.error_class;
            ghetto_error = cloneme.ghetto_error;
        }
 
        public XTException(string err, int err_class)
        {
            error_class = err_class;
            ghetto_error = err;
        }
    }
    public class IPCHelper
    {        
        public VisorInterface visor;
        public InterprocConnection conn;
        
        /// <summary>
        /// Volatile because the message handler clears it while other threads may poll it; false
        /// means stop work.
        /// </summary>
        public volatile bool keepRunning = true;
        public long jobID = 0;
        public bool isBenchmark = false;

        /// <summary>
        /// Acts on the first recognised key, checked in this order: cancelJob, cancelFJob,
        /// serviceShutdown, stopBenchmark.
        /// </summary>
        public void IPC_MessageReceived(object sender, InterprocEventArgs e)
        {
            
            // A cancel matches when any value in the message equals jobID as text, e.g. jobID 42
            // matches a value "42"; with no visor attached a match does nothing and the process
            // keeps running.
            if(e.msg.ContainsKey("cancelJob")){
                foreach(KeyValuePair<string,string> pair in e.msg){
                    if(pair.Value == jobID.ToString()){
                        if(visor != null){
                            visor.abortOperations();
                            keepRunning = false;
                            System.Environment.Exit(XTException.ABORTED);
                        }
                    }
                }
            }
            else if(e.msg.ContainsKey("cancelFJob")){
                // Same matching as cancelJob, but the process exits with status 0 instead of
                // ABORTED.
                foreach(KeyValuePair<string,string> pair in e.msg){
                    if(pair.Value == jobID.ToString()){
                        if(visor != null){
                            visor.abortOperations();
                            keepRunning = false;
                            System.Environment.Exit(0);
                        }
                    }
                }
            }
            else if (e.msg.ContainsKey("serviceShutdown"))
            {
                // Shutdown ignores jobID and always exits, aborting visor work first only when a
                // visor is attached.
                if(visor != null){
                    visor.abortOperations();
                }
                System.Environment.Exit(XTException.ABORTED);
            }
            else if(e.msg.ContainsKey("stopBenchmark")){
                // Only a benchmark reacts, and only by clearing keepRunning; the process is not
                // exited here.
                if(isBenchmark){
                    keepRunning = false;
                }
            }
        }
    }
    public struct VisorOptions
    {
        public Dictionary<string, string> settings;
        public Job job;
        public NativeImpl native;
        public FeatureManager fMan;
        public JobVmDetail jvd;
        public HostServer h;
        public HostServer repSourceHost;
        public RestoreOptions ro;
        public bool forceCreateHCL;
        public bool isBenchmark;
        public IPCHelper m_ipc;
        public BackupOptions m_bo;

        /// <summary>
        /// A struct constructor must assign every field, so fields without a parameter get fixed
        /// values: no forced HCL creation, not a benchmark, no replication source host.
        /// </summary>
        public VisorOptions(
            Dictionary<string, string> s,
            Job inJob,
            NativeImpl inNative,
            FeatureManager featureMan,
            JobVmDetail inJVD,
            HostServer inHost,
            RestoreOptions inRO,
            IPCHelper ipc,
            BackupOptions bo)
        {
            settings = s;
            job = inJob;
            native = inNative;
            fMan = featureMan;
            jvd = inJVD;
            h = inHost;
            ro = inRO;
            forceCreateHCL = false;
            isBenchmark = false;
            m_ipc = ipc;
            m_bo = bo;
            repSourceHost = null;
        }
    }

    #region replication
    public class ABDNet
    {
        public int id;
        public string poolID;
        public string netID;
        public string IP;
        public string netmask;
        public string gateway;
        public string dns;
        public string publicIP;
        public bool checkedOut;

        public String MAC = String.Empty;
    }
    public class ABDImage
    {
        public int id;
        public string UUID;
        public string poolID;
        public string SRID; public string version;
        /// <summary>
        /// Defaults keep every string non-null: id -1, empty identifiers and version "0".
        /// </summary>
        public ABDImage()
        {
            id = -1;
            UUID = "";
            poolID = "";
            SRID = "";
            version = "0";
        }
    }
    public class ABDConfigOptions
    {
        public int defaultMTU;
        public bool disableOffloading;
        /// <summary>
        /// Defaults: offloading is not disabled and the MTU is 1500.
        /// </summary>
        public ABDConfigOptions()
        {
            disableOffloading = false;
            defaultMTU = 1500;
        }
    }
    #endregion
}
