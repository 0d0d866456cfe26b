/*
 * Works with files and directories on a Computer. Existence checks, file deletion and subdirectory
 * listing use WMI queries against Computer.CimV2Scope. Directory creation and removal run cmd.exe
 * commands through RemoteProcess, and the copy methods use System.IO directly on the given paths.
 * Paths are embedded in WQL string literals after doubling backslashes and escaping single quotes.
 * removeDirectory and deleteFile report success by rechecking existence afterwards, so their
 * result reflects the final state rather than any exit code.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace NimbusCommon.Physical
{
    /// <summary>
    /// A class to provide routines for working with the Windows File System using WMI
    /// </summary>
    public class RemoteFileSystem
    {
        /// <summary>
        /// Default constructor. Just remembering the system we're using. 
        /// </summary>
        /// <param name="computer">The machine you want to operate on</param>
        public RemoteFileSystem(Computer computer) { this.Computer = computer; }

        #region properties
        /// <summary>
        /// private var to hold the system machine details
        /// </summary>
        private Computer m_computer;

        /// <summary>
        /// accessor to the private variable
        /// </summary>
        protected Computer Computer
        {
            get { return m_computer; }
            set { m_computer = value; }
        }
        #endregion

        /// <summary>
        /// Method to create a directory at the specified path. Always returns true, since a failure
        /// may just mean the directory already exists
        /// </summary>
        /// <param name="directoryPath">The path to the directory</param>
        /// <returns>True on success</returns>
        public bool createDirectory(string directoryPath)
        {

            // Double quotes are removed from the path so the whole path stays one quoted mkdir
            // argument.
            RemoteProcess proc = new RemoteProcess(Computer, "cmd.exe /C mkdir \"" + directoryPath.Replace("\"", "") + "\"", new TimeSpan(0, 0, 5));
            int i = proc.execute(true);
            if (i == 0)
            {
                return true;
            }
            else
            {
                return true; // I'll still return true here is the problem was an already-existing directory
            }
        }


        /// <summary>
        /// Method to remove a directory from the system.
        /// </summary>
        /// <param name="directoryPath">The path of the directory to remove</param>
        /// <returns>boolean indicating success</returns>
        public bool removeDirectory(string directoryPath)
        {
            // rmdir without /S removes only an empty directory. The exit code is ignored; the
            // result comes from directoryExists afterwards, so a directory that was already
            // missing also reports true.
            RemoteProcess proc = new RemoteProcess(Computer, "cmd.exe /C rmdir \"" + directoryPath.Replace("\"", "") + "\"", new TimeSpan(0, 0, 5));
            proc.execute(true);

            return !directoryExists(directoryPath);

        }

        /// <summary>
        /// Method to delete the file at the passed path if it exists.
        /// </summary>
        /// <param name="filePath">The path of the file </param>
        /// <returns>boolean indicating success</returns>
        public bool deleteFile(string filePath)
        {
            ManagementScope scope = Computer.CimV2Scope;
            // WQL treats backslash as an escape inside string literals. C:\temp\a.txt is therefore
            // sent as 'C:\\temp\\a.txt', and a single quote becomes \' so it cannot end the
            // literal.
            ObjectQuery query = new ObjectQuery("Select * From CIM_DataFile Where Name ='" + filePath.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection collection = searcher.Get();

            foreach (ManagementObject vals in collection)
            {
                // Only the first match is deleted. With no match nothing happens, and the
                // fileExists check below returns true, so a missing file counts as deleted.
                vals.Delete();
                break; // Break just to be safe incase there was more than one file (which is a no no)
            }


            return !fileExists(filePath);
        }

        /// <summary>
        /// Method to determine if the file exists
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <returns>True if it exists at the specified path on the system.</returns>
        public bool fileExists(string filePath)
        {
            ManagementScope scope = Computer.CimV2Scope;
            ObjectQuery query = new ObjectQuery("Select * From CIM_Datafile Where Name ='" + filePath.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection collection = searcher.Get();
            // The query covers CIM_DataFile entries only, so a directory at the same path returns
            // false.
            if (collection.Count > 0) return true;
            else return false;
        }

        /// <summary>
        /// Method to copy a file on this file system to another location on this file system.
        /// </summary>
        /// <param name="localPath">The local path of the file to copy</param>
        /// <param name="remotePath">The path to copy to</param>
        /// <returns>boolean indicating success</returns>
        public bool copyLocalFileToRemoteLocation(string localPath, string remotePath)
        {
            try
            {
                // Runs in this process with System.IO, not through Computer or WMI, so remotePath
                // must be reachable from here. File.Copy does not overwrite, so an existing
                // target, like any other error, returns false.
                System.IO.File.Copy(localPath, remotePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Method to copy a directory and its contents to another directory on this file system.
        /// </summary>
        /// <param name="localPath">The local path of the directory</param>
        /// <param name="remotePath">The path to be copied to</param>
        /// <returns>boolean indicating success</returns>
        public bool copyLocalDirectoryToRemoteLocation(string localPath, string remotePath)
        {
            try
            {
                // Any exception from copyDirectory becomes false. Files copied before the failure
                // are left in place.
                copyDirectory(localPath, remotePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Recursive copy: each entry of Src is copied into Dst under the same name, directories by
        /// recursion and files with overwrite on.
        /// </summary>
        public static void copyDirectory(string Src, string Dst)
        {
            // The appended separator lets child names be joined directly: Dst D:\out and file
            // a.txt give D:\out\a.txt.
            if (Dst[Dst.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                Dst += System.IO.Path.DirectorySeparatorChar;
            // Creating Dst first means each recursive call builds its own target directory before
            // copying into it.
            if (!System.IO.Directory.Exists(Dst)) System.IO.Directory.CreateDirectory(Dst);
            // A missing Src throws DirectoryNotFoundException, which propagates to the caller.
            string[] Files = System.IO.Directory.GetFileSystemEntries(Src);
            foreach (string Element in Files)
            {
                // Sub directories
                if (System.IO.Directory.Exists(Element))
                    copyDirectory(Element, Dst + System.IO.Path.GetFileName(Element));
                // Files in directory
                else
                    System.IO.File.Copy(Element, Dst + System.IO.Path.GetFileName(Element), true);
            }
        }
        
        /// <summary>
        /// Method to find whether a directory exists on the File System
        /// </summary>
        /// <param name="directoryPath">The path to the directory</param>
        /// <returns>True if the directory exists.</returns>
        public bool directoryExists(string directoryPath)
        {
            // One trailing backslash is removed before the exact Name comparison, so C:\data\ and
            // C:\data query the same name.
            if (directoryPath.EndsWith("\\")) // Chomp the extra backslash
            {
                directoryPath = directoryPath.Remove(directoryPath.Length - 1);
            }

            ManagementScope scope = Computer.CimV2Scope;
            ObjectQuery queryDir = new ObjectQuery("Select * From Win32_Directory Where Name='" + directoryPath.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, queryDir);
            ManagementObjectCollection col = searcher.Get();
            if (col.Count > 0) return true;
            else return false;
        }
        /// <summary>
        /// Method to list the subdirectories of a given parent directory
        /// </summary>
        /// <param name="directoryPath">The path to the directory to list</param>
        /// <returns>A list of directory paths</returns>
        public List<string> listDirectories(string directoryPath)
        {
            ManagementScope scope = Computer.CimV2Scope;
            // ASSOCIATORS OF with Win32_Subdirectory and ResultRole PartComponent returns only the
            // direct child directories of the given one, not the whole tree.
            ObjectQuery queryDir = new ObjectQuery("Associators OF {Win32_Directory.Name='" + directoryPath.Replace("\\", "\\\\").Replace("'", "\\'") + "'} WHERE AssocClass = Win32_Subdirectory ResultRole = PartComponent");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, queryDir);
            List<string> retSet = new List<string>();
            string dirName;
            try
            { // If there are no subdirectories, there is a chance this will break due to the impending foreach loop
                foreach (ManagementObject obj in searcher.Get())
                {
                    dirName = (string)obj["Name"];
                    // Names containing $ are dropped, so a directory with $ anywhere in its path
                    // is never returned.
                    if (!dirName.Contains("$"))
                    { // Remnants of the C$ sort of notation
                        retSet.Add(dirName);
                    }
                }
            }
            catch (Exception)
            { // Dud.
            }
            // Any WMI error during enumeration is swallowed, so the caller gets an empty or
            // partial list instead of an exception.
            return retSet;
        }
    }
}
