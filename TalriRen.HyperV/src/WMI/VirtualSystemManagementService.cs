/*
 * Wraps the Hyper-V virtual system management WMI service in typed methods, each of which makes
 * one call on the service and unpacks its named outputs. Every method goes through the base
 * class's Invoke or JobCall, passing the WMI method name and then alternating parameter names and
 * values. Paths go through Ref. Arrays of paths go through Array.ConvertAll with Ref. Embedded
 * instances are passed as the text the caller already holds. Out parameters are read before
 * ReturnValue, so one call gives callers both the result or job paths and the numeric return code.
 */
using System;
using System.Management;

namespace TalriRen.HyperV.WMI
{
    /// <summary>
    /// Msvm_VirtualSystemManagementService. The v1 (root\virtualization) methods and the v2 ones
    /// the callers use on newer hosts; embedded instances go as text, references as path text.
    /// </summary>
    public class VirtualSystemManagementService : WmiObject
    {
        /// <summary>
        /// Adds no fields of its own; every call goes to the object handed to the base class.
        /// </summary>
        public VirtualSystemManagementService(ManagementObject obj) : base(obj) { }

        public uint FormatError(string[] errors, out string errorMessage)
        {
            ManagementBaseObject o = Invoke("FormatError", "Errors", errors);
            // The cast uses as, so errorMessage is null when the output has no ErrorMessage or it
            // is not a string.
            errorMessage = o["ErrorMessage"] as string;
            return ReturnValue(o);
        }

        public uint CreateVirtualSystemSnapshot(ManagementPath sourceSystem, out ManagementPath job, out ManagementPath snapshotSettingData)
        {
            ManagementBaseObject o = Invoke("CreateVirtualSystemSnapshot", "SourceSystem", Ref(sourceSystem));
            // Both out paths are assigned before the return code is read, so they are set whatever
            // code comes back; OutPath decides what an absent value yields.
            job = OutPath(o, "Job");
            snapshotSettingData = OutPath(o, "SnapshotSettingData");
            return ReturnValue(o);
        }

        public uint RemoveVirtualSystemSnapshot(ManagementPath snapshotSettingData, out ManagementPath job)
        {
            // JobCall is used because this method's only output besides the return code is the job
            // path.
            return JobCall("RemoveVirtualSystemSnapshot", out job, "SnapshotSettingData", Ref(snapshotSettingData));
        }

        public uint RemoveVirtualSystemSnapshotTree(ManagementPath snapshotSettingData, out ManagementPath job)
        {
            // Same shape as RemoveVirtualSystemSnapshot; only the WMI method name differs.
            return JobCall("RemoveVirtualSystemSnapshotTree", out job, "SnapshotSettingData", Ref(snapshotSettingData));
        }

        public uint ModifyVirtualSystem(ManagementPath computerSystem, string systemSettingData, out ManagementPath job, out ManagementPath modifiedSettingData)
        {
            // systemSettingData is the embedded settings instance as text and is passed unchanged,
            // while the computer system goes as a reference.
            ManagementBaseObject o = Invoke("ModifyVirtualSystem", "ComputerSystem", Ref(computerSystem), "SystemSettingData", systemSettingData);
            job = OutPath(o, "Job");
            modifiedSettingData = OutPath(o, "ModifiedSettingData");
            return ReturnValue(o);
        }

        public uint AddVirtualSystemResources(string[] resourceSettingData, ManagementPath targetSystem, out ManagementPath job, out ManagementPath[] newResources)
        {
            // The TargetSystem pair is passed first even though it is the second argument; each
            // resource setting is embedded instance text, and OutPaths reads back the array of new
            // resource paths.
            ManagementBaseObject o = Invoke("AddVirtualSystemResources", "TargetSystem", Ref(targetSystem), "ResourceSettingData", resourceSettingData);
            job = OutPath(o, "Job");
            newResources = OutPaths(o, "NewResources");
            return ReturnValue(o);
        }

        public uint RemoveVirtualSystemResources(ManagementPath[] resourceSettingData, ManagementPath targetSystem, out ManagementPath job)
        {
            // Array.ConvertAll throws ArgumentNullException when resourceSettingData is null, so
            // nothing is sent in that case.
            return JobCall("RemoveVirtualSystemResources", out job, "TargetSystem", Ref(targetSystem),
                "ResourceSettingData", Array.ConvertAll(resourceSettingData, Ref));
        }

        public uint ModifyVirtualSystemResources(ManagementPath computerSystem, string[] resourceSettingData, out ManagementPath job)
        {
            // The resource settings travel as embedded text next to the machine reference, and
            // only the job path comes back.
            return JobCall("ModifyVirtualSystemResources", out job, "ComputerSystem", Ref(computerSystem), "ResourceSettingData", resourceSettingData);
        }

