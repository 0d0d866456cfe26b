/*
 * Reports disk usage for local drives and UNC shares, and formats byte counts for display. Local
 * paths go through DriveInfo, while paths starting with two backslashes go through getUNCInfo,
 * which calls the Win32 GetDiskFreeSpaceEx. getFreeSpace turns UNC failures into 0, whereas
 * getDriveSize lets them propagate.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace NimbusCommon
{
    /// <summary>
    /// Holds the three byte counts returned by GetDiskFreeSpaceEx: total free, total size, and free
    /// bytes available to the caller.
    /// </summary>
    public class mDriveInfo
    {
        public ulong Free;
        public ulong Size;
        public ulong Available;
        
    }

    public static class DiskUtil
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string  lpDirectoryName,
                out ulong lpFreeBytesAvailableToCaller,
                out ulong lpTotalNumberOfBytes,
                out ulong lpTotalNumberOfFreeBytes);

        public static string bytesToString(ulong bytes)
        {
            return bytesToString((long)bytes);
        }
        /// <summary>
        /// Picks the largest binary unit the value reaches and formats it with at most two
        /// decimals, dropping trailing zeros. For example, 1610612736 bytes becomes 1610612 after
        /// integer division by 1000; divided by 1073741.824 that is about 1.5, printed as 1.5 GB.
        /// </summary>
        public static string bytesToString(long bytes)
        {
            if (bytes == 0)
                return "0 bytes";

            float fmt = 0.0f;
            string type = "bytes";
            if (bytes >= Math.Pow(1024, 4))
            {
                fmt = (float)((bytes / 10000) / (Math.Pow(1024, 4) / 10000));
                type = "TB";
            }
            else if (bytes >= Math.Pow(1024, 3))
            {
                fmt = (float)((bytes / 1000) / (Math.Pow(1024, 3) / 1000));
                type = "GB";
            }
            else if (bytes >= Math.Pow(1024, 2))
            {
                fmt = (float)(bytes / Math.Pow(1024, 2));
                type = "MB";
            }
            else if (bytes >= Math.Pow(1024, 1))
            {
                fmt = bytes / 1024f;
                type = "KB";
            }
            else
            {
                fmt = (int)bytes;
            }


            return fmt.ToString("###.##") + " " + type;

        }

        public static long getDirectorySize(string p, string filter)
        {
            long size = 0;

            // UNC paths are not walked and count as 0. Subdirectories are summed recursively
            // first, and the filter applies only to files, never to which directories are entered.
            if (p.Substring(0,2) == @"\\")
                return size;

            string[] dirs = Directory.GetDirectories(p);
            foreach (string name in dirs)
            {
                size += getDirectorySize(name, filter);
            }

            string[] files = Directory.GetFiles(p, filter);
            foreach (string name in files)
            {
                FileInfo info = new FileInfo(name);

                size += info.Length;
            }
            return size;
 
        }

        public static long getFreeSpace(string d)
        {
            // Strings of two characters or fewer, such as a drive letter with a colon, return 0; a
            // path like C:\ passes.
            if (d.Length <= 2)
                return 0;

            if (d.Substring(0, 2) == @"\\")
            {
                try
                {
                    mDriveInfo df = getUNCInfo(d);


                    // The UNC branch reports total free bytes, while the local branch reports
                    // bytes available to the caller, which can be lower.
                    return (long)df.Free;
                }
                catch
                {
                    return 0;
                }
            }

            DriveInfo mInfo = new DriveInfo(d);
            return mInfo.AvailableFreeSpace;
        }

        public static long getDriveSize(string d)
        {
            // Unlike getFreeSpace, there is no length check or catch here, so errors reach the
            // caller.
            if (d.Substring(0, 2) == @"\\")
            {
                mDriveInfo df = getUNCInfo(d);
                return (long)df.Size;
            }

            DriveInfo mInfo = new DriveInfo(d);
            return mInfo.TotalSize;
        }

        public static mDriveInfo getUNCInfo(string path)
        {
            mDriveInfo ret = new mDriveInfo();
            
            // GetDiskFreeSpaceEx expects a UNC name to end with a backslash, so one is appended.
            path += "\\";

            ulong lpFreeBytesAvailable, lpTotalNumberOfBytes, lpTotalNumberOfFreeBytes;
            bool result = GetDiskFreeSpaceEx(path, out lpFreeBytesAvailable, out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes);
            if (!result)
            {
                int lastError = Marshal.GetLastWin32Error();
                // Error 1326, a logon failure, is only logged, and the method returns whatever the
                // out parameters hold; every other error throws a Win32Exception.
                if (lastError == 1326)
                {
                    System.Console.WriteLine("Failed to get free space, Logon Failed, error " + lastError.ToString());
                }
                else
                {
                    System.Console.WriteLine("Failed to get UNC free space, error: " + lastError.ToString());

                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            ret.Free = lpTotalNumberOfFreeBytes;
            ret.Available = lpFreeBytesAvailable;
            ret.Size = lpTotalNumberOfBytes;
            return ret;
        }

    }
}
