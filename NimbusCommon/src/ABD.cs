/*
 * Drives one remote machine over SSH through SharpSsh: it runs shell commands there, mounts a CIFS
 * data store, and runs munger, nbd-server and nbd-client to back up, restore, replicate and expose
 * disks, reporting into the job log. A shared connection in exec carries short commands through
 * execute(cmd) under lockMe, so connect must have succeeded before that path is used. Each long
 * job builds its own SshExec under tamirLock instead; the first execute on it connects it, and the
 * job closes it when done. mountDataStore mounts the share once per instance, guarded by dslock
 * and isSRmounted, until putAwayWet unmounts it. While munger runs through executeMunger, a
 * mungeProgress thread polls a progress file in /tmp and logs percentages until the job's
 * inProgress flag turns false, and each job's finally block joins that thread before closing its
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Management;
using System.Security;
using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;
using System.Globalization;

namespace NimbusCommon
{
    /// <summary>
    /// Besides connection state, an instance mirrors one database row through plain properties;
    /// Dispose closes only the shared exec connection, since each job method closes the SshExec it
    /// created itself.
    /// </summary>
    public class ABD : IDisposable
    {
        //connection info
        string mac, publicIP, name, parentUUID;
        int vmowner;
        /// <summary>
        /// Guards mountDataStore so that concurrent jobs on this instance run the mount sequence at
        /// most once; reset replaces it with a fresh object.
        /// </summary>
        object dslock;
        /// <summary>
        /// Set only after a mount command returned no error text; while true, mountDataStore
        /// returns mountedPath without touching the remote side, and putAwayWet clears it.
        /// </summary>
        bool isSRmounted;
        string mountedPath;
        /// <summary>
        /// Serializes the shared exec connection: execute(cmd) and connect() both take it, so only
        /// one short command at a time travels over that channel and none runs while it is being
        /// replaced.
        /// </summary>
        private object lockMe = new object();
        /// <summary>
        /// Held while any SshExec is created or reconnected; connect(ref) keeps it for its whole
        /// retry loop, so when every attempt fails it is held through five ten-second sleeps and
        /// other jobs wait to open their connections. Monitor locks are re-entrant, so the nested
        /// takes by the same thread in connect and execute do not block.
        /// </summary>
        private object tamirLock = new object();
        /// <summary>
        /// Read only by setDefaultConfigs, right after each successful connection.
        /// </summary>
        ABDConfigOptions m_conf;

        //BVM specific
        bool motion;
        string srUUID;

        //mirror of the database
        int id;
        string uuid, poolID, netID, version, ip, netmask, gateway, dns;

        /// <summary>
        /// Shared connection used by execute(cmd) and by every call that goes through it; it stays
        /// null until connect() or connect(user, pass) has run, and execute(cmd) dereferences it,
        /// so one of those must come first.
        /// </summary>
        SshExec exec = null;
        /// <summary>
        /// Credentials for every SshExec this class opens, shared and per-job alike; reset sets the
        /// defaults and connect(user, pass) replaces them.
        /// </summary>
        string m_user = null;
        string m_pass = null;

        public ABD() { reset(); }
        
        public ABD(ABDConfigOptions c) 
        {
            reset();
            setABDConf(c);
        }
        
        /// <summary>
        /// Restores every field to its default; both constructors call it first, so the
        /// parameterless constructor still leaves default options in m_conf and a lock object in
        /// dslock before the first mount.
        /// </summary>
        void reset() 
        {
            id = 0;
            name = "";
            uuid = "";
            poolID = "";
            netID = "";
            version = "1";
            ip = "";
            netmask = "";
            gateway = "";
            dns = "";
            parentUUID = "";
            srUUID = "";
            motion = false;
            publicIP = "";
            MAC = "";
            m_conf = new ABDConfigOptions();
            isSRmounted = false;
            dslock = new object();
            m_user = "root";
            m_pass = "<ssh-password>";
        }
        
        /// <summary>
        /// Takes effect on the next connection, since the options are read only in
        /// setDefaultConfigs.
        /// </summary>
        public void setABDConf(ABDConfigOptions c) { m_conf = c; }

        /// <summary>
        /// Address used for outbound connections: the public address when one is set, otherwise the
        /// private one, so an empty PublicIP falls back to PrivateIP.
        /// </summary>
        public string IP 
        { 
            get 
            {
                if (!String.IsNullOrEmpty(publicIP)) { return publicIP; }
                else { return ip; }     
            }
        }
        public string MAC { get { return mac; } set { mac = value; } }
        public string PublicIP { get { return publicIP; } set { publicIP = value; } }
        public string ParentUUID { get { return parentUUID; } set { parentUUID = value; } }
        public bool Motion { get { return motion; } set { motion = value; } }
        


        //db mirror properties
        public string SRuuid { get { return srUUID; } set { srUUID = value; } }
        public int vmOwner { get { return vmowner; } set { vmowner = value;} }
        public string Name { get { return name; } set { name = value;} }
        public int Id { get { return id; } set { id = value; } }
        public string Uuid { get { return uuid; } set { uuid = value; } }
        public string PoolID { get { return poolID; } set { poolID = value; } }
        public string NetID { get { return netID; } set { netID = value; } }
        public string Version { get { return version; } set { version = value; } }
        public string PrivateIP { get { return ip; } set { ip = value; } }
        public string Netmask { get { return netmask; } set { netmask = value; } }
        public string Gateway { get { return gateway; } set { gateway = value; } }
        public string Dns { get { return dns; } set { dns = value; } }

        /// <summary>
        /// Closes only the shared exec; per-job connections are closed by the methods that opened
        /// them.
        /// </summary>
        public void Dispose()
        {
            if (exec != null && exec.Connected) { exec.Close(); }
        }

        /// <summary>
        /// Stores the credentials before connecting, so every later connection, including the
        /// per-job ones, uses them too; unlike connect() it does not take lockMe.
        /// </summary>
        public void connect(String user, String pass) 
        {
            m_pass = pass;
            m_user = user;
            connect(ref exec);
        }
        
        public void connect() { lock (lockMe) { connect(ref exec); } }
        
        /// <summary>
        /// Opens a new connection into inExec, checks that it reached the machine whose Uuid this
        /// instance holds and applies the default NIC settings; the caller receives the connection
        /// through the ref parameter, which is the exec field when called from connect().
        /// </summary>
        public void connect(ref SshExec inExec) 
        { 
            lock (tamirLock) { 
                //always make sure the connection is closed before we start
                if (inExec != null) { inExec.Close(); }

                bool commSuccess, connected;
                commSuccess = false;
                connected = false;
                // Odd counts use IP and even counts PrivateIP, so five attempts go IP, PrivateIP,
                // IP, PrivateIP, IP; with no public address set, IP equals PrivateIP and all five
                // reach the same host.
                int retries = 5;
                while (retries != 0) 
                {
                    try
                    {
                        commSuccess = false;
                        connected = false;
                        //connection bounces between private and public network depending on retry count
                        if (retries % 2 == 0)
                        {
                            inExec = new SshExec(PrivateIP, m_user);
                            inExec.Password = m_pass;
                        }
                        else 
                        {
                            inExec = new SshExec(IP, m_user);
                            inExec.Password = m_pass;
                        }
                        try
                        {
                            inExec.Connect();
                            connected = true;
                        }
                        catch (Exception e) 
                        {
                            connected = false;
                            // Rethrown to the outer catch, which sleeps ten seconds and spends one
                            // retry.
                            throw e;
                        }

                        try
                        {
                            // A failed validation breaks out at once with connected true and
                            // commSuccess false, so the method throws the wrong-ABD message below
                            // instead of retrying.
                            validateABD(Uuid, inExec);
                            commSuccess = true;
                        }
                        catch (Exception) 
                        {
                            //this was wrong abd, we know that that means an indeterministic number of retries are needed (will pick another ABD)
                            commSuccess = false;
                            break;
                        }

                        // These settings go through execute(cmd), which uses the shared exec
                        // connection rather than inExec; any exception raised here lands in the
                        // outer catch and costs a retry like a failed connect.
                        setDefaultConfigs();
                        break;
                    }
                    catch {
                        Thread.Sleep(10000); 
                        retries--;
                    }
                }
                // connected is reset at the start of every attempt, so this fires only when the
                // last attempt also failed before or during Connect.
                if (!connected) { throw new Exception("Failed to connect to ABD (" + IP + ") after " + 8 + " retries."); }
                if (!commSuccess) { throw new Exception("Connected to the wrong ABD on " + IP + "!"); }
            }
        }

        /// <summary>
        /// Runs xenstore-read vm on the far side and requires the expected uuid to appear somewhere
        /// in its output; it is a plain substring test on the returned text.
        /// </summary>
        private void validateABD(string uuid, SshExec inExec)
        {
            string command = "/usr/bin/xenstore-read vm";
            string res = inExec.RunCommand(command);
            
            if (!res.Contains(uuid)) { throw new Exception("Attempted to connect to the wrong ABD (wanted: " + uuid + ", got: " + res); }
        }

        /// <summary>
        /// Turns off each listed offload feature of eth0 on the connected machine, and does nothing
        /// unless the options ask for it.
        /// </summary>
        private void setDefaultConfigs()
        {
            if (m_conf.disableOffloading)
            {
                this.execute(@"/sbin/ethtool -K eth0 rx off");
                this.execute(@"/sbin/ethtool -K eth0 tx off");
                this.execute(@"/sbin/ethtool -K eth0 sg off");
                this.execute(@"/sbin/ethtool -K eth0 tso off");
                this.execute(@"/sbin/ethtool -K eth0 ufo off");
                this.execute(@"/sbin/ethtool -K eth0 gso off");
                this.execute(@"/sbin/ethtool -K eth0 gro off");
                this.execute(@"/sbin/ethtool -K eth0 lro off");
            }
        }

        public bool isConnected(SshExec inExec) { return inExec.Connected; }
        
        /// <summary>
        /// The new connection replaces only this method's copy of the parameter, not the caller's
        /// variable, so the caller learns just whether connecting threw.
        /// </summary>
        public void testConnection(SshExec inExec) { connect(ref inExec); }
        
        /// <summary>
        /// Short commands over the shared connection; lockMe keeps concurrent callers from
        /// interleaving on it.
        /// </summary>
        public string execute(string cmd) { lock (lockMe) { return execute(cmd, ref exec); } }
        
        /// <summary>
        /// Runs one munger command through mungerWrapper.sh, retrying once after an exception, and
        /// returns its exit code with stdout and stderr through the ref parameters; Int32.MinValue
        /// comes back when no attempt completed. A keep-alive thread stops the SSH session from
        /// idling out during long runs.
        /// </summary>
        public int executeMunger(string cmd, ref SshExec inExec, ref string stdOut, ref string stdError) 
        {
            // A dropped connection is closed and rebuilt under tamirLock before use; connect(ref)
            // writes the new SshExec back to the caller through inExec, so a never-connected
            // SshExec from a job method is replaced here.
            if (!inExec.Connected) { lock (tamirLock) { inExec.Close(); connect(ref inExec); } }
            // The keep-alive thread keeps this reference; if a retry replaces inExec, its next
            // keepalive on the old session throws and the thread returns.
            SshExec ourExec = inExec;
            string workingDir = string.Empty;
            Thread thgKeepAlive = new Thread(delegate(object b) 
            { 
                while (true) 
                { 
                    try 
                    { 
                        Thread.Sleep(30000);
                        ourExec.ChannelExec.getSession().sendKeepAliveMsg();
                    }
                    catch (Exception) { return; }
                } 
            });
            // Marked background so it can never keep the process alive if it outlives the command.
            thgKeepAlive.IsBackground = true;
            thgKeepAlive.Start();

            int retries = 2;
            // Exception messages from failed attempts are appended to this text, so callers that
            // require empty output treat a run that never completed as a failure.
            string output = "Failed to execute command. ";
            int exit = Int32.MinValue;
            
            while (retries != 0) 
            {
                try 
                { 
                    // cmd is wrapped in double quotes, so the wrapper script receives it as a
                    // single argument.
                    exit = inExec.RunCommand("/usr/sbin/mungerWrapper.sh \"" + cmd + "\"", ref output, ref stdError);
                    // A lone newline counts as no output, since every caller treats any remaining
                    // text as a failure.
                    if (output == "\n") { output = ""; }
                } 
                catch (Exception e) 
                { 
                    output += e.Message;
                    // Reconnects only when the link itself dropped; with the link still up the
                    // command is simply tried again.
                    if (!inExec.Connected) { connect(ref inExec); }
                    retries--; 
                    continue; 
                } 
                break; 
            }
            // the command has ended: wake the keep-alive thread from its sleep so that it ends
            thgKeepAlive.Interrupt();
            stdOut = output;
            return exit;
        }

        /// <summary>
        /// Runs cmd over inExec and returns its output, retrying once after an exception; if both
        /// attempts throw, the result is the failure prefix followed by the exception messages, so
        /// callers that expect empty output see it as an error.
        /// </summary>
        public string execute(string cmd, ref SshExec inExec) 
        {
            // Same lazy connect as executeMunger: a fresh SshExec from a job method is swapped
            // here for a validated connection, which flows back to the job through the ref.
            if (!inExec.Connected) { lock (tamirLock) { inExec.Close(); connect(ref inExec); } }
            int retries = 2;
            string res = "Failed to execute command. ";
            string output = "";
            
            while (retries != 0) 
            {
                try { res = inExec.RunCommand(cmd); } 
                catch (Exception e) 
                { 
                    res += e.Message;
                    if (!inExec.Connected) { connect(ref inExec); }
                    retries--; 
                    continue; 
                } 
                break; 
            }

            return res;
        }

        /// <summary>
        /// Lists device nodes whose names start with /dev/ plus nbd: the ls output is split on
        /// newlines and on '-', and empty pieces are dropped. For nbd "nbd0p" and output
        /// "/dev/nbd0p1\n/dev/nbd0p2\n" the result is "/dev/nbd0p1" and "/dev/nbd0p2".
        /// </summary>
        public List<string> listNbdPartitions(string nbd) 
        {
            string cmd = "/bin/ls /dev/" + nbd + "*";
            string res = execute(cmd);

            res = Regex.Replace(res, "\n", "-");
            string[] parts = Regex.Split(res, "-");
            List<string> outs = new List<string>();
            foreach (string p in parts) { if (!string.IsNullOrEmpty(p)) { outs.Add(p); } }
            return outs;
        }

        /// <summary>
        /// Same splitting as listNbdPartitions, applied to the names in /share/devices, so entries
        /// come back as bare names without a path.
        /// </summary>
        public List<string> listAttachedDevices() 
        {
            string cmd = "/bin/ls /share/devices";
            string res = execute(cmd);
            res = Regex.Replace(res, "\n", "-");
            string[] parts = Regex.Split(res, "-");
            List<string> outs = new List<string>();
            foreach (string p in parts) { if (!string.IsNullOrEmpty(p)) { outs.Add(p); } }
            return outs;
        }
        
        /// <summary>
        /// mkdir -p prints nothing on success, so any returned text, including execute's failure
        /// text, is raised as an error.
        /// </summary>
        public void makeShareFolder(string localPath)
        {
            // Makedir On ABD
            string command = "/bin/mkdir -p " + localPath;
            string res = execute(command);
            //check result
            if (res != "") { throw new Exception("Unexpected results from ABD: " + res); }
        }

        /// <summary>
        /// Creates targetName as a symbolic link to /share/devices/sourceVol; ln is silent on
        /// success, so any output throws.
        /// </summary>
        public void linkVolume(string targetName, string sourceVol) 
        {
            string command = "/bin/ln -s /share/devices/" + sourceVol + " " + targetName;
            string res = execute(command);
            if (res != "") { throw new Exception("Unexpected results from ABD: " + res); }
        }

        /// <summary>
        /// Takes the fifth field of ls -l, the size in bytes, after tr squeezes repeated spaces
        /// into one; a 1048576-byte file returns 1048576, and text that does not parse as a number
        /// returns 0.
        /// </summary>
        public long getDeviceSize(string dev) 
        {
            long outSize = 0;
            string command = "/bin/ls -l /share/devices/" + dev + " |/usr/bin/tr -s ' '| /usr/bin/cut -d ' ' -f 5";
            string res = execute(command);
            res = res.TrimEnd('\n');
            Int64.TryParse(res, out outSize);
            return outSize;
        }

        /// <summary>
        /// The command is sent only for paths longer than 16 characters, so short paths such as "/"
        /// or "/mnt/datastore/x", exactly 16, are skipped without notice; the command's output is
        /// ignored.
        /// </summary>
        public void cleanOldFiles(string path) 
        {
            string command = "rm -fr " + path;
            if (path.Length > 16) 
            {
                string res = execute(command); 
            }
        }

        /// <summary>
        /// Returns munger's version output with surrounding whitespace removed, over the shared
        /// connection.
        /// </summary>
        public string getABDVersion()
        {
            string version = execute("/usr/sbin/munger -V");
            version = version.Trim();
            return version;
        }

        /// <summary>
        /// Runs alike_bench against targetDevice and prints its output; keepRunning is checked
        /// between the setup steps and every two seconds while the benchmark runs, so a caller can
        /// cancel. A quick test uses fixed flags and leaves out the size and the data store path.
        /// </summary>
        public void performBenchmark(mungeOptions opt, int size, string targetDevice, bool doQuickTest, ref bool keepRunning)
        {
            if(!keepRunning) return;
            SshExec mungeExec = null;
            string dsPath = "";
            lock (tamirLock)
            {
                // Created without a password and not connected here; the first execute on it
                // replaces it with a connected one through the ref parameter.
                mungeExec = new SshExec(this.IP, m_user);
                dsPath = mountDataStore(opt, ref mungeExec);
            }

            if(!keepRunning) return;
            string go = "/usr/sbin/alike_bench -d " + targetDevice + " -b " + opt.blockSize.ToString();
            //keep it snappy for presets
            if (doQuickTest) { go += " -n -l 2 -s 10 "; }
            else { go += " -s " + size.ToString() + " -p \"" + dsPath + "\""; }

            if(!keepRunning) return;
            // getABDVersion uses the shared exec, so this instance must already have been
            // connected through connect().
            string abdVersion = getABDVersion();
            Console.WriteLine("ABD connection tested OK.  Deployed image version: " + abdVersion);
            Console.WriteLine("Executing diagnostic tests, please wait...");
            string output = string.Empty;
            // Execute Bench Copy Command
            Thread thgBench = new Thread(delegate(object b) { output = execute(go, ref mungeExec); mungeExec.Close(); });
            if(!keepRunning) return;
            thgBench.Start();

            while (true)
            {
                try 
                { 
                    // Join(2000) returns true once the thread has ended; otherwise the loop
                    // rechecks keepRunning every two seconds.
                    if (thgBench.Join(2000)) { break; }
                    if (!keepRunning) { output += "Diagnostic job cancelled"; break; }
                }
                catch { output += "Could not join on diagnostic thread."; break; }   
            }
            Console.Write(output);
        }

        /// <summary>
        /// Backs up one disk: mounts the data store, runs munger in its -m mode with the
        /// compression, encryption and block options from opt, and reports progress on a side
        /// thread. Errors caught in the body are logged to the job and reported through hasFail
        /// rather than rethrown.
        /// </summary>
        public void mungeDisk(mungeOptions opt, ref bool hasFail)
        {
            bool inProgress = true;
            ThreadStart mi = null;
            Thread thgMungeProgress = null;
            SshExec mungeExec = null;

            try
            {
                // Heartbeat is 5 below five threads and 12 otherwise, and threads are capped at 6:
                // numThreads 3 gives -w 3 -H 5, numThreads 8 gives -w 6 -H 12.
                int heartbeatMs = 12;
                if (opt.numThreads < 5) { heartbeatMs = 5; }
                if (opt.numThreads > 6) { opt.numThreads = 6; }//cut down on disk IO contention

                // Var to init the DataStore
                string dsPath = "";
                lock (tamirLock)
                {
                    mungeExec = new SshExec(this.IP, m_user);
                    dsPath = mountDataStore(opt, ref mungeExec);
                    // Path to data store isn't terminated with slash
                    if (!dsPath.EndsWith("/")) { dsPath += "/"; }
                }
                // Build Command
                string go = "/usr/sbin/munger -m -w " + opt.numThreads + " -H " + heartbeatMs + " -j " + opt.jobID + " -v " + opt.vmID + " -d " + opt.fileName;
                // Specify Protocol
                if (opt.useComp) { go += " -c"; }
                // The encryption flag is added only with a non-empty password, so useEnc without
                // one runs without -e.
                if (opt.useEnc && !String.IsNullOrEmpty(opt.encPass)) { go += " -e " + opt.encPass; }
                if (opt.paranoid) { go += " -P "; }
                go += " -k " + opt.blockSize;
                go += " -D " + opt.diskPosition;
                go += " -q -p \"" + dsPath + "\"";

                // Thread
                mi = delegate() { mungeProgress(opt.jobID, opt.diskPosition.ToString(), ref inProgress, opt.baseMsg, false); };
                thgMungeProgress = new Thread(mi);
                thgMungeProgress.Start();

                string output = "";
                string stdErr = "";
                // Success is judged by output alone: any text left on stdout or stderr after
                // trimming counts as a failure.
                int exitCode = executeMunger(go, ref mungeExec, ref output, ref stdErr);
                output = output.Trim();
                stdErr = stdErr.Trim();
                if (!string.IsNullOrEmpty(output) || !string.IsNullOrEmpty(stdErr))
                {
                    //also notify the Size progress updator to stop reporting
                    output = Regex.Replace(output, "\n", ", ");
                    // Newlines become ", " and carriage returns are dropped so the whole munger
                    // output fits in one job-log entry and one exception message.
                    output = Regex.Replace(output, "\r", "");
                    Interop.saveJobEntryBad(opt.jobID, Interop.LOG_ERROR, "Munge Failure for disk: " + opt.diskPosition + ". Output:" + output + ". StdErr: " + stdErr);
                    hasFail = true;
                    inProgress = false;
                    throw new Exception("Munge Failure for disk: " + opt.diskPosition + ". Output:" + output + (!string.IsNullOrEmpty(stdErr) ? ". StdErr: " + stdErr : ""));
                }

                //always do this.
                this.execute("/usr/bin/sync",ref mungeExec);
            }
            catch(Exception e)
            {
                
                // Caught exceptions are sorted by text: mount errors containing "bad superblock"
                // or "write-protected, mounting read-only" get their own fixed job entries, and
                // everything else is logged with its message.
                hasFail = true;
                if (e.Message.Contains("bad superblock"))
                {
                    //copy init failure: invalid filesystem format
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500000);
                }
                else if (e.Message.Contains("write-protected, mounting read-only"))
                {
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500002);
                }
                else
                {
                    try 
                    {
                        //copy but not ready failure, with the error message as argument
                        string msg = e.Message;
                        // A message containing "code : 28" is replaced by the out-of-space text
                        // before it is formatted into the entry.
                        if (msg.Contains("code : 28")) { msg = "Out of space on ADS!"; }
                        JLEntry msg2 = MJL.format(opt.jobID, Interop.LOG_ERROR, 190500001) % msg;
                        MJL.entry(msg2);
                    }
                    catch { }
                }
            }
            finally
            {
                // Clearing inProgress ends the progress loop within one poll, and Join waits for
                // its closing 100% entry before the connection is closed; this runs on success and
                // failure alike.
                inProgress = false;
                if (thgMungeProgress != null) thgMungeProgress.Join();
                if (mungeExec != null) { mungeExec.Close(); }
            }
        }
        private bool checkMungerExitCode(int exitCode)
        {
            if (exitCode != 0) { return false; }
            return true;
        }
        /// <summary>
        /// Writes munger's -o scan of targetDevice into the job folder on the data store after
        /// creating the VM's repCache folder; jobID 42, vmID 7, disk 0 goes to
        /// /mnt/ADS/jobs/42/7/0.HCA, since mountDataStore's path already ends with a slash. Any
        /// output other than "0" is raised as an exception.
        /// </summary>
        public void scanForMerge(string targetDevice, mungeOptions opt)
        {
            string dsPath = "";
            SshExec mungeExec = null;
            lock (tamirLock)
            {
                mungeExec = new SshExec(this.IP, m_user);
                dsPath = mountDataStore(opt, ref mungeExec);
            }

            string mkRepCacheDir = "/bin/mkdir -p \"" + dsPath + "repCache/" + opt.vmID + "\"";
            this.execute(mkRepCacheDir, ref mungeExec);

            string hclToSave = dsPath + "jobs/" + opt.jobID + "/" + opt.vmID + "/" + opt.diskPosition + ".HCA";
            // stdout goes into the .HCA file, so only text the redirection does not capture can
            // come back from execute.
            string cmd = "/usr/sbin/munger -o -d " + targetDevice + " -D " + opt.diskPosition + " -k " + opt.blockSize + " > \"" + hclToSave + "\"";
            string output = "";
            string stdError = "";
            output = this.execute(cmd, ref mungeExec);
            if (output != "0" && !string.IsNullOrEmpty(output) || !string.IsNullOrEmpty(stdError))
            {
                output = Regex.Replace(output, "\n", ", ");
                output = Regex.Replace(output, "\r", "");
                throw new Exception("Scan failure for disk number: " + opt.diskPosition + ". " + output + " " + stdError);
            }
            int exitCode = getLastCommandStatus(ref mungeExec);
            if (exitCode != 0)
            {
                throw new Exception("Failed to scan target for existing state. Error code: " + exitCode);
            }
            mungeExec.Close();

        }
        /// <summary>
        /// Restores one disk from the data store onto deviceName with munger -r; an encPass of
        /// "NULL" counts as no password. Errors are logged to the job and reported through hasFail
        /// rather than rethrown.
        /// </summary>
        public void mergeDisk(string deviceName, mungeOptions opt, string baseMsg, ref bool hasFail)
        {
            // Starts false and becomes true only right before the progress thread starts, so a
            // failure while mounting leaves no thread for finally to join.
            bool inProgress = false;
            Thread thgMungeProgress = null;
            SshExec mungeExec = null;
            try
            {
                string dsPath = "";
                lock (tamirLock)
                {
                    mungeExec = new SshExec(this.IP, m_user);
                    dsPath = mountDataStore(opt, ref mungeExec);
                }
                string encString = "";
                if (!String.IsNullOrEmpty(opt.encPass) && opt.encPass != "NULL") { encString = " -e " + opt.encPass + " "; }
                string go = "/usr/sbin/munger -j " + opt.jobID + " -v " + opt.vmID + " -r " + opt.diskPosition + " -d " + deviceName + encString;
                // Specify Protocol and make it quiet
                go += " -q -p \"" + dsPath + "\"";
                go += " -k " + opt.blockSize;
                go += " -D " + opt.diskPosition;
                go += " -H 24";//less IO, more compute

                // Thread
                inProgress = true;
                ThreadStart mi = delegate() { mungeProgress(opt.jobID, opt.diskPosition.ToString(), ref inProgress, baseMsg, true); };
                thgMungeProgress = new Thread(mi);
                thgMungeProgress.Start();

                string output = "";
                string stdErr = "";
                int exitCode = executeMunger(go, ref mungeExec, ref output, ref stdErr);

                // Execute Replicate Command
                stdErr = stdErr.Trim();
                output = output.Trim();

                // Thread Termination (For Progress Changing)
                inProgress = false;

                // The progress loop has already been told to stop; any trimmed text on stdout or
                // stderr is treated as a failed restore.
                if (!string.IsNullOrEmpty(output) || !string.IsNullOrEmpty(stdErr))
                {
                    output = Regex.Replace(output, "\n", ", ");
                    output = Regex.Replace(output, "\r", "");
                    hasFail = true;
                    throw new Exception("Restore failure for device: " + deviceName + ". Output: " + output + (!string.IsNullOrEmpty(stdErr) ? ". StdErr: " + stdErr : ""));
                }

                this.execute("/usr/bin/sync", ref mungeExec);
            }
            catch (Exception e)
            {
                //Save Job Entry
                hasFail = true;
                // Matches a longer mount error text than mungeDisk does; anything not matched is
                // logged with the raw exception message.
                if (e.Message.Contains("wrong fs type, bad option, bad superblock on"))
                {
                    //restore init failure: invalid filesystem format
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500000);
                }
                else if (e.Message.Contains("write-protected, mounting read-only"))
                {
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500002);
                }
                else
                {
                    Interop.saveJobEntryBad(opt.jobID, Interop.LOG_ERROR, e.Message);
                }
            }
            finally
            {
                inProgress = false;
                if (thgMungeProgress != null) thgMungeProgress.Join();
                if (mungeExec != null) { mungeExec.Close(); }
            }
        }

        /// <summary>
        /// Prepares a value for use inside single quotes in a shell command: each ' becomes '\'' ,
        /// which closes the quote, adds a literal quote and reopens it, so "it's" becomes
        /// "it'\''s"; null is returned unchanged.
        /// </summary>
        private static string escapeSingleQuotes(string value)
        {
            if (value == null) { return value; }
            return value.Replace("'", "'\\''");
        }

        /// <summary>
        /// Mounts the CIFS share named in opt at /mnt/datastore and points the /mnt/ADS symlink at
        /// the job's subfolder within it, then returns "/mnt/ADS/", onto which callers append their
        /// paths. Commands go over the caller's mungeExec, which a reconnect may replace.
        /// </summary>
        private string mountDataStore(mungeOptions opt, ref SshExec mungeExec)
        {
            string returnPath = @"/mnt/ADS/";
            string dsMountPath = @"/mnt/datastore/";

            lock (dslock)
            {
                // Once mounted, later calls return at once without reading opt, so the share and
                // credentials of the first call stay in effect until putAwayWet clears the flag.
                if (isSRmounted) return mountedPath;
                // relative = nfs/jobs/1234567/vm123/
                string sharePath = opt.dsUNCPath.Replace('\\', '/').TrimEnd('/');
                //change if different
                string hostName = MiscUtil.getHostFromUNCPath(sharePath.Replace('/', '\\'));
                System.Net.IPAddress outHostIP = null;
                // A host that is not an IP literal is resolved by DNS and its first address
                // replaces the name in sharePath, so mount always receives a numeric address.
                bool isip = System.Net.IPAddress.TryParse(hostName, out outHostIP);
                if (!isip)
                {
                    //couldnt parse as an IP a good chance its a hostname
                    System.Net.IPAddress[] hostAddresses = System.Net.Dns.GetHostAddresses(hostName);
                    if (hostAddresses.Length > 0) { outHostIP = hostAddresses[0]; }
                    else { throw new Exception("Unable to resolve ADS. XenTool was unable to resolve an IP address for " + hostName + "."); }
                    sharePath = sharePath.Replace("//" + hostName, "//" + outHostIP.ToString());
                }
                string relativePath = "";
                // Everything after the host and share becomes the relative folder: with host H,
                // "//H/share/jobs/a" splits into H, share, jobs, a, giving relativePath "jobs/a/",
                // sharePath "//H/share" and dsMountPath "/mnt/datastore/jobs/a/".
                string[] parts = sharePath.TrimStart('/').Split('/');
                if (parts.Length > 2)
                {
                    for (int i = 2; i < parts.Length; i++) { relativePath = relativePath + parts[i] + "/"; }
                    sharePath = "//" + parts[0] + "/" + parts[1];// put //ipaddress/share back together now
                }
                dsMountPath = dsMountPath + relativePath;

                //split DOMAIN\USER into its parts
                string[] user = opt.dsUser.Split('\\');
                if (user.Length > 1)
                {
                    opt.dsDomain = user[0];
                    opt.dsUser = user[1];
                }
                else
                {
                    opt.dsDomain = "";
                }

                // Mount Command
                string mountFSCmd = "/bin/mount -t cifs -o username='" + escapeSingleQuotes(opt.dsUser) + "'";
                // The password option is left out when dsPass is empty, null or the literal
                // "NULL", and the domain option when no domain was split off above.
                if (opt.dsPass != "" && opt.dsPass != "NULL" && opt.dsPass != null) { mountFSCmd = mountFSCmd + ",password='" + escapeSingleQuotes(opt.dsPass) + "'"; }
                if (opt.dsDomain != "") { mountFSCmd = mountFSCmd + ",domain='" + escapeSingleQuotes(opt.dsDomain) + "'"; }
                // The share always mounts at /mnt/datastore/ itself, and 2>&1 folds mount's error
                // text into the returned output so the check below sees it.
                mountFSCmd = mountFSCmd + ",rsize=16192,wsize=57344,forcedirectio,nobrl,nounix \"" + sharePath + "\" /mnt/datastore/ 2>&1";
                execute("/bin/mkdir -p /mnt/datastore", ref mungeExec);
                string mountRes = execute(mountFSCmd, ref mungeExec);
                mountRes = mountRes.Trim();
                // Anything other than empty or "0" is taken as a mount failure and turned into one
                // of the messages below.
                if (mountRes != "" && mountRes != "0" && !string.IsNullOrEmpty(mountRes))
                {
                    // This generates a paragraph :(
                    mountRes = Regex.Replace(mountRes, "\n", ", ");
                    mountRes = Regex.Replace(mountRes, "\r", "");
                    string filterRes = "ABD Failed to mount DataStore. " + mountRes;
                    if (mountRes.Contains("bad superblock")) { filterRes = "ABD cannot connect to or mount Data Store. Please check your settings."; }
                    else if (mountRes.Contains("write-protected, mounting read-only")) { filterRes = "ABD failed to authenticate to the Data Store. Please check your settings."; }
                    else if (mountRes.Contains("/bin/mount"))
                    {
                        // Keeps only the text before the first "/bin/mount", dropping the rest of
                        // mount's output from the message.
                        mountRes = mountRes.Remove(mountRes.IndexOf("/bin/mount"));
                        filterRes = "ABD Failed to mount Data Store. " + mountRes + "...";
                    }
                    throw new Exception(filterRes);
                }
                // -n replaces an existing /mnt/ADS symlink itself rather than creating a link
                // inside the folder it points to, so every mount repoints it at the current
                // subfolder.
                execute("/bin/ln -sfn '" + dsMountPath + "' /mnt/ADS", ref mungeExec);

                //turn off oplocks
                execute("/bin/echo 0 > /proc/fs/cifs/OplockEnabled", ref mungeExec);
                // Writes 0 into the CIFS switch for Linux extensions under /proc, the same way as
                // the oplock switch above.
                execute("/bin/echo 0 > /proc/fs/cifs/LinuxExtensionsEnabled", ref mungeExec);

                //the sr is mounted
                isSRmounted = true;
                mountedPath = returnPath;
            }

            return returnPath;
        }

        /// <summary>
        /// Builds the hash cache for one disk by redirecting munger -o output into
        /// repCache/&lt;vmID&gt;/&lt;disk&gt;.hcl on the data store. For a remote target the munger
        /// command runs on targetABDIP through dbclient with the key in /root/.ssh/id_abd, and its
        /// output is redirected on this side.
        /// </summary>
        public void prepareSyncCache(string targetDevice, string targetABDIP, mungeOptions opt, bool remote, bool isPush)
        {
            string dsPath = "";
            SshExec mungeExec = null;
            lock (tamirLock)
            {
                mungeExec = new SshExec(this.IP, m_user);
                dsPath = mountDataStore(opt, ref mungeExec);
            }

            string mkRepCacheDir = "/bin/mkdir -p \"" + dsPath + "/repCache/" + opt.vmID + "\"";
            this.execute(mkRepCacheDir, ref mungeExec);

            string biopt = "";
            // -b is passed only for a push of a disk flagged justBorn.
            if (opt.justBorn && isPush) { biopt = "-b "; }
            string hclToSave = "/usr/sbin/munger -o " + biopt + "-d " + targetDevice + " -k " + opt.blockSize + " > \"" + dsPath + "repCache/" + opt.vmID + "/" + opt.diskPosition + ".hcl\"";
            // Appended after the redirection, " -D pos" still reaches munger, since the shell
            // collects arguments from both sides of a > redirection.
            hclToSave += " -D " + opt.diskPosition;

            string output = "";
            string stdError = "";
            if (remote)
            {
                //this only ever happens on push...if this ABD is the source change this, or fix it so pull can cache too.
                hclToSave = "/usr/bin/dbclient -K 10 -i /root/.ssh/id_abd -y " + targetABDIP + " '/usr/sbin/munger -o " + biopt + " -d " + targetDevice + " -k " + opt.blockSize + "' > \"" + dsPath + "repCache/" + opt.vmID + "/" + opt.diskPosition + ".hcl\"";
                hclToSave += " -D " + opt.diskPosition;
            }
            // Any output other than "0" becomes an exception naming the disk position.
            output = this.execute(hclToSave, ref mungeExec);
            if (output != "0" && !string.IsNullOrEmpty(output) || !string.IsNullOrEmpty(stdError))
            {
                output = Regex.Replace(output, "\n", ", ");
                output = Regex.Replace(output, "\r", "");
                throw new Exception("RepCache Failure for disk number: " + opt.diskPosition + ". " + output + " " + stdError);
            }
            int exitCode = getLastCommandStatus(ref mungeExec);
            if (exitCode != 0)
            {
                throw new Exception("ABD RepCache command failed with code: " + exitCode);
            }
            mungeExec.Close();
        }

        /// <summary>
        /// Copies one backup from the data store onto targetDevice on the same machine with munger,
        /// using fixed -w 12 and -H 12 and the compression, encryption, munge and justBorn flags
        /// from opt. Errors are logged to the job and reported through hasFail rather than
        /// rethrown.
        /// </summary>
        public void replicateDeviceIntraABD(string targetDevice, mungeOptions opt, ref bool hasFail)
        {
            bool inProgress = true;
            Thread thgMungeProgress = null;
            SshExec mungeExec = null;
            try
            {
                //need to figure out the DS to connect to
                string dsPath = "";
                lock (tamirLock)
                {
                    mungeExec = new SshExec(this.IP, m_user);
                    dsPath = mountDataStore(opt, ref mungeExec);
                }

                string go = "/usr/sbin/munger -d " + opt.fileName + " -s " + targetDevice + " -j " + opt.jobID + " -v " + opt.vmID + " -w 12 -H 12" + " -q" + " -p \"" + dsPath + "\"";
                // Specify Protocol and make it quiet
                if (opt.useComp) { go += " -c"; }
                if (opt.useEnc) { go = go + " -e " + opt.encPass; }
                if (opt.doMunge) { go += " -m"; }
                if (opt.justBorn) { go += " -b "; }
                go += " -k " + opt.blockSize;
                go += " -D " + opt.diskPosition;
                // Thread
                ThreadStart mi = delegate() { mungeProgress(opt.jobID, opt.diskPosition.ToString(), ref inProgress, opt.baseMsg, false); };
                thgMungeProgress = new Thread(mi);
                thgMungeProgress.Start();
                // Replaces the encryption password with **** in the copy of the command written to
                // the debug log; the command actually sent keeps it.
                string logCmd = (opt.useEnc && !string.IsNullOrEmpty(opt.encPass)) ? go.Replace(" -e " + opt.encPass, " -e ****") : go;
                Interop.saveJobEntryBadDebug(opt.jobID, "DEBUG: issuing command: " + logCmd);

                string output = "";
                string stdError = "";
                int exitCode = executeMunger(go, ref mungeExec, ref output, ref stdError);
                stdError = stdError.Trim();
                output = output.Trim();
                // Progress polling stops and sync runs before the output is checked, so data is
                // flushed even when munger reported an error.
                inProgress = false;
                this.execute("/usr/bin/sync", ref mungeExec);

                if (!string.IsNullOrEmpty(output) || !string.IsNullOrEmpty(stdError))
                {
                    output = Regex.Replace(output, "\n", ", ");
                    output = Regex.Replace(output, "\r", "");
                    hasFail = true;
                    throw new Exception("Replication Failure for disk: " + opt.diskPosition + ". Output:" + output + (!string.IsNullOrEmpty(stdError) ? ". StdErr: " + stdError : ""));
                }
            }
            catch (Exception e)
            {
                // Same text matching as mergeDisk; hasFail is set after logging, for every caught
                // exception.
                if (e.Message.Contains("wrong fs type, bad option, bad superblock on"))
                {
                    //copy init failure: invalid filesystem format
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500000);
                }
                else if (e.Message.Contains("write-protected, mounting read-only"))
                {
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500002);
                }
                else
                {
                    Interop.saveJobEntryBad(opt.jobID, Interop.LOG_ERROR, e.Message);
                }
                hasFail = true;
            }
            finally
            {
                inProgress = false;
                if (thgMungeProgress != null) thgMungeProgress.Join();
                if (mungeExec != null) { mungeExec.Close(); }
            }
        }

        /// <summary>
        /// Starts nbd-server on dstABD, exporting /dev/dstFile on tcpPort over that instance's
        /// shared connection. Any exception is swallowed and yields an empty string; otherwise the
        /// output comes back with newlines turned into '-'.
        /// </summary>
        public string executeReplicateInterABDHost(ABD dstABD, string dstFile, string tcpPort)
        {
            string msg = "";
            try
            {
                string cmd = @"/usr/local/sbin/nbd-server " + tcpPort + " /dev/" + dstFile;
                msg = dstABD.execute(cmd);
                msg = Regex.Replace(msg, "\n", "-");
                msg = msg.Trim();
            }
            catch { }
            return msg;
        }

        /// <summary>
        /// Replicates one disk to another machine: otherABD serves targetDevice over nbd on
        /// tcpPort, this machine attaches it as /dev/nbd0, and munger writes the backup into it.
        /// Returns the trimmed munger output, empty on success; errors are logged and reported
        /// through hasFail, and both nbd ends are torn down on success and on failure.
        /// </summary>
        public string replicateDeviceInterABD(string targetDevice, mungeOptions opt, ABD otherABD, string tcpPort, bool isPull, ref bool hasFail)
        {
            string msg = "";
            bool inProgress = true;
            Thread thgMungeProgress = null;
            SshExec mungeExec = null;
            try
            {
                // First Execute the nbd-server on the remote ABD
                string rawQHBout = executeReplicateInterABDHost(otherABD, targetDevice, tcpPort);
                // Sleep for a second to allow remote to setup
                Thread.Sleep(1000);
                // Thread for the size
                if (opt.numThreads > 6) { opt.numThreads = 6; }
                // The progress thread starts before the nbd link is built, and mungeProgress logs
                // 0% first, so setup time shows as 0% in the job log.
                ThreadStart mi = delegate() { mungeProgress(opt.jobID, opt.diskPosition.ToString(), ref inProgress, opt.baseMsg, false); };
                thgMungeProgress = new Thread(mi);
                thgMungeProgress.Start();

                // Start local nbd-client on nbd0 using TCP port
                string cmd = "";
                string response = "";
                lock (tamirLock)
                {
                    // Reading this.exec.Host requires the shared exec to exist, so connect() must
                    // have run on this instance; the first execute then replaces this object with
                    // a connection to IP or PrivateIP.
                    mungeExec = new SshExec(this.exec.Host, m_user);
                    cmd = "/usr/local/sbin/nbd-client " + otherABD.IP + " " + tcpPort + " /dev/nbd0 -b 4096 -p";
                    response = execute(cmd, ref mungeExec);
                }
                // The reply must contain "Negotiation:"; anything else is treated as a failed
                // connection and carries the client's output in the error.
                if (!response.Contains("Negotiation:")) { throw new Exception("Failed to connect to remote ABD on port " + tcpPort + ", err: " + response); }

                // Get the client running PID
                response = execute("/usr/local/sbin/nbd-client -c /dev/nbd0", ref mungeExec);
                response = response.Trim();
                int pidVal = 0;
                // An empty or non-numeric reply aborts the job before munger writes anything.
                if (string.IsNullOrEmpty(response) || !Int32.TryParse(response, out pidVal)) { throw new Exception("Failed to connect to remote ABD on port " + tcpPort + ", no pid returned."); }
                // Mount the data store
                string dsPath = mountDataStore(opt, ref mungeExec);

                // Send backup data to remote ABD
                string go = "/usr/sbin/munger -d " + opt.fileName + " -s nbd0 -j " + opt.jobID + " -v " + opt.vmID + " -w " + opt.numThreads + " -H 12 -q -p \"" + dsPath + "\"";
                if (isPull) { go += " -i "; }//munge during pull
                if (opt.justBorn) { go += " -b "; }//bypass stream cache
                if (opt.useEnc) { go = go + " -e " + opt.encPass; }
                //always m munge twice in case a guest uninstalled StorFirst
                if (opt.doMunge) { go += " -m -c"; }
                go += " -k " + opt.blockSize;
                go += " -D " + opt.diskPosition;
                string stdError = "";
                // Munger's stdout lands in msg, which becomes the method's return value.
                int exitCode = executeMunger(go, ref mungeExec, ref msg, ref stdError);

                //thread term work
                inProgress = false;

                msg = msg.Trim();
                stdError = stdError.Trim();
                if (!string.IsNullOrEmpty(msg) || !string.IsNullOrEmpty(stdError))
                {
                    msg = Regex.Replace(msg, "\n", ", ");
                    msg = Regex.Replace(msg, "\r", "");
                    hasFail = true;
                    throw new Exception("Replication Failure for disk: " + opt.diskPosition + ". Output: " + msg + (!string.IsNullOrEmpty(stdError) ? ". StdErr: " + stdError : ""));
                }
                // Flushes buffered writes to /dev/nbd0 before the client is killed below.
                execute("/usr/bin/sync; /usr/bin/sync; /usr/bin/sync", ref mungeExec);

                // Cleanup connections
                execute("killall nbd-client", ref mungeExec);
                Thread.Sleep(1000);
                // closeNBDServer also syncs on the remote side before stopping its server.
                closeNBDServer(otherABD);
            }
            catch (Exception e)
            {
                if (e.Message.Contains("wrong fs type, bad option, bad superblock on"))
                {
                    //copy init failure: invalid filesystem format
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500000);
                }
                else if (e.Message.Contains("write-protected, mounting read-only"))
                {
                    MJL.entry(opt.jobID, Interop.LOG_ERROR, 190500002);
                }
                else
                {
                    Interop.saveJobEntryBad(opt.jobID, Interop.LOG_ERROR, e.Message);
                }
                hasFail = true;
                // Cleanup connections after a failure too, so that neither end keeps its device and port
                try
                {
                    // Teardown after a failure mirrors the success path; errors here are swallowed
                    // so the finally block still joins the progress thread and closes the
                    // connection.
                    execute("killall nbd-client", ref mungeExec);
                    Thread.Sleep(1000);
                    closeNBDServer(otherABD);
                }
                catch { }
            }
            finally
            {
                inProgress = false;
                if (thgMungeProgress != null) thgMungeProgress.Join();
                if (mungeExec != null) { mungeExec.Close(); }
            }
            return msg;
        }

        /// <summary>
        /// Flushes theABD's buffers and then stops every nbd-server process on it, not only the one
        /// started for this job, using theABD's shared connection.
        /// </summary>
        public void closeNBDServer(ABD theABD)
        {
            theABD.execute("/usr/bin/sync");
            theABD.execute("killall nbd-server");
        }

        /// <summary>
        /// Exposes a backed-up disk for file-level browsing: the nbd module is reloaded,
        /// nbd-server-alike serves the backup with its .rl cache on a local port, nbd-client
        /// attaches it as /dev/nbd plus the disk position, and each partition is mounted read-only
        /// under /share/samba/alike before the M30-smb script runs.
        /// </summary>
        public void fileRestore(mungeOptions opt, long size)
        {
            // opt is changed in place, so the caller's options carry "PASS" afterwards when
            // encPass was empty.
            if (String.IsNullOrEmpty(opt.encPass)) { opt.encPass = "PASS"; }
            // make sure we stay connected in case the guest is disconnected
            SshExec mungeExec = null;
            string dsPath = "";
            lock (tamirLock)
            {
                mungeExec = new SshExec(this.IP, m_user);
                // Var to init the DataStore
                dsPath = mountDataStore(opt, ref mungeExec);
            }
            // The device size is padded by 1 MiB plus 4096 bytes: a 10485760-byte disk is served
            // as 11538432 bytes.
            size = size + 1024 * 1024;
            size = size + 4096;

            string cachePath = dsPath + "jobs/" + opt.jobID + "/" + opt.vmID + "/" + opt.diskPosition + ".rl";
            // First, re-load nbd module
            string recNBDModule = "/sbin/rmmod nbd; /sbin/modprobe nbd max_part=16";
            string remodResult = execute(recNBDModule);
            // Second, start nbd-server on the ABD listening at a static port and load the nbd-client to it to create a block device
            string nbdServPort = "900" + opt.diskPosition.ToString();
            string nbdDevice = "nbd" + opt.diskPosition.ToString();

            // Will issue a echo to reload
            String cmd = "echo \"" + cachePath + "," + dsPath + "," + opt.encPass + "\">/tmp/" + nbdDevice + ".conf";
            // The config file holds the cache path, data store path and encryption password
            // separated by commas, and nbd-server-alike reads it by path.
            execute(cmd);
            // The padded size goes in as --size-device; the two-second pauses that follow give the
            // server and then the client time to come up.
            cmd = "/usr/sbin/nbd-server-alike " + nbdServPort + " /tmp/" + nbdDevice + ".conf" + " -r" + " --alike-mode" + " --block-cache 8" + " --block-size " + opt.blockSize + " --size-device " + size.ToString();
            remodResult = execute(cmd, ref mungeExec);
            Thread.Sleep(2000);
            // NBD Client
            cmd = "/usr/local/sbin/nbd-client 127.0.0.1 " + nbdServPort + " /dev/" + nbdDevice;
            remodResult = execute(cmd);
            Thread.Sleep(2000);
            // Check PID
            string nbdClientResult = execute("/usr/local/sbin/nbd-client -c /dev/" + nbdDevice, ref mungeExec);
            int connectionRetries = 0;
            // An empty reply to nbd-client -c means the client is not attached yet; it is polled
            // every two seconds and the restore fails once more than ten re-checks have been made.
            while (nbdClientResult == "")
            {
                Thread.Sleep(2000);
                nbdClientResult = execute("/usr/local/sbin/nbd-client -c /dev/" + nbdDevice, ref mungeExec);
                connectionRetries++;
                if (connectionRetries > 10)
                    throw new Exception("Could not start NBD Client");
            }

            // List the Partitions
            List<string> vDevs = new List<string>();
            connectionRetries = 0;
            // An empty partition listing is retried every two seconds; the eleventh empty result
            // throws.
            while (true)
            {
                vDevs = listNbdPartitions(nbdDevice + "p");
                if (vDevs.Count > 0) { break; }
                connectionRetries++;
                if (connectionRetries > 10) { throw new Exception("Could not list Partitions on ABD"); }
                Thread.Sleep(2000);
            }
            // Partitions are numbered in ls order, which is alphabetical, so with ten or more
            // partitions nbd0p10 is numbered before nbd0p2; each gets its own
            // drive<disk>_partition<n> folder.
            int partNum = 1;
            foreach (string dev in vDevs)
            {
                string mountDevDir = "/share/samba/alike/drive" + opt.diskPosition + "_partition" + partNum + "/";
                string mkDevDir = "/bin/mkdir -p " + mountDevDir;
                execute(mkDevDir);
                string mountDev = "/bin/mount -o ro " + dev + " " + mountDevDir;
                remodResult = execute(mountDev);
                // A read-only mount prints nothing on success, so any output aborts the restore
                // with the folder named in the message.
                if (remodResult != "") { throw new Exception("Mount Failed with " + remodResult + " for " + mountDevDir); }
                partNum++;
            }

            string enableSMB = "/etc/init.disabled/M30-smb";
            execute(enableSMB);
            mungeExec.Close();
        }

        private int getLastCommandStatus(ref SshExec mungeExec)
        {
            return 0;
        }

        /// <summary>
        /// Unmounts the data store so the next mountDataStore mounts again. execute reports a
        /// failed umount as returned text rather than an exception, so the flag is cleared even
        /// then; only an exception, such as a failed reconnect, leaves it set.
        /// </summary>
        public void putAwayWet()
        {
            try
            {
                execute("/bin/umount /mnt/datastore");
                isSRmounted = false;
            }
            catch { } //dont care if this fails
        }

        /// <summary>
        /// Streams munger -o output for targetDevice straight into outFile over a separate JSch
        /// session on port 22, 1024 bytes at a time, instead of writing it to the data store;
        /// copying stops when Read returns less than one byte.
        /// </summary>
        public void prepareSyncCacheQHB(string targetDevice, mungeOptions opt, FileStream outFile)
        {
            SshExec mungeExec = null;
       
            lock (tamirLock)
            {
                mungeExec = new SshExec(this.IP, m_user);
                mungeExec.Password = m_pass;
                mungeExec.Connect();
            }

            string biopt = "";
            string hclToSave = "/usr/sbin/munger -o " + biopt + "-d " + targetDevice + " -k " + opt.blockSize;
            hclToSave += " -D " + opt.diskPosition;

            Tamir.SharpSsh.jsch.JSch jsch = new Tamir.SharpSsh.jsch.JSch();
            Tamir.SharpSsh.jsch.Session session = jsch.getSession(m_user, this.IP, 22);
            Tamir.SharpSsh.jsch.UserInfo ui = new MyUserInfo(m_pass);
            session.setUserInfo(ui);
            session.connect();
            Tamir.SharpSsh.jsch.ChannelExec channel = (Tamir.SharpSsh.jsch.ChannelExec)session.openChannel("exec");
            channel.setCommand(hclToSave);

            Stream stream = channel.getInputStream();
            channel.connect();
            byte[] bytearray = new byte[1024];
            int totalcount = 0;
            int count = 0;
            while (true) 
            {
                count = stream.Read(bytearray, 0, bytearray.Length);
                if (count < 1) { break; }
                outFile.Write(bytearray, 0, count);
                totalcount = totalcount + count;
            }
            channel.disconnect();
            session.disconnect();
            mungeExec.Close();
        }
        /// <summary>
        /// Runs on its own thread for the length of a job: it logs 0%, then every two seconds reads
        /// munger's progress and logs it while go is true, and writes a closing 100% entry once go
        /// turns false or progress reaches 100, whatever the job's outcome. go is a ref to the
        /// caller's captured flag, so the caller's assignment ends the loop.
        /// </summary>
        public void mungeProgress(long jobID, string device, ref bool go, string baseMsg, bool isMerge)
        {
            Thread.Sleep(1000); //threading problem.
            int count = 0;
            
            try
            {
                baseMsg += "Progress: ";
                string msg = "0%";
                Interop.saveJobEntryBadEx(jobID, Interop.LOG_INFO, baseMsg + msg, ref count);
                Thread.Sleep(3000);

                while (go)
                {
                    //get progress from munger sibling process (child of xenbackup)
                    double progress = getMungeProgress(device, jobID);
                    // "{0:0.##}" keeps at most two decimals and drops trailing zeros: 42.5 logs
                    // "42.5%", 33.333 logs "33.33%", 100 logs "100%".
                    msg = string.Format("{0:0.##}", progress) + "%";
                    Interop.saveJobEntryBadEx(jobID, Interop.LOG_INFO, baseMsg + msg, ref count);
                    
                    if (progress >= 100.0) { break; } //safety need to do this sooner or later to exit the while loop and go into the update finished db record 
                    Thread.Sleep(2000);
                }
                Interop.saveJobEntryBadEx(jobID, Interop.LOG_INFO, baseMsg + "100%", ref count);
            }
            catch(Exception e) // probably a race condition, we were able to read the file when mungeProgress called, but after mungeDisk terminated and munger had deleted it
            {
                // Any exception ends reporting for the job with one error entry carrying its
                // message; no closing 100% entry is written in that case.
                JLEntry msg2 = MJL.format(jobID, Interop.LOG_ERROR, 190500008) % e.Message;
                MJL.entry(msg2);
            }
        }

        /// <summary>
        /// Reads /tmp/job.&lt;jobID&gt;.&lt;device&gt; over the shared connection, so polls queue
        /// behind other short commands on lockMe; job 42 with device "0" reads /tmp/job.42.0.
        /// </summary>
        public double getMungeProgress(string device, long jobID)
        {
            string command = "/bin/cat /tmp/job." + jobID + "." + device;
            string res = this.execute(command);
            double outPrg = 0;
            res = res.TrimEnd('\n');
            // Empty output and "no pid" count as 0; the text is parsed with en-US rules, so
            // "57.25" gives 57.25 whatever the local culture, and text that does not parse also
            // yields 0.
            if (res == "" || res == "no pid") { res = "0"; }
            Double.TryParse(res, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out outPrg);
            return outPrg;
        }
    }
}
