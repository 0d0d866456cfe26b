/*
 * Runs agent-based backups of a physical machine through the VisorInterface contract; most
 * interface members here have empty bodies. Init must run first: it copies settings, the job, the
 * host and the VM detail out of the VisorOptions, loads the backup options, and throws if the host
 * is not licensed. performEnhancedBackup then connects to the machine with the VM's auth profile,
 * hands the selected drive letters to an AgentBackupManager, and stores the resulting meta info.
 * updateJobInfo finally writes the job options and the VM detail back through the native layer.
 */
using System;
using System.Collections.Generic;

namespace Visor
{
    public class PhysicalTool : NimbusCommon.VisorInterface
    {
        NimbusCommon.VisorOptions m_vo;

        public NimbusCommon.NativeImpl native = null;
        public NimbusCommon.Job j = null;

        public int jobID;
        public int hostID;
        public int vmID;

        private int m_blockSize = 0;

        private string m_dsPath;
        private string m_dsUser;
        private string m_dsPass;

        private string m_encPass;

        /// <summary>
        /// Defaults that stay in place when Init finds no matching setting.
        /// </summary>
        bool m_useComp = true;
        bool m_useEnc = false;

        /// <summary>
        /// Set only in Init, from the QHBThrottle setting, and passed on to executeBackup.
        /// </summary>
        bool m_forceQHBThrottle = false;

        private NimbusCommon.JobVmDetail jobDetail = null;
        /// <summary>
        /// Overwritten with vo.h in Init, which may be null.
        /// </summary>
        private NimbusCommon.HostServer h = new NimbusCommon.HostServer();
        private NimbusCommon.BackupOptions m_bo = null;


        /// <summary>
        /// This member and the ones after it through performBenchmark have empty bodies, so calling
        /// them does nothing.
        /// </summary>
        public void scrubOrphanABDs()
        {
        }

        public void deployABD(long id)
        {
        }

        public void updateABD(long id)
        {
        }

        public void deleteABD(long id)
        {
        }

        public void performStandardRestore()
        {
        }

        public void performCoalesce(int jobID)
        {
        }

        public void replicateVM(List<string> driveLetters)
        {
        }

        public void performEnhancedRestore()
        {
        }

        public void performFileRestore()
        {
        }

        public void performBenchmark(bool quick)
        {
        }

        /// <summary>
        /// The guid argument is not used; the host's name is returned on every call.
        /// </summary>
        public string getAccessIP(NimbusCommon.HostServer h, string guid)
        {
            // Not a good implementation, not sure when (if?) this would ever be needed.
            return h.Name;
        }

        public void Init(NimbusCommon.VisorOptions vo)
        {
            m_vo = vo;

            Dictionary<string, string> settings = vo.settings;
            // The indexer and Int32.Parse both throw, so blockSize is the one setting Init
            // requires; a missing key or a non-numeric value aborts Init.
            m_blockSize = Int32.Parse(vo.settings["blockSize"]);

            // these are the SAME for every VM in that it is just used
            // for the physical data store.
            settings.TryGetValue("dataStoreShare", out m_dsPath);
            settings.TryGetValue("dataStoreUser", out m_dsUser);
            settings.TryGetValue("dataStorePass", out m_dsPass);

            string temp = "";
            if (settings.TryGetValue("blockCompression", out temp))
            {
                if (temp == "1")
                {
                    m_useComp = true;
                }
            }
            // The password is read whenever blockEncryption is present, even if its value is not
            // "1".
            if (settings.TryGetValue("blockEncryption", out temp))
            {
                if (temp == "1")
                {
                    m_useEnc = true;
                }
                if (settings.TryGetValue("blockPassword", out temp))
                {
                    m_encPass = temp;
                }
            }

            j = vo.job;
            this.native = vo.native;
            this.jobDetail = vo.jvd;
            this.h = vo.h;

            // JobId is a string here; Int32.Parse throws if it is not numeric.
            this.jobID = Int32.Parse(vo.job.JobId);
            // hostID stays 0 when no host is supplied.
            if (this.h != null)
            {
                this.hostID = h.Id;
            }
            this.vmID = (int)(this.jobDetail.VmId);

            m_bo = new NimbusCommon.BackupOptions();
            // Deserialization failures are swallowed, leaving a default BackupOptions, so m_bo is
            // never null afterwards.
            try
            {
                m_bo.deserialize(j.JobOptions);
            }
            catch
            {
            }

            // A disk2disk2tape job will set the forced throttling flag
            // for all tools to use.  This flag gets set right into 
            // ToolOptions before it gets into the tool.
            if (vo.settings.ContainsKey("QHBThrottle"))
            {
                // Only the exact lowercase string "true" turns throttling on, because the string
                // comparison is case-sensitive.
                if (vo.settings["QHBThrottle"] == "true")
                {
                    m_forceQHBThrottle = true;
                }
            }

            // Runs last so that native and h are already set; the exception it throws aborts Init.
            this.validateLicensing();
        }

