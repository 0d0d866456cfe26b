/*
 * Declares three interfaces, with no implementation here. ScheduleJobManager reads, writes and
 * deletes stored records: hosts, VMs and their versions, schedules, jobs and job entries,
 * appliances with their networks and images, and auth profiles. TargetManager queries hosts for
 * VMs, pools, storage repositories and networks, and adds or tests hosts. VisorInterface starts
 * and aborts operations such as backups, restores, replication and appliance deployment, and takes
 * its options through Init.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace NimbusCommon
{
    public interface ScheduleJobManager {
        /// <summary>
        /// ref lets the implementation replace the caller's HostServer reference, not only change
        /// its fields.
        /// </summary>
        void setHost(ref HostServer host);
        void deleteHost(HostServer host);
        HostServer getHost(String hostId);
        HostServer getHostByGuid(String hostGuid);
        List<HostServer> getLicensedHosts();
        List<HostServer> getLicensedHostsForPool(String poolID);
        List<HostServer> getUnlicensedHosts();
        List<HostServer> getAllHosts();

        /// <summary>
        /// Three getVm overloads find a VM by name within a host ID, by guid, or by numeric ID; the
        /// last also takes a maximum string length.
        /// </summary>
        JobVmDetail getVm(String vmname,long hostID);
        JobVmDetail getVm(String guid);
        List<String> getAllVMGuids();
        Object getLock();

        /// <summary>
        /// beginTX and commitTX are separate calls, so the caller brackets a group of writes
        /// between them.
        /// </summary>
        void beginTX();
        void commitTX();
        JobVmDetail getVm(long vmId,int maxStrLen);

        void setVmRetention(long vmId,int maxVersionsOnsite,int maxVersionsOffsite);
        void setVm(JobVmDetail vm);
        void quickSetVM(JobVmDetail vm);
        void setVmVersionAction(long vmId, int vmVersion, VmAction action);

        void setSchedule(Schedule sched);
        void deleteSchedule(Schedule sched);
        Schedule getSchedule(int id);
        List<Schedule> getSchedulesByVm(String vmName, bool restoresOrScheds);
        List<Schedule> getSchedulesByName(String vmName);
        List<Schedule> getSchedules(bool restoresOrScheds);

        List<Job> tailJobs(int maxJobs);
        List<Job> tailJobsChunk(int offset, int type, int chunkSize);
        List<Job> tailJobsByDay(int fromTime);
        List<Job> jobsBySchedule(int schedID, int days);
        Job getJob(String jobId);
        void setJob(Job j);
        List<Job> jobsByVm(String vmName, int maxJobs, bool showOnlySucceeded);
        List<JobEntry> jobEntriesByJob(Job job);
        void deleteJobEntry(long jobid);
        void deleteJobLogEntry(long entryid);

        List<JobVmDetail> getAllBackupVms(bool filterResults);
        /// <summary>
        /// This overload takes a Predicate, a function giving true or false for each JobVmDetail,
        /// in place of the bool flag.
        /// </summary>
        List<JobVmDetail> getAllBackupVms(Predicate<JobVmDetail> ignoreCriteria);
        List<JobVmDetail> getAllVmVersions(String guid);
        void reloadJob(String jobId);
        void resetADSData();
        String getStatistic(String stat);
        bool doesVMHaveCorruption(String guid);
        int getVMCounts(bool justProtected, bool includeTemplates);

        List<String> getVolumeGuids();

        List<ABD> getAllAppliances();
        ABD getApplianceByPool(String poolUUID);
        ABD getApplianceByID(long ID);
        void setAppliance(ABD app);
        void deleteABD(ABD app);

        List<ABDNet> getAllAbdNets();
        List<ABDNet> getAbdNetsByPool(String poolUUID);
        void setAbdNet(ABDNet net);
        void deleteABDNet(ABDNet net);

        List<ABDImage> getAllAbdImages();
        ABDImage getAbdImageByPool(String poolUUID);
        void setAbdImage(ABDImage image);
        void deleteABDImage(ABDImage image, bool alsoNets);

        int checkoutABD(String poolid, long ID);

        List<AuthProfile> getAllAuths();
        void setAuth(AuthProfile ap);
        void deleteAuth(AuthProfile ap);

        void setVmAuthProfile(long vmid, int apID);
        void setVmAccessIP(long vmid, String ip);
    }
    public interface TargetManager{
        List<VMInfo> listTargets(HostServer source);
        List<VMInfo> findTargets(String searcher);
        List<HostServer> listHostsInPool(HostServer source);
        List<StorageRepo> listHostSRs(HostServer source);
        StorageRepo getSRByUUID(String uuid);
        List<vNetwork> listNetworks(HostServer host);

        /// <summary>
        /// populateHostDetails, testConnection and getPoolInfo take the host by ref, so the
        /// implementation may replace the caller's object as well as report through it.
        /// </summary>
        void populateHostDetails(ref HostServer host);
        void updateHostInformation(HostServer host);
        /// <summary>
        /// Unlike updateHostInformation, addNewHost returns a HostServer, which may differ from the
        /// one passed in.
        /// </summary>
        HostServer addNewHost(HostServer host);
        bool testConnection(ref HostServer host);
        XenPool getPoolInfo(ref HostServer host, String uuid);

    }
    public interface VisorInterface
    {
        void performStandardRestore();
        void performCoalesce(int jobID);
        void replicateVM(List<String> driveLetters);
        void performEnhancedBackup();
        void performEnhancedRestore();

        void performFileRestore();

        void performBenchmark(bool quick);
        void abortOperations();
        void scrubOrphanABDs();
        void deployABD(long id);
        void updateABD(long id);
        void deleteABD(long id);
        /// <summary>
        /// Init is the only member taking a VisorOptions; the operation methods take no per-call
        /// options.
        /// </summary>
        void Init(VisorOptions vo);
        String getAccessIP(HostServer h, String guid);
    }

}