        public uint DefineVirtualSystem(string[] resourceSettingData, ManagementPath sourceSetting, string systemSettingData, out ManagementPath definedSystem, out ManagementPath job)
        {
            // Only sourceSetting goes through Ref; systemSettingData and each resource setting go
            // as text.
            ManagementBaseObject o = Invoke("DefineVirtualSystem", "SystemSettingData", systemSettingData,
                "ResourceSettingData", resourceSettingData, "SourceSetting", Ref(sourceSetting));
            definedSystem = OutPath(o, "DefinedSystem");
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }

        public uint DestroyVirtualSystem(ManagementPath computerSystem, out ManagementPath job)
        {
            return JobCall("DestroyVirtualSystem", out job, "ComputerSystem", Ref(computerSystem));
        }

        public uint ExportVirtualSystemEx(ManagementPath computerSystem, string exportDirectory, string exportSettingData, out ManagementPath job)
        {
            // The export directory and the export setting text are passed straight through
            // alongside the machine reference.
            return JobCall("ExportVirtualSystemEx", out job, "ComputerSystem", Ref(computerSystem),
                "ExportDirectory", exportDirectory, "ExportSettingData", exportSettingData);
        }

        public uint GetVirtualSystemImportSettingData(string importDirectory, out ManagementBaseObject importSettingData, out ManagementPath job)
        {
            ManagementBaseObject o = Invoke("GetVirtualSystemImportSettingData", "ImportDirectory", importDirectory);
            // The import settings come back as an embedded object rather than a path, so they are
            // cast instead of read with OutPath; the result is null if the value is missing or of
            // another type.
            importSettingData = o["ImportSettingData"] as ManagementBaseObject;
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }

        public uint GetSummaryInformation(uint[] requestedInformation, ManagementPath[] settingData, out ManagementBaseObject[] summaryInformation)
        {
            // Each setting path becomes reference text through Ref; a null settingData array
            // throws before any call is made.
            ManagementBaseObject o = Invoke("GetSummaryInformation", "SettingData", Array.ConvertAll(settingData, Ref),
                "RequestedInformation", requestedInformation);
            // A missing or non-array result becomes an empty array, so callers can loop without a
            // null check; for example, no SummaryInformation gives length 0.
            summaryInformation = o["SummaryInformation"] as ManagementBaseObject[] ?? new ManagementBaseObject[0];
            return ReturnValue(o);
        }

        /// <summary>
        /// v2 DefineSystem with no resource settings and no reference configuration.
        /// </summary>
        public uint DefineSystem(string systemSettings, out ManagementPath resultingSystem, out ManagementPath job)
        {
            ManagementBaseObject o = Invoke("DefineSystem", "SystemSettings", systemSettings);
            resultingSystem = OutPath(o, "ResultingSystem");
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }

        /// <summary>
        /// v2 AddResourceSettings: the resources go to the settings of the computer system found in
        /// the scope.
        /// </summary>
        public uint AddResouceSettings(string[] resourceSettings, ManagementPath computerSystem, out ManagementPath job, out ManagementPath[] resultingResourceSettings, ManagementScope scope)
        {
            // The computer system path is bound to the given scope to form a live object, and its
            // settings object is looked up first because the v2 method is given the settings, not
            // the machine.
            ManagementObject settings = HVWmiUtils.GetVirtualMachineSettings(new ManagementObject(scope, computerSystem, null));
            // settings.Path.Path is the full path string of the settings object, sent as the
            // AffectedConfiguration reference.
            ManagementBaseObject o = Invoke("AddResourceSettings", "AffectedConfiguration", settings.Path.Path, "ResourceSettings", resourceSettings);
            job = OutPath(o, "Job");
            resultingResourceSettings = OutPaths(o, "ResultingResourceSettings");
            return ReturnValue(o);
        }

        /// <summary>
        /// v2 ModifyResourceSettings; the resources name their machine themselves.
        /// </summary>
        public uint ModifyResourceSettings(ManagementPath computerSystem, string[] resourceSettings, out ManagementPath job)
        {
            // Only ResourceSettings is sent, so the job path is the sole output besides the return
            // code.
            return JobCall("ModifyResourceSettings", out job, "ResourceSettings", resourceSettings);
        }

        /// <summary>
        /// v2 ModifySystemSettings with the changed settings instance.
        /// </summary>
        public uint ModifySystemSettings(ManagementObject systemSettings)
        {
            ManagementPath job;
            // GetText with CimDtd20 serializes the whole instance, changed properties included, as
            // CIM DTD 2.0 XML text; the job path is dropped, so callers get only the return code.
            return JobCall("ModifySystemSettings", out job, "SystemSettings", systemSettings.GetText(TextFormat.CimDtd20));
        }
    }
}
