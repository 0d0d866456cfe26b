/*
 * Exercises HTTPTool's upload and download against an HttpListener on a free loopback port. In the
 * upload test, the upload runs inside the product process through db.Run, while a background task
 * answers exactly two requests. In the download test, the server sends one gzip response, and the
 * test checks the written file and the refusal to overwrite it.
 */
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
        /// <summary>
        /// 100000 bytes of i*7 mod 251 (for example, i=40 gives 280 mod 251 = 29). Any lost,
        /// reordered or truncated byte changes the base64 text or the array comparison.
        /// </summary>
        private static readonly byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7 % 251)).ToArray();

        private static HttpListener listen(out string url)
        {
            var listener = new HttpListener();
            // The free port is chosen so that parallel runs do not collide. The trailing slash
            // lets the listener accept every path below it, and url is handed back so that callers
            // can append paths such as import?sr=1.
            listener.Prefixes.Add(url = "http://127.0.0.1:" + StandIn.FreePort() + "/");
            listener.Start();
            return listener;
        }

        /// <summary>The second upload is refused by the server (507: no room for it).</summary>
        [Fact]
        public void FileIsUploadedAsTheBodyOfAPutAndARefusedUploadFails()
        {
            string url;
            using (var db = new ProductDb())
            using (HttpListener server = listen(out url))
            {
                string source = Path.Combine(db.BasePath, "disk.vhd");
                File.WriteAllBytes(source, data);
                Directory.CreateDirectory(Path.Combine(db.BasePath, "logs"));
                // Serves two requests in turn: the first gets 200 and the second gets 507. The
                // task's result describes the first request only.
                Task<string> received = Task.Run(() =>
                {
                    string first = null;
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext c = server.GetContext();
                        var body = new MemoryStream();
                        c.Request.InputStream.CopyTo(body);
                        c.Response.StatusCode = i == 0 ? 200 : 507;
                        c.Response.Close();
                        // The ?? keeps the value from the first pass, so the second request cannot
                        // overwrite the method, raw URL and base64 body already recorded.
                        first = first ?? c.Request.HttpMethod + " " + c.Request.RawUrl + " " + Convert.ToBase64String(body.ToArray());
                    }
                    return first;
                });

                // The call is written as source text because db.Run compiles and runs it in the
                // product process. run is the ref flag that uploadToLocation takes, declared in
                // that script.
                string upload = "NimbusCommon.HTTPTool.uploadToLocation(\"" + url + "import?sr=1\", \"root\", \"pw\", @\"" + source + "\", ref run)";
                // The upload runs twice. The first result is written as is, and the second is
                // caught so its message is appended after "|", which puts both outcomes into one
                // status string.
                string status = db.Run("bool run = true; System.Console.Write(" + upload + "); try { " + upload
                    + "; } catch (System.Exception e) { System.Console.Write(\"|\" + e.Message); }");

                // The first upload printed 200. The 507 on the second one comes out as an
                // exception whose message wraps the web error text.
                Assert.Equal("200|XenServer returned a Web error during upload: The remote server returned an error: (507) Insufficient Storage.", status);
                // The server saw a PUT to the url's path and query, and the body equals the file's
                // bytes exactly.
                Assert.Equal("PUT /import?sr=1 " + Convert.ToBase64String(data), received.Result);
            }
        }

        [Fact]
        public void CompressedDownloadIsWrittenPlainAndNotOverAnExistingFile()
        {
            // A random name in the temp folder makes sure no file exists at the target before the
            // first download.
            string url, target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xva");
            using (HttpListener server = listen(out url))
            {
                Task.Run(() =>
                {
                    HttpListenerContext c = server.GetContext();
                    // The body is sent gzip-compressed with the matching header, so the equality
                    // check at the first download shows that it was written decompressed.
                    c.Response.AddHeader("Content-Encoding", "gzip");
                    using (var zip = new GZipStream(c.Response.OutputStream, CompressionMode.Compress))
                        zip.Write(data, 0, data.Length);
                    c.Response.Close();
                });
                try
                {
                    bool run = true;
                    // The first download creates the target, which holds the plain 100000 bytes.
                    HTTPTool.downloadToLocation(url + "export?uuid=vm-1", "root", "pw", target, null, ref run);
                    Assert.Equal(data, File.ReadAllBytes(target));
                    // A second download to the same target throws with this message instead of
                    // replacing the file.
                    Assert.Equal("Failed to download: Target file already exists.",
                        Assert.Throws<Exception>(() => HTTPTool.downloadToLocation(url + "export?uuid=vm-1", "root", "pw", target, null, ref run)).Message);
                }
                finally
                {
                    // Removes the downloaded file whether or not the asserts passed.
                    File.Delete(target);
                }
            }
        }
    }
}
