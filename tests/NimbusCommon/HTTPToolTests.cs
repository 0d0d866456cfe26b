using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>Uploads and downloads against a plain HTTP server on 127.0.0.1 (HttpListener).</summary>
    public class HTTPToolTests
    {
        private static readonly byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7 % 251)).ToArray();

        private static HttpListener listen(out string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url = "http://127.0.0.1:" + StandIn.FreePort() + "/");
            listener.Start();
            return listener;
        }

        [Fact]
        public void FileIsUploadedAsTheBodyOfAPut()
        {
            string url;
            using (var db = new ProductDb())
            using (HttpListener server = listen(out url))
            {
                string source = Path.Combine(db.BasePath, "disk.vhd");
                File.WriteAllBytes(source, data);
                Task<string> received = Task.Run(() =>
                {
                    HttpListenerContext c = server.GetContext();
                    var body = new MemoryStream();
                    c.Request.InputStream.CopyTo(body);
                    c.Response.Close();
                    return c.Request.HttpMethod + " " + c.Request.RawUrl + " " + Convert.ToBase64String(body.ToArray());
                });

                string status = db.Run("bool run = true; System.Console.Write(NimbusCommon.HTTPTool.uploadToLocation(\"" + url
                    + "import?sr=1\", \"root\", \"pw\", @\"" + source + "\", ref run));");

                Assert.Equal("200", status);
                Assert.Equal("PUT /import?sr=1 " + Convert.ToBase64String(data), received.Result);
            }
        }

        [Fact]
        public void CompressedDownloadIsWrittenPlainAndNotOverAnExistingFile()
        {
            string url, target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xva");
            using (HttpListener server = listen(out url))
            {
                Task.Run(() =>
                {
                    HttpListenerContext c = server.GetContext();
                    c.Response.AddHeader("Content-Encoding", "gzip");
                    using (var zip = new GZipStream(c.Response.OutputStream, CompressionMode.Compress))
                        zip.Write(data, 0, data.Length);
                    c.Response.Close();
                });
                try
                {
                    bool run = true;
                    HTTPTool.downloadToLocation(url + "export?uuid=vm-1", "root", "pw", target, null, ref run);
                    Assert.Equal(data, File.ReadAllBytes(target));
                    Assert.Equal("Failed to download: Target file already exists.",
                        Assert.Throws<Exception>(() => HTTPTool.downloadToLocation(url + "export?uuid=vm-1", "root", "pw", target, null, ref run)).Message);
                }
                finally
                {
                    File.Delete(target);
                }
            }
        }
    }
}
