/*
 * Derives release and build numbers from the CoreVersion and ABDVersion strings by splitting them
 * on spaces. The second word is taken as the dotted version and the fourth as the build.
 * Int32.Parse throws when a token is missing or not numeric.
 */
using System;

namespace NimbusCommon
{
    public static class ReleaseVersionUtil
    {
        public static int getReleaseNumberInt() {
            string version = AssemblyInfoResource.CoreVersion;
            string[] verParts = version.Split(' ');

            string ver = verParts[1];

            // now remove ".", we want version as an integer to check for updates - i.e. 3.1.2 = 312
            return Int32.Parse(ver.Replace(".",""));
        }

        public static string getReleaseNumberString()
        {
            string version = AssemblyInfoResource.CoreVersion;
            string[] verParts = version.Split(' ');

            string ver = verParts[1];
            // A trailing zero is dropped together with the character before it, so 3.1.0 becomes
            // 3.1 while 3.1.2 stays unchanged.
            if (ver.Substring(ver.Length - 1) == "0")
            {
                ver = ver.Substring(0, ver.Length - 2);
            }

            return ver;

        }

        public static int getBuildNumber() {
            string version = AssemblyInfoResource.CoreVersion;
            string[] verParts = version.Split(' ');
            string build = verParts[3];
            return Int32.Parse(build);
        }

        public static string getFullReleaseNumber()
        {
            // Skips the first five characters and returns the rest of the string unchanged.
            return AssemblyInfoResource.CoreVersion.Substring(5);
        }
        public static int getABDReleaseMajor() {
            string version = AssemblyInfoResource.ABDVersion;
            string[] verParts = version.Split(' ');

            string ver = verParts[1];

            // Splits the version word on dots; for 7.2 this returns 7, and getABDReleaseMinor
            // returns 2.
            return Int32.Parse(ver.Split('.')[0]);
        }

        public static int getABDReleaseMinor()
        {
            string version = AssemblyInfoResource.ABDVersion;
            string[] verParts = version.Split(' ');

            string ver = verParts[1];

            return Int32.Parse(ver.Split('.')[1]);
        }

        public static string getABDReleaseNumberString()
        {
            string version = AssemblyInfoResource.ABDVersion;
            string[] verParts = version.Split(' ');

            return verParts[1];                        
        }

        public static int getABDBuildNumber()
        {
            string version = AssemblyInfoResource.ABDVersion;
            string[] verParts = version.Split(' ');
            string build = verParts[3];
            return Int32.Parse(build);
        }
        
    }
}
