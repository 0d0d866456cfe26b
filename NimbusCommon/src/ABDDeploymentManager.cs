using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;


namespace NimbusCommon
{
    public class ABDDeploymentResult
    {
        public bool worked = false;
        public string error = string.Empty;
    }

    public static class ABDDeploymentManager
    {
        /// <summary>
        /// Returns stdout and then stderr as the error text, and only when the exit code is non-zero;
        /// a failure that wrote neither still gives a text. A zero exit gives an empty string, which
        /// callers treat as success.
        /// </summary>
        private static string processError(Process proc, string output, string errors)
        {
            string error = string.Empty;

            if (proc.ExitCode != 0)
            {
                error = output + errors;
                if (string.IsNullOrEmpty(error))
                    error = "XenTool failed with exit code " + proc.ExitCode;
            }

            return error;
        }

        /// <summary>
        /// Both streams are redirected; runProcess reads both while the tool runs.
        /// </summary>
        private static Process getNewXenToolProcess(string args, string exe)
        {
            return new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    // These attributes cause the child process output not appear in the platinum server window
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                },
            };
        }



        private static string runProcess(Process proc)
        {

            proc.Start();
            // Both streams are read while the tool runs, so that neither pipe fills and blocks it.
            Task<string> output = proc.StandardOutput.ReadToEndAsync();
            Task<string> errors = proc.StandardError.ReadToEndAsync();
            // The wait is 2,000,000 ms, roughly 33 minutes. If the tool is still running after
            // that, it is killed.
            proc.WaitForExit(2000000);

            //we can have another long running process. Try to make sure it is dead.
            if (!proc.HasExited)
            {
                try
                {
                    // The process may exit between the check and the kill. The resulting exception
                    // is ignored.
                    proc.Kill();
                }
                catch { }
                // Kill does not wait for the exit, which ExitCode needs.
                proc.WaitForExit();
            }

            // After a kill, ExitCode reads the kill status, so a timed-out run is reported with
            // whatever the tool wrote, or its exit code.
            string error = processError(proc, output.Result, errors.Result);
            proc.Close();
            return error;
        }

        /// <summary>
        /// Each image is redeployed on the first host whose PoolID matches. A failure on one image
        /// does not stop the others, and its error text is concatenated without a separator.
        /// </summary>
        public static ABDDeploymentResult updateAllABDImages(string exePath, string abdVersion, ScheduleJobManager manager)
        {
            bool result = true;
            string errors = string.Empty;
            List<ABDImage> allABDs = manager.getAllAbdImages();
            List<HostServer> allHosts = manager.getAllHosts();

            foreach (ABDImage i in allABDs)
            {
                try
                {
                    HostServer abdHost = null;
                    foreach (HostServer s in allHosts)
                    {
                        if (s.PoolID == i.poolID)
                        {
                            abdHost = s;
                            break;
                        }
                    }

                    ABDDeploymentResult r = buildResult(false, "Could not find host");
                    if (abdHost != null)
                        r = updateABDImage(exePath, abdVersion, abdHost, i.poolID, manager);
                    if (!r.worked)
                    {
                        result = false;
                        errors += r.error;
                    }
                }
                catch
                {
                    // An exception marks the run failed but adds no text to errors.
                    result = false;
                }
            }

            return buildResult(result, errors);
        }

        public static ABDDeploymentResult deleteABDImage(string exePath, string poolID, HostServer host, ScheduleJobManager manager, bool deleteFromDatabase, bool deleteNetworks)
        {
            return deleteABDImage(exePath, poolID, host.Id, manager, deleteFromDatabase, deleteNetworks);
        }

        public static ABDDeploymentResult deleteABDImage(string exePath, string poolID, int hostid, ScheduleJobManager manager, bool deleteFromDatabase, bool deleteNetworks)
        {
            ABDImage image = manager.getAbdImageByPool(poolID);

            string arguments = "-a " + image.id + " -h " + hostid.ToString() + " -d";
            Process proc = getNewXenToolProcess(arguments, exePath);
            string error = runProcess(proc);

            // The database row is removed whatever the tool reported, so a failed delete still
            // drops the record.
            if (deleteFromDatabase)
            {
                manager.deleteABDImage(image, deleteNetworks);
            }

            bool result = string.IsNullOrEmpty(error);
            return buildResult(result, error);
        }

        public static ABDDeploymentResult importABDImage(string exePath, string abdVersion, HostServer host, string srID, string poolID, ScheduleJobManager manager)
        {
            // The image record is saved first and then read back, so image.id holds the value
            // stored by setAbdImage before it is passed to the tool.
            ABDImage image = manager.getAbdImageByPool(poolID);
            image.version = abdVersion;
            image.poolID = poolID;
            image.SRID = srID;
            manager.setAbdImage(image);

            image = manager.getAbdImageByPool(poolID);
            string arguments = "-a " + image.id + " -h " + host.Id;

            Process proc = getNewXenToolProcess(arguments, exePath);
            string error = runProcess(proc);

            bool result = string.IsNullOrEmpty(error);
            // On failure, the tool is asked to remove any partial image and the row is deleted.
            // deleteNetworks is false in the first call and true in the second.
            if (!result)
            {
                try
                {
                    ABDDeploymentManager.deleteABDImage(exePath, poolID, host, manager, true, false);
                }
                catch { }

                manager.deleteABDImage(image, true);
            }

            return buildResult(result, error);
        }

        /// <summary>
        /// SRID is captured before the delete, because the delete removes the database row it comes
        /// from. The delete result is ignored, and the import's result alone is returned.
        /// </summary>
        public static ABDDeploymentResult updateABDImage(string exePath, string abdVersion, HostServer host, string poolID, ScheduleJobManager manager)
        {
            ABDImage image = manager.getAbdImageByPool(poolID);
            string SRID = image.SRID;
            deleteABDImage(exePath, poolID, host, manager, true, false);

            return importABDImage(exePath, abdVersion, host, SRID, poolID, manager);
        }

        private static ABDDeploymentResult buildResult(bool worked, string error)
        {
            return new ABDDeploymentResult()
            {
                error = error,
                worked = worked
            };
        }
    }
}
