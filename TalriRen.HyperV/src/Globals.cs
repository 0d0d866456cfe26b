/*
 * Holds shared constants, including the Hyper-V WMI namespaces with v1 selected as the scope, plus
 * a GUID string helper.
 */
using NimbusCommon;
using System;
using System.Management;

namespace TalriRen.HyperV
{
    public static class Globals
    {
        public const string TALRIREN_FOLDER_NAME = "qsi";

        public const string HYPERV_WMI_V1 = @"root\virtualization";
        public const string HYPERV_WMI_V2 = @"root\virtualization\v2";

        public const string HYPERV_WMI_SCOPE = HYPERV_WMI_V1;

        public static string NewGuidString()
        {
            // Hyphens become underscores, so the 36-character GUID keeps its length.
            return Guid.NewGuid().ToString().Replace(@"-", "_");
        }
    }
}
