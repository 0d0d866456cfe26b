using System;
using System.Collections.Generic;
using NimbusCommon;
using TalriRen.HyperV;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>HyperVTool's jobs that need no agent tools on the machines.</summary>
    [Collection(WmiSamples.Name)]
    public class HyperVToolTests
    {
        const string Db01 = "B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E";

        [Fact]
        public void ARunningMachinesAccessAddressIsItsGuestsIPv4()
        {
            WmiSamples.Use(WmiSamples.Folder);
            HostServer hv1 = new HostServer(1, "hv1", "administrator", "pw", VirtType.HyperV, true);
            Assert.Equal("127.0.0.1", new HyperVTool().getAccessIP(hv1, "6A1C5B9E-3F2D-4E8A-9B7C-1D2E3F4A5B6C"));
            Assert.Equal("Q-Hybrid unavailable, VM is not online.",
                Assert.Throws<Exception>(() => new HyperVTool().getAccessIP(hv1, "B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E")).Message);
            // A VM on a 2012 R2 host (the v2 namespace).
            HostServer hv2 = new HostServer(1, "hv2", "administrator", "pw", VirtType.HyperV, true);
            Assert.Equal("127.0.0.1", new HyperVTool().getAccessIP(hv2, "C3E5A7B9-2D4F-4B6A-9C8E-0F1A2B3C4D5E"));
        }

        /// <summary>A job on VM db01 of the given host, as its caller sets it up.</summary>
        static VisorInterface Tool(NativeImpl native, string host, JobType type, Dictionary<string, string> settings = null)
        {
            var vo = new VisorOptions(settings ?? new Dictionary<string, string> { { "dataStoreShare", "/tmp/ds" } },
                new global::NimbusCommon.Job { JobId = "7", JobType = type, JobOptions = "" }, native, null,
                new JobVmDetail { VmId = 42, Uuid = Db01, Name = "db01" }, new HostServer(1, host, "administrator", "pw", VirtType.HyperV, true),
                new RestoreOptions(), null, null);
            VisorInterface tool = new HyperVTool();
            tool.Init(vo);
            return tool;
        }

        /// <summary>
        /// A job needs a data store. A VM that is not on its host is looked for on the licensed
        /// Hyper-V hosts only: no key licenses hv1 here, so db01 is not found. A guest backup needs the
        /// VM running, a restore the metadata of a backup; a Hyper-V host does no XVA restore.
        /// </summary>
        [Fact]
        public void JobsStopWhereTheirDataStoreVmOrBackupIsNotThere()
        {
            WmiSamples.Use(WmiSamples.Folder);
            using (var db = new ProductDb())
            {
                db.Exec("INSERT INTO host (hostID, hostName, virtType, username, password, uuid) VALUES (1, 'hv1', 3, 'administrator', 'pw', 'hv1-uuid')");
                var native = new NativeImpl(db.BasePath);
                HVTException noStore = Assert.Throws<HVTException>(() => Tool(native, "hv1", JobType.BACKUP, new Dictionary<string, string>()));
                Assert.Equal(HVTException.BAD_ARGS + " Initialization Failure", noStore.ErrorClass + " " + noStore.Message);

                Assert.Equal("Unable to find VM with GUID: " + Db01,
                    Assert.Throws<Exception>(() => Tool(native, "hv2", JobType.BACKUP).performEnhancedBackup()).Message);
                Assert.Equal("warning VM was not found on the expected host.  Searching for VM.",
                    string.Join("|", native.jobEntriesByJob(new global::NimbusCommon.Job { JobId = "7" }).ConvertAll(e => e.Status + " " + e.Description)));

                Assert.Equal("Backup unavailable, VM is not online.",
                    Assert.Throws<Exception>(() => Tool(native, "hv1", JobType.QUORUMHYBRIDBACKUP).performEnhancedBackup()).Message);
                Assert.StartsWith("Failed to load metadata from database.",
                    Assert.Throws<Exception>(() => Tool(native, "hv1", JobType.restore).performEnhancedRestore()).Message);
                Assert.Equal("Hyper V Hosts Do Not Support XVA Restore",
                    Assert.Throws<HVTException>(() => Tool(native, "hv1", JobType.restore).performStandardRestore()).Message);
            }
        }
    }
}
