using System;
using System.ComponentModel;
using System.IO;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class NetBrowserTests
    {
        /// <summary>
        /// Connected to a machine, the browser lists its drives (the shares C$, D$ …; \\phys1\C$ is
        /// the folder /phys1/C$ here, admin$ is no drive) and their folders and files; a machine that
        /// cannot be reached refuses the connection with the network error.
        /// </summary>
        [Fact]
        public void BrowsesTheDrivesOfAMachine()
        {
            string name = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(@"\\phys1\admin$");
            Directory.CreateDirectory(@"\\phys1\C$\" + name);
            File.WriteAllText(@"\\phys1\C$\" + name + @"\boot.ini", "");
            try
            {
                var browser = new NetBrowser();
                browser.connect("phys1", "administrator", "pw");
                Assert.Contains(@"C:\", browser.enumerateDrives());
                Assert.DoesNotContain("/phys1/admin$", browser.enumerateDrives());
                Assert.Contains(name, browser.getRemoteDirs(@"C:\"));
                Assert.Equal(new[] { "boot.ini" }, browser.getRemoteFiles(@"C:\" + name));
                browser.disconnect();
            }
            finally
            {
                Directory.Delete(@"\\phys1\C$\" + name, true);
            }

            var refused = Assert.Throws<Win32Exception>(() => new NetBrowser().connect("no-such-host", "administrator", "pw"));
            Assert.Equal(53, refused.NativeErrorCode);
        }
    }
}
