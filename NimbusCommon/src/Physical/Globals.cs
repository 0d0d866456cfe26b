/*
 * Holds the remote folder names used for user scripts, plus a helper for short random ids.
 */
using System;

namespace NimbusCommon.Physical
{
    public static class Globals
    {
        public const string WELRIMEX_FOLDER_NAME = "DORVILIA";
        public const string REMOTE_SCRIPT_DIR = @"UserScripts\";
        public const string REMOTE_PRE_SCRIPT_DIR = REMOTE_SCRIPT_DIR + "Pre\\";
        public const string REMOTE_POST_SCRIPT_DIR = REMOTE_SCRIPT_DIR + "PostSuccessOnly\\";
        public const string REMOTE_POST_ALWAYS_SCRIPT_DIR = REMOTE_SCRIPT_DIR + "PostAlways\\";
        public static string NewGuidString()
        {
            // Keeps the first 8 hex characters of a new GUID, which all come before its first
            // dash.
            return System.Guid.NewGuid().ToString().Replace("-", "_").Substring(0, 8);
        }
    }
}
