using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    /// <summary>
    /// The product DB as the programs see it, through the native DAO (Interop): hosts, VMs,
    /// schedules, jobs, appliances, auth profiles and licences. basePath is the folder that holds
    /// the DBs folder.
    /// </summary>
    public class NativeImpl : ScheduleJobManager
    {
        private readonly String m_basePath;

        public NativeImpl(String basePath)
        {
            m_basePath = basePath;
        }

        public long toEpoch(DateTime dt) { return MiscUtil.toEpoch(dt); }

        public List<ProductLicense> getLicenses() { throw new NotImplementedException(); }
        /// <summary>Decodes a product key; throws DaoException for a key that does not decode.</summary>
        public ProductLicense loadLicenseKey(String key) { throw new NotImplementedException(); }
        /// <summary>Activates and stores a product key; throws ActivationException or LicenseException when refused.</summary>
        public void addProductKey(String key) { throw new NotImplementedException(); }

        public void setHost(ref HostServer host) { throw new NotImplementedException(); }
        public void deleteHost(HostServer host) { throw new NotImplementedException(); }
        public HostServer getHost(String hostId) { throw new NotImplementedException(); }
        public HostServer getHostByGuid(String hostGuid) { throw new NotImplementedException(); }
        public List<HostServer> getLicensedHosts() { throw new NotImplementedException(); }
        public List<HostServer> getLicensedHostsForPool(String poolID) { throw new NotImplementedException(); }
        public List<HostServer> getUnlicensedHosts() { throw new NotImplementedException(); }
        public List<HostServer> getAllHosts() { throw new NotImplementedException(); }
        public JobVmDetail getVm(String vmname,long hostID) { throw new NotImplementedException(); }
        public JobVmDetail getVm(String guid) { throw new NotImplementedException(); }
        public List<String> getAllVMGuids() { throw new NotImplementedException(); }
        public Object getLock() { throw new NotImplementedException(); }
        public void beginTX() { throw new NotImplementedException(); }
        public void commitTX() { throw new NotImplementedException(); }
        public JobVmDetail getVm(long vmId,int maxStrLen) { throw new NotImplementedException(); }
        public void setVmRetention(long viId,int maxVersionsOnsite,int maxVersionsOffsite) { throw new NotImplementedException(); }
        public void setVm(JobVmDetail vm) { throw new NotImplementedException(); }
        public void quickSetVM(JobVmDetail vm) { throw new NotImplementedException(); }
        public void setVmVersionAction(long vmId, int vmVersion, VmAction action) { throw new NotImplementedException(); }
        public void setSchedule(Schedule sched) { throw new NotImplementedException(); }
        public void deleteSchedule(Schedule sched) { throw new NotImplementedException(); }
        public Schedule getSchedule(int id) { throw new NotImplementedException(); }
        public List<Schedule> getSchedulesByVm(String vmName, bool restoresOrScheds) { throw new NotImplementedException(); }
        public List<Schedule> getSchedulesByName(String vmName) { throw new NotImplementedException(); }
        public List<Schedule> getSchedules(bool restoresOrScheds) { throw new NotImplementedException(); }
        public List<Job> tailJobs(int maxJobs) { throw new NotImplementedException(); }
        public List<Job> tailJobsChunk(int offset, int type, int chunkSize) { throw new NotImplementedException(); }
        public List<Job> tailJobsByDay(int fromTime) { throw new NotImplementedException(); }
        public List<Job> jobsBySchedule(int schedID, int days) { throw new NotImplementedException(); }
        public Job getJob(String rezId) { throw new NotImplementedException(); }
        public void setJob(Job j) { throw new NotImplementedException(); }
        public List<Job> jobsByVm(String rezId, int maxJobs, bool showOnlySucceeded) { throw new NotImplementedException(); }
        public List<JobEntry> jobEntriesByJob(Job job) { throw new NotImplementedException(); }
        public void deleteJobEntry(long jobid) { throw new NotImplementedException(); }
        public void deleteJobLogEntry(long entryid) { throw new NotImplementedException(); }
        public List<JobVmDetail> getAllBackupVms(bool filterResults) { throw new NotImplementedException(); }
        public List<JobVmDetail> getAllBackupVms(Predicate<JobVmDetail> ignoreCriteria) { throw new NotImplementedException(); }
        public List<JobVmDetail> getAllVmVersions(String guid) { throw new NotImplementedException(); }
        public void reloadJob(String jobId) { throw new NotImplementedException(); }
        public void resetADSData() { throw new NotImplementedException(); }
        public String getStatistic(String stat) { throw new NotImplementedException(); }
        public bool doesVMHaveCorruption(String guid) { throw new NotImplementedException(); }
        public int getVMCounts(bool prot, bool temp) { throw new NotImplementedException(); }
        public List<String> getVolumeGuids() { throw new NotImplementedException(); }
        public List<ABD> getAllAppliances() { throw new NotImplementedException(); }
        public ABD getApplianceByPool(String poolUUID) { throw new NotImplementedException(); }
        public ABD getApplianceByID(long ID) { throw new NotImplementedException(); }
        public void setAppliance(ABD app) { throw new NotImplementedException(); }
        public void deleteABD(ABD app) { throw new NotImplementedException(); }
        public List<ABDNet> getAllAbdNets() { throw new NotImplementedException(); }
        public List<ABDNet> getAbdNetsByPool(String poolUUID) { throw new NotImplementedException(); }
        public void setAbdNet(ABDNet app) { throw new NotImplementedException(); }
        public void deleteABDNet(ABDNet app) { throw new NotImplementedException(); }
        public List<ABDImage> getAllAbdImages() { throw new NotImplementedException(); }
        public ABDImage getAbdImageByPool(String poolUUID) { throw new NotImplementedException(); }
        public void setAbdImage(ABDImage app) { throw new NotImplementedException(); }
        public void deleteABDImage(ABDImage app, bool alsoNets) { throw new NotImplementedException(); }
        public int checkoutABD(String poolid, long ID) { throw new NotImplementedException(); }
        public List<AuthProfile> getAllAuths() { throw new NotImplementedException(); }
        public void setAuth(AuthProfile ap) { throw new NotImplementedException(); }
        public void deleteAuth(AuthProfile ap) { throw new NotImplementedException(); }
        public void setVmAuthProfile(long vmid, int apID) { throw new NotImplementedException(); }
        public void setVmAccessIP(long vmid, String ip) { throw new NotImplementedException(); }
    }
}
