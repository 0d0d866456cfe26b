/*
 * Checks GfsInterop against a fresh product database. It stores policy lists under tag names,
 * binds a tag to a schedule key, and then removes a tag. The shared instance must be connected to
 * the database folder before any other call.
 */
using System.Collections.Generic;
using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class GfsInteropTests
    {
        [Fact]
        public void TagsPoliciesAndScheduleTagsRoundTripAndADeletedTagIsGone()
        {
            using (var db = new ProductDb())
            {
                GfsInterop gfs = GfsInterop.Instance;
                // Points the shared Instance at this test's database; the tag calls below depend
                // on this connection.
                gfs.connect(db.BasePath);
                var policies = new List<GfsPolicy>
                {
                    new GfsPolicy { Policy = Gfs.gfsDaily, Versions = 7, Cardinality = 1 },
                    new GfsPolicy { Policy = Gfs.gfsMonthly, Versions = 12, Cardinality = 2 }
                };
                gfs.setPoliciesForTag(policies, "gold");
                // silver gets only the daily policy, so two tags exist and gold's policies can be
                // told apart from silver's.
                gfs.setPoliciesForTag(policies.Take(1).ToList(), "silver");
                gfs.setTagForSchedule(4, 0, "site-1", "gold");

                Assert.Equal(new[] { "gold", "silver" }, gfs.listTags());
                Assert.Equal(new[] { "gfsDaily/7/1", "gfsMonthly/12/2" },
                    gfs.getPoliciesForTag("gold").Select(p => p.Policy + "/" + p.Versions + "/" + p.Cardinality));
                Assert.Equal("gold", gfs.getTagForSchedule(4, 0, "site-1"));
                // A key that differs from the saved one only in its third part has no tag and
                // yields null.
                Assert.Null(gfs.getTagForSchedule(4, 0, "site-2"));

                // Deleting gold removes it from the tag list and drops its policies, while silver
                // stays listed.
                gfs.deleteTag("gold");
                Assert.Equal(new[] { "silver" }, gfs.listTags());
                Assert.Empty(gfs.getPoliciesForTag("gold"));
            }
        }
    }
}