        public void performEnhancedBackup()
        {
            // Connection failures are thrown from here and stop the backup before any other work.
            NimbusCommon.Physical.Computer computer = this.connectToRemoteSystem();
            NimbusCommon.VMMetaInfo mi = computer.getMetaInfo();

            // It's possible WMI reports that the system is UEFI,
            // but the VMMetaInfo.isGen2 is not set.  Force it here
            // so backup will properly create a System Reserved partition
            // providing we're capturing the boot volume.
            if (computer.BootMode == NimbusCommon.Physical.BootType.UEFI && !mi.isGen2)
            {
                mi.isGen2 = true;
                NimbusCommon.Interop.saveJobEntryBadDebug(this.jobID, "ADDING GEN2 MetaInfo (found from WMI)");
                mi.Platform.Add("Microsoft:Hyper-V:SubType:2", "true");
            }

            // Built from the data store settings read in Init.
            NimbusCommon.Physical.ADSInfo info = new NimbusCommon.Physical.ADSInfo(m_dsUser, m_dsPass, m_dsPath);

            NimbusCommon.Physical.AgentBackupManager bm = new NimbusCommon.Physical.AgentBackupManager(info, this.jobID);
            // Force bootable devices, even if the remote system is not bootable
            bm.forcePortableBoot = true;

            // Drive selection comes from the deserialized backup options for this VM.
            List<string> requestedDriveLetters = computer.getRequestedDriveLetters(m_bo, this.vmID);

            NimbusCommon.Interop.saveJobEntryBad(this.jobID, NimbusCommon.Interop.LOG_INFO, "Performing physical backup now.");
            bm.executeBackup(computer, requestedDriveLetters, mi, m_forceQHBThrottle, true);

            // The serialized meta info goes onto both the computer and the job detail, so the
            // setVm call in updateJobInfo saves it.
            computer.MetaInfo = NimbusCommon.SerializerHelper.Serialize<NimbusCommon.VMMetaInfo>(mi);
            this.jobDetail.MetaInfo = computer.MetaInfo;

            this.updateJobInfo(m_bo, mi);
        }

        public void abortOperations()
        {
            // Only writes an error log entry; no running work is stopped here.
            NimbusCommon.Interop.saveJobEntryBad(this.jobID, NimbusCommon.Interop.LOG_ERROR, "PLACEHOLDER FOR PHYSICAL JOB ABORT.");
        }

        private void validateLicensing()
        {
            // The host record is fetched again by UUID, so the license flag comes from the native
            // layer and not from the VisorOptions copy.
            NimbusCommon.HostServer pk = this.native.getHostByGuid(h.UUID);
            if (pk.IsLicensed == false)
            {
                throw new Exception(h.Name + " is not a licensed system.");
            }

            NimbusCommon.Interop.saveJobEntryBad(this.jobID, 0, h.Name + " found as licensed system.");
        }

        private NimbusCommon.Physical.Computer connectToRemoteSystem()
        {
            // A VM detail with no access IP fails fast, before any connection attempt.
            if (String.IsNullOrEmpty(this.jobDetail.AccessIP) == true)
            {
                throw new Exception("No accessible IPs found for " + this.jobDetail.Name);
            }

            try
            {
                NimbusCommon.Physical.Computer c = new NimbusCommon.Physical.Computer();
                c.ComputerName = this.jobDetail.AccessIP;

                // Credentials come from the auth profile named on the VM detail, and its Context
                // is used as the domain.
                NimbusCommon.AuthProfile ap = NimbusCommon.DBManager.Instance.getAuth(this.jobDetail.AuthProfile);
                c.Username = ap.Username;
                c.Password = ap.Password;
                c.Domain = ap.Context;
                c.VMID = this.vmID;
                // These three calls run in order on the same object; the first one to throw ends
                // the attempt.
                c.testConnections();
                c.populateInfo();
                c.isOSSupported();

                return c;
            }
            catch (Exception ex)
            {
                // Only the inner exception's message is kept in the rewrapped exception, prefixed
                // with the VM name.
                throw new Exception("Failed to connect to " + this.jobDetail.Name + ", " + ex.Message);
            }
        }

        public void updateJobInfo(NimbusCommon.BackupOptions bo, NimbusCommon.VMMetaInfo mi)
        {
            // Local time is converted to epoch by the native layer.
            this.jobDetail.Timestamp = native.toEpoch(DateTime.Now);

            // Job options are serialized back onto the job and saved before the VM detail is
            // saved.
            this.j.JobOptions = bo.serialize();
            native.setJob(this.j);
            // For these three job types the VM detail is reset to version -1, no action and format
            // 1 before saving; other job types keep their values.
            if (this.j.JobType == NimbusCommon.JobType.agentBackup ||
                this.j.JobType == NimbusCommon.JobType.parallelism ||
                this.j.JobType == NimbusCommon.JobType.rawBackup)
            {
                this.jobDetail.Version = -1;
                this.jobDetail.Action = NimbusCommon.VmAction.vmActionNone;
                this.jobDetail.Format = 1;
            }
            native.setVm(this.jobDetail);
        }
    }
}
