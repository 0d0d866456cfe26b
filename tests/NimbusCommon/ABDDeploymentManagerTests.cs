/*
 * Drives ABDDeploymentManager against a tool executable placed in a temporary product database
 * folder. Each test checks both the results it returns and the ABD image records it leaves in
 * NativeImpl. One test imports an image for pool-1 and then updates every image to a new version.
 * Another shows that a failed import stores nothing, and that an image whose pool has no host
 * reports an error without stopping the others. The last uses a shell script to check large tool
 * output and an error written on standard error.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class ABDDeploymentManagerTests
    {
        /// <summary>The XenTool stand-in (stubs/XenTool) in the base folder, where it finds the DB.</summary>
        public static string XenTool(ProductDb db)
        {
            string exe = Path.Combine(db.BasePath, "XenTool");
            // The copy sits in db.BasePath, so the tool reads the same database that NativeImpl
            // opens.
            File.Copy(Path.Combine(StandIn.RepoRoot, "stubs", "XenTool", "xentool.py"), exe);
            return exe;
        }

        private static HostServer host(NativeImpl native, string name)
        {
            // The pool ID matches the one the import is given, since an update finds each image's
            // host by its pool.
            var h = new HostServer(0, name, "root", "pw", VirtType.xen, true) { PoolID = "pool-1" };
            native.setHost(ref h);
            return h;
        }

        [Fact]
        public void ImportsTheImageOnItsHostThenUpdatesEveryImage()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                string tool = XenTool(db);
                ABDDeploymentResult r = ABDDeploymentManager.importABDImage(tool, "7.1", host(native, "xen1"), "sr-1", "pool-1", native);
                Assert.True(r.worked, r.error);
                ABDImage image = native.getAbdImageByPool("pool-1");
                Assert.Equal(new[] { "7.1", "sr-1" }, new[] { image.version, image.SRID });
                Assert.Equal(36, image.UUID.Length); // the template the tool imported

                r = ABDDeploymentManager.updateAllABDImages(tool, "7.2", native);
                Assert.True(r.worked, r.error);
                ABDImage updated = native.getAbdImageByPool("pool-1");
                Assert.Equal(new[] { "7.2", "sr-1" }, new[] { updated.version, updated.SRID });
                Assert.Equal(36, updated.UUID.Length);
                // The update replaces the template, so the UUID changes while the SR stays the
                // same.
                Assert.NotEqual(image.UUID, updated.UUID);
            }
        }

        [Fact]
        public void AFailedImportLeavesNoImageAndAnImageWithoutAHostIsNotUpdatedButTheNextIs()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                string tool = XenTool(db);
                var unknown = new HostServer(99, "gone", "root", "pw", VirtType.xen, true);
                ABDDeploymentResult r = ABDDeploymentManager.importABDImage(tool, "7.1", unknown, "sr-1", "pool-1", native);
                Assert.False(r.worked);
                // The error is the tool's own message, trailing newline included.
                Assert.Equal("Host 99 not found\n", r.error);
                Assert.Empty(native.getAllAbdImages());

                // No host is in pool-2, so this image cannot be updated.
                native.setAbdImage(new ABDImage { poolID = "pool-2", version = "7.1" });
                ABDDeploymentManager.importABDImage(tool, "7.1", host(native, "xen1"), "sr-1", "pool-1", native);
                r = ABDDeploymentManager.updateAllABDImages(tool, "7.2", native);
                // The failure is reported, yet pool-1 is still moved to 7.2 below.
                Assert.Equal(new object[] { false, "Could not find host" }, new object[] { r.worked, r.error });
                Assert.Equal("7.2", native.getAbdImageByPool("pool-1").version);
            }
        }

        [Fact]
        public void AToolThatWritesMuchSucceedsAndOneThatFailsOnStandardErrorFails()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                string tool = Path.Combine(db.BasePath, "tool.sh");
                // The script prints 100000 lines on any call, except one whose arguments end in
                // -d, which writes to standard error and exits 1.
                File.WriteAllText(tool, "#!/bin/sh\ncase \"$*\" in *-d) echo \"The image is in use\" >&2; exit 1;; esac\nseq 100000\n");
                Process.Start("chmod", "+x " + tool).WaitForExit();
                Task<ABDDeploymentResult> import = Task.Run(() => ABDDeploymentManager.importABDImage(tool, "7.1", host(native, "xen1"), "sr-1", "pool-1", native));
                // A 30-second wait turns a hang while the tool writes into a failed assertion
                // instead of a stuck test.
                Assert.True(import.Wait(30000));
                Assert.True(import.Result.worked, import.Result.error);

                ABDDeploymentResult r = ABDDeploymentManager.deleteABDImage(tool, "pool-1", 1, native, false, false);
                // The delete call's arguments end in -d, so it takes the script's error branch,
                // and its standard error comes back as the message.
                Assert.Equal(new object[] { false, "The image is in use\n" }, new object[] { r.worked, r.error });
            }
        }
    }
}
