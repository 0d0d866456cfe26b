/*
 * Holds the settings, progress and size figures of one job as read/write properties over private
 * fields, plus two methods that turn the numeric status and stage into display text. The fields
 * start at fixed defaults: a backup job, ids of "-1", a target path of c:\temp and an empty VM
 * dictionary. A new instance can therefore be read before anything is assigned. No setter checks
 * its value, and the only property that reads another field is IsOffsite, which reads ActiveState.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NimbusCommon
{
    public class Job
    {
        #region member variables
        private JobType jobType = JobType.backup;
        /// <summary>
        /// The string "-1" is the starting id for both the job and its schedule until a caller
        /// assigns one.
        /// </summary>
        private string jobId = "-1";
        private string scheduleId = "-1";
        private string name;
        /// <summary>
        /// A verbatim string, so the backslash is literal.
        /// </summary>
        private string targetPath = @"c:\temp";
        private string jobOptions;
        private string restoreOptions;
        private long beginTime;
        private long endTime;
        /// <summary>
        /// Status and stage are stored as plain ints rather than JobStatus and JobStage, so the
        /// string methods below cast each enum member to int before comparing.
        /// </summary>
        private int status;
        private int stage;
        /// <summary>
        /// Created empty so that VmDetails returns a dictionary on a new Job; the VmDetails setter
        /// replaces this whole instance with whatever dictionary reference the caller passes.
        /// </summary>
        private Dictionary<string, JobVmDetail> vmVersions = new Dictionary<string, JobVmDetail>();
        /// <summary>
        /// Treated as bit flags: IsOffsite tests only the bit with value 2, so other bits can
        /// change without affecting that result.
        /// </summary>
        private int activeState = 0;
        #endregion
        #region constructors
        public Job()
        {
        }
        #endregion
        #region properties

        public int ActiveState
        {
            get { return activeState; }
            set { activeState = value; }
        }
        public string RestoreOptions
        {
            get { return restoreOptions; }
            set { restoreOptions = value; }
        }

        public bool IsOffsite
        {
            // For example, ActiveState 2 or 3 (binary 10 or 11) gives true, while 0 or 1 gives
            // false.
            get { return ((activeState & 2) != 0); }
        }

        public string JobOptions
        {
            get { return jobOptions; }
            set { jobOptions = value; }
        }

        public string TargetPath
        {
            get { return targetPath; }
            set { targetPath = value; }
        }

        public Dictionary<string, JobVmDetail> VmDetails
        {
            get { return vmVersions; }
            set { vmVersions = value; }
        }

        public string ScheduleId
        {
            get { return scheduleId; }
            set { scheduleId = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string JobId
        {
            get { return jobId; }
            set { jobId = value; }
        }

        public JobType JobType
        {
            get { return jobType; }
            set { jobType = value; }
        }

        public long BeginTime
        {
            get { return beginTime; }
            set { beginTime = value; }
        }

        public long EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        private string rezId;
        public string RezId
        {
            get { return rezId; }
            set { rezId = value; }
        }

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        private long originalSize;
        public long OriginalSize
        {
            get { return originalSize; }
            set { originalSize = value; }
        }

        private long imageSize;
        public long ImageSize
        {
            get { return imageSize; }
            set { imageSize = value; }
        }

        private long wireSize;
        public long WireSize
        {
            get { return wireSize; }
            set { wireSize = value; }
        }

        public int Stage
        {
            get { return stage; }
            set { stage = value; }
        }
        #endregion
        #region methods
        /// <summary>
        /// Compares the raw status int against each JobStatus member cast to int. Any number that
        /// matches none of them yields "N/A", so Status can hold values the enum does not name
        /// without throwing.
        /// </summary>
        public string getStatusString()
        {
            switch (status)
            {
                case (int)JobStatus.pending:
                    return "Pending";
                case (int)JobStatus.paused:
                    return "Paused";
                case (int)JobStatus.active:
                    return "Active";
                case (int)JobStatus.activeWithErrors:
                    return "Active with errors";
                case (int)JobStatus.errored:
                    return "Errored";
                case (int)JobStatus.cancelled:
                    return "Cancelled";
                case (int)JobStatus.complete:
                    return "Complete";
                case (int)JobStatus.failed:
                    return "Failed";
                default:
                    return "N/A";
            }
        }

        /// <summary>
        /// Unlike getStatusString, this has no separate fallback text: jobStageFinished shares the
        /// default branch, so an unrecognised stage number also reads "Finished".
        /// </summary>
        public string getStageString()
        {
            switch (stage)
            {
                case (int)JobStage.jobStageInitial:
                    return "Initial";
                case (int)JobStage.jobStageMunging:
                    return "Munging";
                case (int)JobStage.jobStageVaulting:
                    return "Vaulting";
                case (int)JobStage.jobStageVaultComplete:
                    return "Vault Complete";
                case (int)JobStage.jobStageFinished:
                default:
                    return "Finished";
            }
        }
        #endregion
    }
}
