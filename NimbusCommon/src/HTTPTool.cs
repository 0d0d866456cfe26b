/*
 * Sends and fetches files over HTTP, and opens links in a browser. uploadToLocation checks and
 * opens a local file, then passes the stream and its length to uploadStreamToLocation. That method
 * sends the data as one unbuffered PUT and logs the result or error to logs\xentool.log beside the
 * entry assembly. downloadToLocation writes a URL's body into a new file, decompressing gzip or
 * deflate as it arrives. It stops at end of stream, when keepRunning turns false, or when free
 * disk space runs low. Failures reach the caller as plain Exception objects that carry the inner
 * message.
 */
using System;
using System.IO;
using System.Net;

namespace NimbusCommon
{
    public class HTTPTool
    {
        /// <summary>
        /// Launches the users default browser and points it at sUrl
        /// </summary>
        /// <param name="sUrl"></param>
        /// <returns></returns>
        public static void OpenLinkInBrowser( string sUrl )
        {
            try
            {
                System.Diagnostics.Process.Start( sUrl );
            }
            catch( Exception ex )
            {
                // A Win32Exception from the shell start is swallowed and nothing more is tried.
                // Any other exception falls back to starting IExplore.exe with the URL, and a
                // failure there goes on to the caller.
                if( ex.GetType().ToString() != "System.ComponentModel.Win32Exception" )
                {
                    //fall back to Internet Explorer
                    try
                    {
                        //Make ourselves a startInfo struct
                        System.Diagnostics.ProcessStartInfo PSI = new System.Diagnostics.ProcessStartInfo( "IExplore.exe", sUrl );
                        //Create a new process
                        System.Diagnostics.Process.Start( PSI );
                    }
                    catch( Exception ex2 )
                    {
                        throw ex2;
                    }
                }
            }
        }

        /// <summary>
        /// A missing file throws before any request is made. The length read here becomes the
        /// request's Content-Length, so the file must not change size while it is sent. The using
        /// block disposes the file stream even when the upload throws.
        /// </summary>
        public static string uploadToLocation(String url, String user, String pass, String sourceFile, ref bool keepRunning)
        {
            if (!System.IO.File.Exists(sourceFile))
            {
                throw new Exception("Failed to import: Source file does not exist. " + sourceFile);
            }

            System.IO.FileInfo fi = new System.IO.FileInfo(sourceFile);
            long streamSize = fi.Length;
            string status = "500";

            using (FileStream sourceStream = new FileStream(sourceFile, FileMode.Open))
            {
                status = uploadStreamToLocation(url, user, pass, sourceStream, streamSize, ref keepRunning);
            }

            return status;
        }

