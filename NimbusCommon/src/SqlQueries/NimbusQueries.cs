/*
 * Keeps a fixed table of SQL statement texts keyed by name, filled once in the constructor, and
 * hands them out by key. The statements use ? placeholders, so callers must bind values by
 * position in the order the placeholders appear. A lookup of an unknown key throws instead of
 * returning null.
 */
using System;
using System.Collections.Generic;

namespace SqlQueries
{
	public class NimbusQueries
	{
		/// <summary>
		/// Maps a query name to its SQL text; private, so only loadQueries fills it.
		/// </summary>
		private Dictionary<string, string> queries = new Dictionary<string, string>();
		public NimbusQueries()
		{
			loadQueries();
		}
		/// <summary>
		/// Assigns through the indexer, so calling it again simply rewrites the same entries
		/// without throwing on existing keys.
		/// </summary>
		public void loadQueries()
		{
			queries["GET_VM_BY_ID"] = "SELECT * from vm where vmid=? order by VMName desc";
			queries["GET_VM_BY_HOSTID"] = "SELECT * from vm where hostid=? and deleteFlag is NULL order by VMName desc";
			queries["GET_VM_BY_GUID"] = "SELECT * from vm where uuid=? order by VMName desc";
			// Two placeholders: the vmid first, then the version number.
			queries["GET_VM_VERSION_BY_ID"] = "select * from vm, vm_version where vm.vmid = vm_version.vmid and vm.vmid=? and vm_version.VMVersion=?";
			// Skips soft-deleted rows and names starting with either template prefix; grouping by
			// vmid gives one row per VM.
			queries["GET_ALL_VMS"] = "SELECT * FROM vm WHERE deleteFlag is null and vmname not like 'ABD target%' and VMName not like 'QS ABD Template%' group by vmid order by vmname";

			queries["GET_ALL_VMS_ALL"] = "SELECT * from vm WHERE vmname not like 'ABD target%' and VMName not like 'QS ABD Template%' order by VMName desc";
			queries["GET_ALL_VMS_WITH_VERSIONS"] = "SELECT t1.* FROM vm t1 LEFT JOIN vm_version t2 ON t1.VMID = t2.VMID WHERE t2.VMID IS NOT NULL and t1.vmname not like 'ABD target%' and t1.VMName not like 'QS ABD Template%' group by t1.vmid order by t1.VMName desc";
			queries["GET_ALL_VMS_WITHOUT_VERSIONS"] = "SELECT t1.* FROM vm t1 LEFT JOIN vm_version t2 ON t1.VMID = t2.VMID WHERE t2.VMID IS NULL and t1.vmname not like 'ABD target%' and t1.VMName not like 'QS ABD Template%' group by t1.vmname order by t1.VMName desc";
			queries["GET_ALL_VMS_WITHOUT_VERSIONS_ON_HOST"] = "SELECT t1.* FROM vm t1 LEFT JOIN vm_version t2 ON t1.VMID = t2.VMID WHERE t2.VMID IS NULL and t1.hostID=? and t1.vmname not like 'ABD target%' and t1.VMName not like 'QS ABD Template%' group by t1.vmname order by t1.VMName desc";
			// Deletes only VMs on the given host that have no version rows and are not listed in
			// schedule_vms.
			queries["DELETE_ALL_VMS_WITHOUT_VERSIONS_ON_HOST"] = "delete from vm where hostID=? and vmid not in (select vmid from vm_version) and vmid not in (select vmid from schedule_vms)";
			queries["GET_ALL_VMS_BY_PATTERN"] = "SELECT * from vm where vmname like ? group by vmid order by VMName desc";
			queries["GET_ALL_VERSIONS_FOR_VM_BY_ID"] = "select * from vm, vm_version where vm.vmid = vm_version.vmid and vm.vmid=? order by vm_version.timestamp desc";
			queries["GET_ALL_VERSIONS_FOR_VM_BY_UUID"] = "SELECT * from vm, vm_version where vm.uuid=? and vm.vmid=vm_version.vmid order by vm_version.timestamp desc";
			// Counts file rows with a negative committed value whose version has action 1 or -3,
			// for the VM with the given uuid.
			queries["VM_CORRUPTION_NUM"] = "select count(*) from vm v, vm_files vf, vm_version vmv WHERE v.uuid=? AND v.vmid = vf.vmid and vmv.vmid = v.vmid and vf.committed < 0 and vf.vmversion = vmv.vmversion and (vmv.action ==1 or vmv.action  ==-3)";
			queries["GET_HOST"] = "SELECT * from host where hostID=? and deleteFlag is null";
			queries["GET_SCHEDULE"] = "SELECT * from schedule where scheduleID=?";
			queries["DELETE_SINGLE_VM_VERSION"] = "DELETE from vm_version where vmid=? and vmversion=?";
			queries["DELETE_ALL_VM_VERSIONS"] = "DELETE from vm_version where vmid=?";
			queries["DELETE_VM_ENTRY"] = "DELETE from vm where vmid=?";

			queries["GET_AUTH_BY_ID"] = "SELECT * from AUTHPROFILE where id=?";
			queries["GET_DEFAULT_AUTH"] = "SELECT * from AUTHPROFILE where isDefault=1";
			queries["GET_VM_FILES"] = "SELECT * from VM_Files WHERE VMID=? AND VMVersion=?";
			// Binding order is the committed value, then vmid, then vmversion.
			queries["UPDATE_VM_VERSION_VAULT_STATUS"] = "UPDATE VM_Version set committed=? WHERE vmid=? AND vmversion=?";

		}

		public string getQuery(string key)
		{
			// A misspelled key is caught only here, at call time, as a plain Exception naming the
			// key.
			if (queries.ContainsKey(key))
			{
				return queries[key];
			}
			else
				throw new Exception("Could not find Query: " + key);
		}
	}
}
