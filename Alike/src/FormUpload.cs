/*
 * Builds a multipart/form-data request body in memory and POSTs it over HTTP.
 * MultipartFormDataPost makes a fresh boundary. GetMultipartFormData turns each dictionary entry
 * into a part delimited by that boundary. PostForm then sends the finished bytes with a matching
 * Content-Type header and returns the response. Values that are FileParameter objects become file
 * parts carrying raw bytes, and every other value is written as text through string.Format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Alike
{
    public static class FormUpload
    {
        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters, IWebProxy prox)
        {
            // The N format gives the Guid's 32 hex digits without hyphens, so each call gets a new
            // boundary that is unlikely to occur inside the payload.
            string formDataBoundary = String.Format("----------{0:N}", Guid.NewGuid());
            // The same boundary string must appear both in this header and in the body, because
            // the receiver splits the parts by it.
            string contentType = "multipart/form-data; boundary=" + formDataBoundary;

            byte[] formData = GetMultipartFormData(postParameters, formDataBoundary);

            return PostForm(postUrl, userAgent, contentType, formData, prox);
        }

        private static HttpWebResponse PostForm(string postUrl, string userAgent, string contentType, byte[] formData, IWebProxy prox)
        {
            // For a scheme that does not produce an HttpWebRequest, the as-cast yields null, which
            // is turned into an exception below.
            HttpWebRequest request = WebRequest.Create(postUrl) as HttpWebRequest;

            if (request == null)
            {
                throw new NullReferenceException("request is not a http request");
            }

            request.Proxy = prox;

            // Set up the request properties.
            request.Method = "POST";
            request.ContentType = contentType;
            request.UserAgent = userAgent;
            // A new, empty container for each request means no cookies are sent, while cookies set
            // by the response can still be collected.
            request.CookieContainer = new CookieContainer();
            // The body is fully built beforehand, so its exact length is known and must be set
            // before GetRequestStream is called.
            request.ContentLength = formData.Length;

            // Send the form data to the request.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(formData, 0, formData.Length);
                requestStream.Close();
            }

            // GetResponse throws WebException for error statuses such as 404 or 500, so the caller
            // only receives responses it does not treat as errors.
            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Every header and text value is written as UTF-8, so non-ASCII names or values become
        /// multibyte sequences.
        /// </summary>
        private static readonly Encoding encoding = Encoding.UTF8;

        private static byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
        {
            Stream formDataStream = new System.IO.MemoryStream();
            // CRLF is written before each part after the first, not after each part, so the last
            // part's content is closed by the footer's leading CRLF instead.
            bool needsCRLF = false;

            foreach (var param in postParameters)
            {
                // Add a CRLF to allow multiple parameters to be added.
                // Skip it on the first parameter, add it to subsequent parameters.
                if (needsCRLF)
                {
                    formDataStream.Write(encoding.GetBytes("\r\n"), 0, encoding.GetByteCount("\r\n"));
                }

                needsCRLF = true;

                if (param.Value is FileParameter)
                {
                    // The header ends with a blank line and the raw bytes follow it directly. A
                    // null FileName falls back to the field name, and a null ContentType falls
                    // back to application/octet-stream.
                    FileParameter fileToUpload = (FileParameter)param.Value;

                    // Add just the first part of this param, since we will write the file data directly to the Stream
                    string header = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\";\r\nContent-Type: {3}\r\n\r\n",
                        boundary,
                        param.Key,
                        fileToUpload.FileName ?? param.Key,
                        fileToUpload.ContentType ?? "application/octet-stream");

                    formDataStream.Write(encoding.GetBytes(header), 0, encoding.GetByteCount(header));

                    // Write the file data directly to the Stream, rather than serializing it to a string.
                    formDataStream.Write(fileToUpload.File, 0, fileToUpload.File.Length);
                }
                else
                {
                    // The value is formatted through string.Format, so a null value gives an empty
                    // body. Example: key licenseReport with value "true" gives the boundary line,
                    // the Content-Disposition line, a blank line, then true.
                    string postData = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}",
                        boundary,
                        param.Key,
                        param.Value);
                    formDataStream.Write(encoding.GetBytes(postData), 0, encoding.GetByteCount(postData));
                }
            }

            // Add the end of the request.  Start with a newline
            string footer = "\r\n--" + boundary + "--\r\n";
            // The closing delimiter is the boundary followed by --. With an empty dictionary, the
            // body is only this footer.
            formDataStream.Write(encoding.GetBytes(footer), 0, encoding.GetByteCount(footer));

            // Dump the Stream into a byte[]
            formDataStream.Position = 0;
            byte[] formData = new byte[formDataStream.Length];
            // A single Read is enough here, because a MemoryStream returns every remaining byte it
            // is asked for.
            formDataStream.Read(formData, 0, formData.Length);
            formDataStream.Close();

            return formData;
        }



        /// <summary>
        /// Holds one file part: the bytes to send, plus an optional file name and content type.
        /// Null strings are replaced with defaults when the body is built.
        /// </summary>
        public class FileParameter
        {
            private byte[] file;
            public byte[] File
            {
                get { return file; }
                set { file = value; }
            }
            private string fileName;
            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }
            private string contentType;
            public string ContentType
            {
                get { return contentType; }
                set { contentType = value; }
            }
            /// <summary>
            /// The shorter constructors chain down to the three-argument one, passing null for the
            /// missing name and type.
            /// </summary>
            public FileParameter(byte[] file) : this(file, null) { }
            public FileParameter(byte[] file, string filename) : this(file, filename, null) { }
            public FileParameter(byte[] file, string filename, string contenttype)
            {
                File = file;
                FileName = filename;
                ContentType = contenttype;
            }
        }
    }
}
