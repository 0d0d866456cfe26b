/*
 * Console tool that gathers license keys and hypervisor host details, encrypts the resulting
 * report, and can upload it. Main first runs findOrAskForDB so that a database file sits under DBs
 * beside the executable. After a confirmation key press, collectInfo writes one text line per item
 * through writeToReport. The plain report is then read back and replaced by the Base64 output of
 * EncryptRJ256, and submit can optionally send it through FormUpload. Any exception that reaches
 * Main is printed and ends the process with exit code 2.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using NimbusCommon;
using XenServer;
using TalriRen.HyperV;
using NimbusCommon.Physical;
using System.Net;

namespace Alike
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Alike v4.0 license reporting tool.");
                Console.WriteLine("Copyright 2015");
                Console.WriteLine("==========================================================================");
                Console.WriteLine("This utility will gather information on your installed license keys, and");
                Console.WriteLine("hypervisor hosts in order to determine your correct license conversion.");
                Console.WriteLine("This process may take a minute or two to complete.");
                Console.WriteLine("");
                Console.WriteLine("Please note: In order to qualify for an Alike v4.0 license upgrade,");
                Console.WriteLine("your licenses MUST be under active maintenance.");
                Console.WriteLine("If you are unsure of your maintenance status, or have questions,");
                Console.WriteLine("please contact Vendorco customer service at info@vendorco.example");
                Console.WriteLine("==========================================================================");
                Console.WriteLine("");
                // This must run before collectInfo, which builds its helpers on the executable
                // folder. It ends the process itself if the user gives up.
                findOrAskForDB();

                Console.Write("Proceed? (y/n): ");
                // ReadKey(false) echoes the key, and Key.ToString() gives the ConsoleKey name, so
                // pressing y yields "Y".
                string proceed = Console.ReadKey(false).Key.ToString();
                if (!(proceed == "y" || proceed == "Y"))
                {
                    Console.WriteLine("Exiting...");
                    Environment.Exit(0);
                }
                Console.WriteLine("");

                FileInfo f1 = new FileInfo(Application.ExecutablePath);
                string path = f1.DirectoryName;

                // This is a relative name, so every File call below resolves it against the
                // current working directory.
                string outputfile = "AlikeLicenseReport.dat";
                collectInfo(outputfile, path);
                // EncryptRJ256 turns both strings into ASCII bytes, so each must be 32 characters
                // long to give the 256-bit key and the 256-bit-block IV it sets.
                string key = "REPLACE_WITH_32_CHAR_KEY________";
                string iv = "REPLACE_WITH_32_CHAR_IV_________";

                string report = File.ReadAllText(outputfile);
                string encrypted = EncryptRJ256(key, iv, report);
                File.Delete(outputfile);
                // The plain report is overwritten under the same name, so only the Base64
                // encrypted text stays on disk to be mailed or uploaded.
                File.WriteAllText(outputfile, encrypted);

                Console.Write("Submit report directly to Vendorco servers? (y/n) ");
                string submitNow = Console.ReadKey(false).Key.ToString();
                if (submitNow == "y" || submitNow == "Y")
                {
                    Console.Write("\nSubmitting encrypted report, please wait...");
                    // submit throws on a non-OK status or a network failure, and that exception
                    // lands in the catch below.
                    submit(outputfile);
                    Console.Write("Complete.\n\n");
                    Console.WriteLine("A Customer Service rep will be in touch with you within the next 24-48 hours");
                    Console.WriteLine("with your new Alike v4.0 licensing details and instructions.");
                    Console.WriteLine("Thank you for choosing Alike!");
                    Console.WriteLine("\nPress any key to continue.");
                    Console.ReadKey(true);
                }
                else
                {
                    Console.WriteLine("\nFile not submitted.  Please email the following report file as an attachment to");
                    Console.WriteLine("maintenance@vendorco.example");
                    Console.WriteLine("Report file: " + outputfile);
                    Console.WriteLine("Press any key to continue.");
                    Console.ReadKey(true);
                }

                Environment.Exit(0);

            }
            catch (Exception err)
            {
                // Exit code 2 separates failures from the 0 used for both completed and declined
                // runs.
                Console.WriteLine("\nAn error was encountered!  Please contact support for assistance!\n");
                Console.WriteLine(err.Message);
                Console.WriteLine("\nPress any key to continue.");
                Console.ReadKey(true);
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Writes, in order, a time line, an installid line, one key line per license of product
        /// type XML, then host lines gathered for each host. A failure on one host is printed and
        /// skipped so the rest still run, while errors before the host loop propagate to Main.
        /// </summary>
        static void collectInfo(string reportFile, string basePath)
        {
            // The old file must be removed first, because writeToReport appends whenever the file
            // exists and a leftover report would otherwise be extended.
            if (File.Exists(reportFile))
            {
                File.Delete(reportFile);
                Console.WriteLine("Removed old report file.");
            }
            // DateTime.Now.ToString uses the current culture, so the time format follows the
            // machine's settings.
            writeToReport(reportFile, "time:" + DateTime.Now.ToString());

            NativeImpl native = new NativeImpl(basePath);

            SettingsManager settings = new SettingsManager(basePath);

            string installID = settings.getSetting("nimbus", "installID");
    
        writeToReport(reportFile, "installid:" + installID);
        
        List<ProductLicense> licenses = native.getLicenses();
        foreach (ProductLicense license in licenses)
        {
            if (license.Product == ProductType.XML)
            {
                // Example: key ABC, edition name Standard and quantity 5 give
                // key:ABC|v3.0,Standard|5.
                string line = "key:"+license.Key+"|v3.0,"+license.getEditionName()+"|"+license.Quantity;
                writeToReport(reportFile, line);
            }
        }

        List<HostServer> allHosts = native.getAllHosts();
        List<HostServer> licensedHosts = native.getLicensedHosts();

        // The licensed UUIDs are collected once, so each queried host can be matched against the
        // licensed set by UUID.
        List<string> licensedUUIDs = new List<string>();
        foreach (HostServer x in licensedHosts)
        {
            licensedUUIDs.Add(x.UUID);
        }

        foreach (HostServer dbHost in allHosts)
        {
            try
            {
                // Only licensed hosts print progress, but every host is still queried.
                if (dbHost.IsLicensed)
                {
                    Console.WriteLine("Gathering info for host: " + dbHost.Name + ", please wait.");
                }
                // A foreach variable cannot be passed by ref, so a local copy is handed to the
                // wrappers, which may fill or replace it.
                HostServer host = dbHost;
                if (dbHost.Type == VirtType.XenServer)
                {
                    XenWrapper xw = new XenWrapper();
                    xw.connect(ref host);
                    // The call returns a list, so one entry can add several host lines, each
                    // marked licensed by its own UUID.
                    List<HostServer> hosts = xw.getHostVMDetailsForTargetManager();
                    foreach (HostServer x in hosts)
                    {
                        if (licensedUUIDs.Contains(x.UUID))
                        {
                            x.IsLicensed = true;
                        }
                        writeToReport(reportFile, x);
                    }
                }
                else if (dbHost.Type == VirtType.HyperV)
                {
                    HyperVWrapper hw = new HyperVWrapper(host);
                    hw.populateHostServer(ref host);

                    // The check uses the UUID after populateHostServer has filled the host.
                    if (licensedUUIDs.Contains(host.UUID))
                    {
                        host.IsLicensed = true;
                    }
                    writeToReport(reportFile, host);
                }
                else if (dbHost.Type == VirtType.Physical)
                {
                    Computer computer = new Computer(host);
                    try
                    {
                            // Errors from probing a physical machine are swallowed here, so they
                            // do not reach the outer catch and its failure message.
                            computer.testConnections();
                            computer.getVMInfo();
                    } catch
                    {
                    }
                }
            }
            catch (Exception err)
            {
                // Catching per host keeps one unreachable host from stopping the whole report.
                Console.WriteLine("Failed to connect to host: " + dbHost.Name + "\nError:" + err.Message);
            }
       }
       Console.WriteLine("Finished metadata collection.");
    }

        static void writeToReport(string filename, HostServer h)
        {
            // Formats the host through hostLine and delegates to the string overload.
            writeToReport(filename,hostLine(h));
        }

        /// <summary>
        /// Opens and closes the file for every line: it creates the file on the first write and
        /// appends afterwards, ending each line with the platform newline.
        /// </summary>
        static void writeToReport(string filename, string line)
        {
            if (!File.Exists(filename))
            {
                //create the file
                using (StreamWriter sw = File.CreateText(filename))
                {
                    sw.WriteLine(line);
                }
                return;
            }

            //it exists already, append
            using (StreamWriter sw = File.AppendText(filename))
            {
                sw.WriteLine(line);
            }


        }


        /// <summary>
        /// Builds a pipe-separated record that starts with the licensed flag, 1 or 0. Example: a
        /// licensed host named h1 gives host:1|h1|, then its UUID, pool, type, software, socket and
        /// CPU fields, with trailing whitespace trimmed from CpuInfo.
        /// </summary>
        static string hostLine(HostServer h)
        {
            int lic = 0;
            if (h.IsLicensed)
            {
                lic = 1;
            }
            return "host:"+lic+"|"+h.Name+"|"+h.UUID + "|" + h.PoolID + "|" + h.Type + "|" + h.SoftwareInfo + "|" + h.socketNum + "|" + h.CpuNum + "|" + h.CpuInfo.TrimEnd() + "|" + h.CpuSpeed;
        }

        static void submit(string filename)
        {
            String apiScript = "http://www.vendorco.example/licensing/convert/request.php";

            byte[] uploadFile = null;
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {

                uploadFile = new byte[fs.Length];
                int bytesToRead = (int)fs.Length;
                int bytesRead = 0;
                // FileStream.Read may return fewer bytes than asked, so this loop keeps reading. A
                // zero return ends it early and leaves the rest of the buffer zeroed.
                while (bytesToRead > 0)
                {
                    int n = fs.Read(uploadFile, bytesRead, bytesToRead);
                    if (n == 0)
                        break;
                    bytesToRead -= n;
                    bytesRead += n;
                }
                fs.Close();
            }

            // The upload uses the proxy settings from the shared update checker.
            IWebProxy prox = NimbusCommon.UpdateChecker.getProxySettings();

            Dictionary<string, object> postParameters = new Dictionary<string, object>();
            postParameters.Add("licenseReport", "true");
            // The encrypted report goes up as a file part named uploaded, with the given file name
            // and content type, alongside a text field licenseReport=true.
            postParameters.Add("uploaded", new FormUpload.FileParameter(uploadFile, "nimbusDB", "application/data"));
            string userAgent = "QSAgent";
            HttpWebResponse webResponse = FormUpload.MultipartFormDataPost(apiScript, userAgent, postParameters, prox);

            // Only 200 counts as success. Any other status that GetResponse returns without
            // throwing raises an exception here.
            if (webResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Http error: " + webResponse.StatusCode);
            }
            using (StreamReader responseReader = new StreamReader(webResponse.GetResponseStream()))
            {
                string response = responseReader.ReadToEnd();
                webResponse.Close();
                response = response.Trim();
            }
        }

        /// <summary>
        /// Encrypts the ASCII bytes of the text with Rijndael in CBC mode using a 256-bit key and a
        /// 256-bit block, then Base64-encodes the result. Zero padding fills the last 32-byte block
        /// with zero bytes: a 40-byte report becomes 64 bytes of ciphertext and 88 Base64
        /// characters, while an exact 64-byte report gets no extra block.
        /// </summary>
        static string EncryptRJ256(string prm_key, string prm_iv, string prm_text_to_encrypt)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            RijndaelCipher.Padding = PaddingMode.Zeros;
            RijndaelCipher.Mode = CipherMode.CBC;
            RijndaelCipher.KeySize = 256;
            RijndaelCipher.BlockSize = 256;

            // The key and IV are the ASCII bytes of the strings, so their lengths set the sizes,
            // and 32 characters give 32 bytes.
            Byte[] Key = System.Text.Encoding.ASCII.GetBytes(prm_key);
            Byte[] IV = System.Text.Encoding.ASCII.GetBytes(prm_iv);

            ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(Key, IV);

            MemoryStream msEncrypt = new MemoryStream();
            CryptoStream csEncrypt = new CryptoStream(msEncrypt, Encryptor, CryptoStreamMode.Write);

            // ASCII encoding turns any non-ASCII character into '?', so such characters in host or
            // license data are not preserved.
            byte[] toEncrypt = System.Text.Encoding.ASCII.GetBytes(prm_text_to_encrypt);

            csEncrypt.Write(toEncrypt, 0, toEncrypt.Length);
            // FlushFinalBlock writes the padded final block; without it, the last partial block
            // would be missing from msEncrypt.
            csEncrypt.FlushFinalBlock();

            byte[] encrypted = msEncrypt.ToArray();

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses EncryptRJ256 with the same key, IV, mode and sizes. The output array has the
        /// ciphertext's length, so the zero padding comes back as trailing NUL characters in the
        /// returned string.
        /// </summary>
        public static string DecryptRJ256(string prm_key, string prm_iv, string prm_text_to_decrypt)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            RijndaelCipher.Padding = PaddingMode.Zeros;
            RijndaelCipher.Mode = CipherMode.CBC;
            RijndaelCipher.KeySize = 256;
            RijndaelCipher.BlockSize = 256;

            Byte[] Key = System.Text.Encoding.ASCII.GetBytes(prm_key);
            Byte[] IV = System.Text.Encoding.ASCII.GetBytes(prm_iv);

            ICryptoTransform decryptor = RijndaelCipher.CreateDecryptor(Key, IV);

            byte[] encryptedSource = Convert.FromBase64String(prm_text_to_decrypt);

            byte[] decryptedSource = new byte[encryptedSource.Length];

            MemoryStream msDecrypt = new MemoryStream(encryptedSource);
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            csDecrypt.Read(decryptedSource, 0, decryptedSource.Length);

            return Encoding.ASCII.GetString(decryptedSource);

        }


        /// <summary>
        /// Places a database copy at DBs\nimbusdb.db beside the executable, where the collection
        /// reads it, taking it from the installed product when the registry names one.
        /// </summary>
        public static void findOrAskForDB()
        {
            // The path is built from the executable's location, not the current directory.
            string dbDir =  new FileInfo(Application.ExecutablePath).DirectoryName+"\\DBs";
            string dbFile = dbDir+"\\nimbusdb.db";
            if (!Directory.Exists(dbDir))
            {
                Directory.CreateDirectory(dbDir);
            }


            // An empty path makes File.Exists false below, which sends control on to the
            // local-copy check.
            string installedDb = "";

            // The key is only read, which needs no administrator rights; it is absent on machines
            // without an install.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Quorum Software\\Nimbus");
            object installPath = null;
            if (rk != null)
            {
                installPath = rk.GetValue("InstallPath");
                rk.Close();
            }
            if (installPath == null)
            {
                installedDb = "";
            }
            else
            {
                // The cast expects a string value, so a registry value of another type throws
                // InvalidCastException.
                installedDb = (string)installPath + "\\DBs\\nimbusdb.db";
            }

            // An installed database takes priority over a local copy. The old copy is deleted
            // first because File.Copy without overwrite throws when the target exists.
            if (File.Exists(installedDb))
            {
                if (File.Exists(dbFile))
                {
                    File.Delete(dbFile);
                }
                File.Copy(installedDb, dbFile);
                Console.WriteLine("Found existing Alike install. Copying DB for local use.");
                return;
            }

            // With no install found, a copy the user placed earlier is used as it is.
            if (File.Exists(dbFile))
            {
                Console.WriteLine("Found existing DB in local folder.  Attempting to use.");
                return;
            }
     

            Console.WriteLine("Could not find an existing Alike (v3.x) installation on this system!");
            Console.WriteLine("Please copy your Alike's \"NimbusDB.db\" file to this path:");
            Console.WriteLine(dbDir);
            Console.Write("\nPress \"C\" when the file is there, or \"E\" to Exit: ");

            // Loops until C or E is pressed, and any other key prints the prompt again. Pressing C
            // when no file is present ends the process with code 0 instead of asking again.
            while (true)
            {
                string choice = Console.ReadKey(false).Key.ToString();
                if (choice == "e" || choice == "E")
                {
                    Console.WriteLine("\n\nExiting");
                    Environment.Exit(0);
                    break;
                } else if (choice == "C" || choice == "c"){
                    if (File.Exists(dbFile))
                    {
                        Console.WriteLine("\nDatabase file found.");
                    } else {
                        Console.WriteLine("\n\nNo database file found!");
                        Environment.Exit(0);
                    }
                    break;
                }

                Console.Write("\nPlease select (C\\E): ");
            }




        }

    }
}