        /// <summary>
        /// Sends the stream as one HTTP PUT body of exactly streamSize bytes and returns the status
        /// the server answers; a refused or failed upload throws.
        /// </summary>
        public static string uploadStreamToLocation(String url, String user, String pass, Stream sourceStream, long streamSize, ref bool keepRunning)
        {
            string status = "200";

            if (url == null)
            {
                throw new WebException("empty url");
            }

            long bytesSent = 0;
            Stream stream = null;
            Stream httpstream = null;
            System.Net.HttpWebResponse response = null;

            System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            // Each log write opens the file with StreamWriter's default overwrite mode, so the log
            // holds only the latest message.
            string thisbase = System.IO.Path.GetDirectoryName(entryAssembly.Location);

            try
            {
                System.Net.HttpWebRequest post = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                post.Proxy = null; // don't use one 
                post.KeepAlive = true;
                // A fresh GUID as the connection group keeps this request's keep-alive connection
                // from being shared with other requests.
                post.ConnectionGroupName = Guid.NewGuid().ToString();
                // This is a process-wide ServicePointManager setting, so it affects every HTTP
                // connection opened afterwards, not just this upload.
                System.Net.ServicePointManager.MaxServicePointIdleTime = 10000; // 10 seconds

                post.Method = "PUT";
                post.UserAgent = "Brinodor Software Agent";
                post.Timeout = 1000*60*60*24; // 24 hour connection timeout
                // Timeout covers GetRequestStream and GetResponse, while ReadWriteTimeout bounds
                // each single write. A slow but steady upload can therefore run past 90 minutes in
                // total.
                post.ReadWriteTimeout = 90 * 60 * 1000; // 90 minutes to send one block

                post.Accept = "*/*";
                // With buffering off and ContentLength set, bytes go to the network as they are
                // written instead of being held in memory. HttpWebRequest rejects writing more
                // than ContentLength and fails the close after fewer, so the source must supply
                // exactly streamSize bytes from its current position.
                post.AllowWriteStreamBuffering = false;
                post.ContentLength = streamSize;

                stream = post.GetRequestStream();

                // Write out our data
                BinaryWriter binwriter = new BinaryWriter(stream);
                BinaryReader binreader = new BinaryReader(sourceStream);
                int r = 0;
                long written = 0;
                int streambufsize = 8096;
                byte[] transbuf = new byte[streambufsize];
    
                //file upload loop
                while ((r = binreader.Read(transbuf, 0, streambufsize)) != 0)
                {
                    written += r;
                    binwriter.Write(transbuf, 0, r);
                }

                // Closing the BinaryReader also closes sourceStream, so the caller's stream cannot
                // be read after this call.
                binreader.Close();
                stream.Close();

                // The server's answer: a refused or failed upload throws here.
                response = post.GetResponse() as System.Net.HttpWebResponse;
                // A success such as 200 becomes the text "200". Error statuses never get here,
                // because GetResponse throws a WebException for them.
                status = ((int)response.StatusCode).ToString();

                // A failure to write the completion log is ignored, so a finished upload still
                // returns its status.
                try
                {
                    using (StreamWriter logfile = new System.IO.StreamWriter(thisbase + "\\logs\\xentool.log"))
                    {
                        logfile.WriteLine("Completed.  Wrote:" + written + " bytes");
                    }
                }
                catch
                { }
            }
            catch (WebException webExc)
            {
                // Each handler logs the message, stack trace and inner exception, then throws a
                // new Exception that carries only the original message text.
                using (StreamWriter logfile = new System.IO.StreamWriter(thisbase + "\\logs\\xentool.log"))
                {
                    logfile.WriteLine(webExc.Message);
                    logfile.WriteLine(webExc.StackTrace);
                    logfile.WriteLine(webExc.InnerException);
                }
                throw new System.Exception("XenServer returned a Web error during upload: " + webExc.Message);
            }
            catch (System.IO.IOException ioExc)
            {
                using (StreamWriter logfile = new System.IO.StreamWriter(thisbase + "\\logs\\xentool.log"))
                {
                    logfile.WriteLine(ioExc.Message);
                    logfile.WriteLine(ioExc.StackTrace);
                    logfile.WriteLine(ioExc.InnerException);
                }
                throw new System.Exception("XenServer dropped the connection (I/O).  Please check the xensource.log for more information." + ioExc.Message);
            }
            catch (Exception ex)
            {
                using (StreamWriter logfile = new System.IO.StreamWriter(thisbase + "\\logs\\xentool.log"))
                {
                    logfile.WriteLine(ex.Message);
                    logfile.WriteLine(ex.StackTrace);
                    logfile.WriteLine(ex.InnerException);
                }
                throw new System.Exception("XenServer returned error " + bytesSent + "/" + streamSize + "  bytes thru, with message: " + ex.Message);
            }
            finally
            {
                if (response != null)
                    response.Close();

                if (stream != null)
                    stream.Close();

                if (httpstream != null)
                    httpstream.Close();
            }

            return status;
        }

