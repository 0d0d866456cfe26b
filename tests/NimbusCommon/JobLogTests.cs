using System.Collections.Generic;
using System.Text;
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
                Assert.Equal(Interop.N_UIDAO_OK, Interop.connect_db(db.BasePath));
                JLEntry je = MJL.entry(MJL.format(7, 1, 190500008) % "disk full");
                Assert.Equal("Error: disk full", je.getFormattedMessage());
                int eid = 0;
                Interop.saveJobEntryBadEx(7, 0, "copy 50%", ref eid);
                Interop.saveJobEntryBadEx(7, 0, "copy 100%", ref eid);
                Interop.saveJobEntryBad(8, 2, "another job");

                var read = new List<string>();
                int baton = Interop.getJobEntriesByJobId(7);
                long id = 0, timestamp = 0, messageId = 0;
                int status = 0, rc;
                var paramz = new StringBuilder(Interop.STR_LEN);
                while ((rc = Interop.loadJobEntry(baton, Interop.STR_LEN, ref id, ref status, ref timestamp, ref messageId, paramz)) == Interop.N_UIDAO_OK)
                    read.Add(id + "|" + status + "|" + messageId + "|" + paramz);
                Assert.Equal(Interop.N_UIDAO_OBJECTS_EXHUASTED, rc);
                Assert.Equal(Interop.N_UIDAO_OK, Interop.freeBaton(baton));
                Assert.Equal(new[] { je.EntryId + "|1|190500008|disk full", eid + "|0|0|copy 100%" }, read);
            }
        }
    }
}
