/*
 * Saves job log entries for jobs 7 and 8 through both the MJL entry builder and the Interop save
 * calls. It rewrites one entry by its id, deletes another, and then reads back the entries of job
 * 7 only, in order, through NativeImpl.
 */
using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class JobLogTests
    {
        [Fact]
        public void EntriesAreSavedRewrittenByIdAndReadBack()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                // The % operator attaches "disk full" to an entry for job 7 with status 1; its
                // formatted text gets the "Error: " prefix.
                JLEntry je = MJL.entry(MJL.format(7, 1, 190500008) % "disk full");
                Assert.Equal("Error: disk full", je.getFormattedMessage());
                int eid = 0, gone = 0;
                // eid starts at 0 and receives the new entry's id. The next call passes that id
                // back, so "copy 100%" replaces "copy 50%" instead of adding a row.
                Interop.saveJobEntryBadEx(7, 0, "copy 50%", ref eid);
                Interop.saveJobEntryBadEx(7, 0, "copy 100%", ref eid);
                // This entry is deleted at once through its returned id, and job 8's entry is
                // excluded by the job filter, so neither is read back.
                Interop.saveJobEntryBadEx(7, 2, "dropped", ref gone);
                Interop.saveJobEntryBad(8, 2, "another job");
                native.deleteJobLogEntry(gone);

                var read = native.jobEntriesByJob(new Job { JobId = "7" })
                    .Select(e => e.EntryId + "|" + e.JobId + "|" + e.Status + "|" + e.MessageId + "|" + e.Description);
                // Entries come back in save order; status 1 reads as failed and status 0 as ok,
                // and the message id of the rewritten entry is 0.
                Assert.Equal(new[] { je.EntryId + "|7|failed|190500008|disk full", eid + "|7|ok|0|copy 100%" }, read);
            }
        }
    }
}
