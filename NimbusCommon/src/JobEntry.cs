/*
 * Holds one job status entry. It is filled either through its setters or from an IPC message
 * dictionary whose jobStatusUpdate keys carry each field as text.
 */
using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    public class JobEntry
    {
        
        private long entryId;
        private long jobId;              //job this message references
        private long messageId;
        private JobEntryStatus status;
        private long timestamp;
        private String description;


        public long MessageId
        {
            get { return messageId; }
            set { messageId = value; }
        }

        public long EntryId
        {
            get { return entryId; }
            set { entryId = value; }
        }

        public long JobId
        {
            get { return jobId; }
            set { jobId = value; }
        }

        public JobEntryStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        public long Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }


        public JobEntry() { }

        /************************************
         * convert dictionary into job entry*
         * *********************************/
        public JobEntry(Dictionary<String, String> ipcMessage)
        {
            //sql query reset the column names to the corresponding messages
            String jobID = ipcMessage["jobStatusUpdate"];
            // Every key must be present, or the Dictionary indexer throws KeyNotFoundException. A
            // numeric field whose text is not a number makes Parse throw FormatException.
            String entryIDStr = ipcMessage["jobStatusUpdateEntryID"];
            String messageIDStr = ipcMessage["jobStatusUpdateMessageID"];
            String timestamp = ipcMessage["jobStatusUpdateTimestamp"];
            String status = ipcMessage["jobStatusUpdateStatus"];
            String description = ipcMessage["jobStatusUpdateDescription"];

            this.EntryId = long.Parse(entryIDStr);
            // The int is cast without a range check, so a number with no named JobEntryStatus
            // member is still stored.
            this.Status = (JobEntryStatus)int.Parse(status);
            this.Description = description;
            this.MessageId = long.Parse(messageIDStr);
            this.JobId = long.Parse(jobID);
            // The text is parsed as a long and passed to MiscUtil.fromEpoch. The DateTime that
            // comes back is stored as a UTC Windows file time through ToFileTimeUtc, not as the
            // original number.
            this.Timestamp = MiscUtil.fromEpoch(long.Parse(timestamp)).ToFileTimeUtc();
                
        }
    }
}