        /// <summary>
        /// user and pass are sent as network credentials, and a null proxy means a direct
        /// connection.
        /// </summary>
        public static void downloadToLocation(String url, String user, String pass, 
            String targetFile, IWebProxy proxy, ref bool keepRunning)
        {
            if (url == null)
            {
                throw new WebException("empty url");
            }
            // The FileMode.CreateNew open below also fails if the file appears after this check,
            // and that failure surfaces as an IOException.
            if (File.Exists(targetFile))
            {
                throw new Exception("Failed to download: Target file already exists.");
            }

            long bytesThru = 0;
            long total = 0;

            Stream httpstream = null;
            Stream stream = null;
            System.Net.HttpWebResponse response = null;

            try
            {
                stream = new FileStream(targetFile, FileMode.CreateNew);

                System.Net.HttpWebRequest httpwebrequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                httpwebrequest.KeepAlive = true;
                // Gzip and deflate are offered here. Below, the response stream is wrapped in the
                // matching decompressor, chosen by the Content-Encoding header.
                httpwebrequest.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
                httpwebrequest.Proxy = proxy;
                httpwebrequest.UserAgent = "Brinodor Software Agent";
                httpwebrequest.Timeout = 10 * 60 * 1000; // 10 minutes
                httpwebrequest.ReadWriteTimeout = 90 * 60 * 1000; // 90 minutes
                httpwebrequest.Credentials = new System.Net.NetworkCredential(user, pass);

                response = httpwebrequest.GetResponse() as System.Net.HttpWebResponse;

                // Free space is read once here and then estimated by subtracting each chunk
                // written. A real reading is taken every 1000 chunks, which is at most 4,096,000
                // bytes with the 4096-byte buffer.
                long freeSpace = DiskUtil.getFreeSpace(System.IO.Path.GetDirectoryName(targetFile));
                // 10 * 1024 * 1024 = 10,485,760 bytes; the download aborts once the estimate
                // reaches this floor.
                int minFree = 10 * 1024 * 1024;

                httpstream = response.GetResponseStream();
                if (response.ContentEncoding.ToLower().Contains("gzip"))
                {
                    httpstream = new System.IO.Compression.GZipStream(httpstream, System.IO.Compression.CompressionMode.Decompress);
                }
                else if (response.ContentEncoding.ToLower().Contains("deflate"))
                {
                    httpstream = new System.IO.Compression.DeflateStream(httpstream, System.IO.Compression.CompressionMode.Decompress);
                }

                int streambufsize = 4096;
                byte[] readBytes = new byte[streambufsize];

                int r = 0;
                int iter = 0;

                //file download loop
                while ((r = httpstream.Read(readBytes, 0, streambufsize)) > 0 && keepRunning)
                {
                    // Each pass reads first and only then tests keepRunning, which is passed by
                    // ref and so is the caller's own variable. Setting it false ends the loop
                    // without error and drops the chunk just read. Whatever was already written
                    // stays in the file.
                    stream.Write(readBytes, 0, r);
                    bytesThru += r;

                    freeSpace -= r;

                    iter++;
                    if (iter >= 1000)
                    {
                        // only check free space periodically
                        freeSpace = DiskUtil.getFreeSpace(System.IO.Path.GetDirectoryName(targetFile));
                        iter = 0;
                    }

                    if (freeSpace <= minFree)
                    {
                        // The IOException handler below catches this and rethrows it as an IO
                        // failure message.
                        throw new IOException("Out of temporary space for VM export. Available: " + freeSpace + ", minFree: " + minFree);
                    }
                }
                // end file download loop
            }
            catch (WebException webExc)
            {
                throw new System.Exception("Download failed with Web error: " + webExc.Message + ", inner error:" + webExc.InnerException);
            }
            catch (DirectoryNotFoundException dirP)
            {
                throw new System.Exception("Download directory does not exist! " + dirP.Message);
            }
            catch (IOException ioExc)
            {
                throw new System.Exception("An IO failure occured during download: " + ioExc.Message);
            }
            catch (Exception ex)
            {
                throw new System.Exception("XenServer error " + bytesThru + "/" + total + " completed.  " + ex.Message);
            }
            finally
            {
                // Closing httpstream also closes any decompressor's inner stream. Closing stream
                // flushes and releases the target file, whether it is complete or partial.
                if (response != null)
                    response.Close();

                if (stream != null)
                    stream.Close();

                if (httpstream != null)
                    httpstream.Close();
            }
        }
    }
}
