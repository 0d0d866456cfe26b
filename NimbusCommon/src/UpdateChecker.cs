/*
 * Talks to a version-check web service by HTTP GET, passing query values through
 * webCrypt.getWebKey. Every request carries an install token built from getInstallID plus a random
 * number, and goes through the proxy chosen by getProxySettings. submitStats and
 * submitUninstallNotice only send and discard the reply. getCurrentAppVersion parses an XML reply
 * for the latest version, a download link and invalid license IDs, while getCurrentABDVersion
 * reads a plain number.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace NimbusCommon
{
    public static  class UpdateChecker
    {
        static string baseUrl = "https://www.vendor.example/checkVersion.php";

        public static void submitStats(AlikeStats stats, int curVersion) {
            
            // encrypt an install string
            string pw = "WEB_KEY_PLACEHOLDER";
            // Seeding with the clock tick count makes the appended number, and so the encoded
            // install token, change between calls.
            Random foo = new Random((int)DateTime.Now.Ticks);
            string installStr = getInstallID() + "|" + foo.Next();
            string insStr = NimbusCommon.webCrypt.getWebKey(installStr, pw);
 
            string hns = webCrypt.getWebKey(Environment.MachineName,pw);

            string webString = baseUrl + "?prod=alike&v=" + curVersion + "&o="+hns;
            webString += "&i=" + insStr;

			// STATS
            string statString = webCrypt.getWebKey(stats.getString(),pw);
 			webString += "&s=" + statString;
            webString += "&n=1";
			// There is no try block here, so a network or HTTP error propagates to the caller; the
			// response is opened and closed without being read.
			HttpWebRequest webRequest = WebRequest.Create(webString) as HttpWebRequest;
            
            webRequest.Proxy = getProxySettings();

            XmlTextReader reader = new XmlTextReader(webRequest.GetResponse().GetResponseStream());
            reader.Close();
        }

        static System.Net.Security.RemoteCertificateValidationCallback foo;

        //produce a list of invalidated license ids
        public static List<int> getCurrentAppVersion(ref string url, ref int curVersion, List<int> uids)
        {
            string pw = "WEB_KEY_PLACEHOLDER";
            List<int> leases = new List<int>();
            try
            {
                

                //craft a list of anonymous license IDs
                string uidString = "";
               

                // Joins the IDs with commas, so 4, 7 and 9 become 4,7,9; the k parameter is added
                // only when the list is not empty.
                foreach (int i in uids)
                {
                    if (uidString != "")
                        uidString += ",";

                    uidString += i.ToString();
                }
 
                   //add our little secret
                    Random foo = new Random((int)DateTime.Now.Ticks);
                    string installStr = getInstallID() + "|" + foo.Next();

                    string insStr = NimbusCommon.webCrypt.getWebKey(installStr, pw);

                    //add our little secret to the machine name
                    string hns = webCrypt.getWebKey(Environment.MachineName, pw);
                    
                    // curVersion is sent as the caller's version and is later overwritten by the
                    // version in the reply.
                    string webString = baseUrl + "?prod=alike&v=" + curVersion + "&o=" + hns;
                    if (uids.Count > 0)
                        webString += "&k=" + webCrypt.getWebKey(uidString, pw);

                    webString += "&i=" + insStr;


                HttpWebRequest webRequest = WebRequest.Create(webString) as HttpWebRequest;

                webRequest.Proxy = getProxySettings();

                XmlTextReader reader = new XmlTextReader(webRequest.GetResponse().GetResponseStream());
                // Prohibits DTD processing and disables resolving external resources while reading
                // the reply.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                reader.MoveToContent();
                string currentNodeName = "";

                // Only a reply whose root element has the expected name is read. Each text node is
                // routed by the name of the most recent element start.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Alike")
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            currentNodeName = reader.Name;
                            continue;
                        }
                        else if (reader.NodeType == XmlNodeType.Text && reader.HasValue)
                        {
                            switch (currentNodeName)
                            {
                                case "version":
                                    // Convert.ToInt32 throws on a non-numeric version, which ends
                                    // parsing through the catch below while keeping any values
                                    // already set.
                                    curVersion = Convert.ToInt32(reader.Value);

                                    break;
                                case "url":
                                    url = reader.Value;
                                    break;
                                case "InvalidLicenseID":
                                    int ret = 0;
                                    // Non-numeric license IDs are skipped rather than failing the
                                    // parse.
                                    if (Int32.TryParse(reader.Value, out ret))
                                    {
                                        leases.Add(ret);        
                                    }
                                    break;
                            }
                            
                        }
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            // All exceptions are swallowed, so the caller gets an empty or partial list, with its
            // ref values unchanged or partly updated.
            return leases;

        }

        public static int getCurrentABDVersion(ref string url, int curVersion)
        {
            
            int ver = 0;
            try
            {
                string webString = baseUrl + "?prod=alike_abd2";

                HttpWebRequest request = WebRequest.Create(webString) as HttpWebRequest;
                request.Proxy = getProxySettings();
                StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());
                string val = reader.ReadToEnd();
                reader.Close();

                // The whole body is read as text, and a non-numeric reply yields 0. Any exception
                // also yields 0 and leaves url as passed in.
                Int32.TryParse(val, out ver);

                // url is set whenever the request completed, even if the body was not a number.
                url = "https://www.vendor.example/download/addons/alikeAgent2.current";
            
            }
            catch { }
            return ver;
        }

        public static void submitUninstallNotice()
        {
            string pw = "WEB_KEY_PLACEHOLDER";
            Random foo = new Random((int)DateTime.Now.Ticks);
            string iStr = getInstallID()+ "|" + foo.Next();

            string insStr = NimbusCommon.webCrypt.getWebKey(iStr, pw);
 
            string hns = webCrypt.getWebKey(Environment.MachineName,pw);

            // Sends only the d=1 flag and the install token; no version or machine name goes into
            // this query.
            string webString = baseUrl + "?prod=alike&d=1";
            webString += "&i=" + insStr;
            HttpWebRequest webRequest = WebRequest.Create(webString) as HttpWebRequest;

            webRequest.Proxy = getProxySettings();

            XmlTextReader reader = new XmlTextReader(webRequest.GetResponse().GetResponseStream());
            reader.Close();
        }


        public static string getInstallID()
        {
            SettingsManager setManager = new SettingsManager();
            System.Collections.Generic.Dictionary<string, string> settings = setManager.getSettings("nimbus");
            string installID;
            // A missing installID key leaves the result null, which the callers' string
            // concatenation turns into an empty prefix before the '|'.
            settings.TryGetValue("installID", out installID);
            return installID;
        }
 

        public static IWebProxy getProxySettings()
        {
            System.Collections.Generic.Dictionary<string, string> nSettings = new NimbusCommon.SettingsManager().getSettings("nimbus");

            //by default
            IWebProxy proxy = System.Net.WebRequest.DefaultWebProxy;  // returns null or the proxy
                                    
            // When useManualProxy exists and is not none, the system default proxy gets the
            // process's default credentials.
            if (proxy != null && nSettings.ContainsKey("useManualProxy") && nSettings["useManualProxy"] != "none")
            {
                proxy.Credentials = System.Net.CredentialCache.DefaultCredentials; 
            }

            // A value of true replaces the default proxy with one built from proxyHost and
            // proxyPort, so the default credentials set above do not carry over. Missing keys or a
            // non-numeric port throw here.
            if (nSettings.ContainsKey("useManualProxy") && nSettings["useManualProxy"] == "true")
            {
                proxy = new WebProxy(nSettings["proxyHost"], Convert.ToInt32(nSettings["proxyPort"]));
                if (nSettings.ContainsKey("useProxyAuth") && nSettings["useProxyAuth"] == "true")
                {
                    proxy.Credentials = new NetworkCredential(nSettings["proxyUsername"], nSettings["proxyPassword"]);
                }

            }
         
            return proxy;
        }

    }
}
