/*
 * Helpers over raw WMI objects. They find the first instance of a service class in a scope and
 * follow association classes from a computer system to its settings or snapshots. They also pick a
 * resource pool's default settings and turn a method's output into either a normal return or an
 * exception, waiting on any job the method started. Every lookup that finds nothing throws rather
 * than returning null.
 */
using System;
using System.Management;
using System.Threading;

namespace TalriRen.HyperV.WMI
{
    /// <summary>
    /// Lookups and checks for the v2 (root\virtualization\v2) calls that VirtualMachine makes on
    /// the raw WMI objects.
    /// </summary>
    public static class HVWmiUtils
    {
        public static ManagementObject GetVirtualMachineManagementService(ManagementScope scope)
        {
            // Takes the first instance only, and throws when the scope has none of this class.
            return GetFirstInstance(scope, "Msvm_VirtualSystemManagementService");
        }

        public static ManagementObject GetVirtualMachineSnapshotService(ManagementScope scope)
        {
            return GetFirstInstance(scope, "Msvm_VirtualSystemSnapshotService");
        }

        /// <summary>
        /// The settings that define the machine's current state (Msvm_SettingsDefineState).
        /// </summary>
        public static ManagementObject GetVirtualMachineSettings(ManagementObject computerSystem)
        {
            // Walks from the computer system, in the ManagedElement role, to the settings in the
            // SettingData role, and returns the first match.
            return GetFirstObjectFromCollection(computerSystem.GetRelated("Msvm_VirtualSystemSettingData",
                "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null));
        }

        /// <summary>
        /// The last snapshot reported for the machine (Msvm_SnapshotOfVirtualSystem).
        /// </summary>
        public static ManagementObject GetLastSnapshot(ManagementObject computerSystem)
        {
            ManagementObject last = null;
            // Keeps whatever the enumeration yields last. No sorting by creation time is done, so
            // which snapshot counts as last follows WMI's return order.
            foreach (ManagementObject snapshot in computerSystem.GetRelated("Msvm_VirtualSystemSettingData",
                "Msvm_SnapshotOfVirtualSystem", null, null, "Dependent", "Antecedent", false, null))
            {
                last = snapshot;
            }
            if (last == null)
            {
                throw new Exception("No snapshot found for " + computerSystem.Path.Path);
            }
            return last;
        }

        public static ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection)
        {
            // Returns on the first item of the enumeration; an empty collection falls through to
            // the exception.
            foreach (ManagementObject o in collection)
            {
                return o;
            }
            throw new Exception("WMI returned no object");
        }

        /// <summary>
        /// The default settings a resource pool offers: the Msvm_SettingsDefineCapabilities of its
        /// allocation capabilities whose ValueRole is 0 (default).
        /// </summary>
        public static ManagementObject GetDefaultObjectFromResourcePool(ManagementObject resourcePool, ManagementScope scope)
        {
            foreach (ManagementObject capabilities in resourcePool.GetRelated("Msvm_AllocationCapabilities"))
            {
                foreach (ManagementObject define in capabilities.GetRelationships("Msvm_SettingsDefineCapabilities"))
                {
                    // PartComponent holds the path of the settings object. It is bound to the
                    // given scope so later calls on it run in that same scope.
                    if (Convert.ToUInt16(define["ValueRole"]) == 0)
                    {
                        return new ManagementObject(scope, new ManagementPath(define["PartComponent"].ToString()), null);
                    }
                }
            }
            throw new Exception("No default settings in resource pool " + resourcePool.Path.Path);
        }

        /// <summary>
        /// Throws unless the method completed (0) or started a job (4096) that then completes.
        /// </summary>
        public static void ValidateOutput(ManagementBaseObject output, ManagementScope scope)
        {
            uint result = Convert.ToUInt32(output["ReturnValue"]);
            if (result == ReturnCode.Completed)
            {
                return;
            }
            if (result != ReturnCode.Started)
            {
                throw new Exception("WMI method failed, return value: " + result);
            }
            // A method that started a job reports the job's path in its Job output. The job object
            // is fetched with Get before the first state check.
            ManagementObject job = new ManagementObject(scope, new ManagementPath((string)output["Job"]), null);
            job.Get();
            // Polls every 50 ms with no timeout, so the call blocks for as long as the job stays
            // starting or running.
            while (Convert.ToUInt16(job["JobState"]) == Job.Starting || Convert.ToUInt16(job["JobState"]) == Job.Running)
            {
                Thread.Sleep(50);
                job.Get();
            }
            // Any end state other than completed throws, carrying the job's ErrorDescription.
            if (Convert.ToUInt16(job["JobState"]) != Job.Completed)
            {
                throw new Exception("WMI job failed: " + job["ErrorDescription"]);
            }
        }

        private static ManagementObject GetFirstInstance(ManagementScope scope, string className)
        {
            // GetInstances enumerates all instances of the class, and only the first one is kept.
            ManagementClass cls = new ManagementClass(scope, new ManagementPath(className), null);
            return GetFirstObjectFromCollection(cls.GetInstances());
        }
    }
}
