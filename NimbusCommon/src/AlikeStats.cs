/*
 * Gathers installation-wide counts into one object and serialises them as a single pipe-separated
 * line. loadData takes host, pool, VM and schedule counts from the manager and the database, and
 * reads the remaining figures from named statistics. getString then writes them out in a fixed
 * positional order, so a fresh instance should be loaded once before it is read.
 */
using System.Collections.Generic;

namespace NimbusCommon
{
	public class AlikeStats
	{
		private int numHosts = 0;
		private int numPools = 0;
		private int numSeenVms = 0;
		private int numProtectedVms = 0;
		private int numSchedules = 0;
		private int numBlocks = 0;
		private int numBDBs = 0;
		private long virtualStored = 0;
		private long actualStored = 0;
		private int alikeOS = 0;
		private int numVMFiles = 0;
		private int numCorruptVMFiles = 0;
		private int numActiveGrovels = 0;
		private int numberOfJobsRun = 0;
		private int numberOfJobsRunFailed = 0;
		private int numberOfRestoreJobsRun = 0;
		private int numberOfRestoreJobsFailed = 0;
		private int avgJobSpeed = 0;
		
		
		/// <summary>
		/// Emits 18 values joined by '|' in an order that differs from the field order:
		/// virtualStored follows numBDBs and actualStored comes last. A reader of the line must
		/// therefore go by position, not by the order the fields are declared.
		/// </summary>
		public string getString()
		{
			return numHosts +"|"+numPools+"|"+numSeenVms+"|"+numProtectedVms+"|"+numSchedules
                +"|"+numBlocks + "|" + numBDBs + "|" + virtualStored + "|" + alikeOS +
                "|" + numVMFiles + "|" + numCorruptVMFiles + "|" + numActiveGrovels + 
				"|"+numberOfJobsRun + "|"+numberOfJobsRunFailed+"|"+numberOfRestoreJobsRun+"|"+numberOfRestoreJobsFailed+"|"+avgJobSpeed+"|"+actualStored;	
		}
		 
		public void loadData(ScheduleJobManager manager)
		{
			List<HostServer> hosts = manager.getAllHosts ();
			
			// When the host list is null the count keeps its prior value, which is 0 on a new
			// instance.
			if (hosts != null)
				numHosts = hosts.Count;

			
			// Keying by PoolID collapses duplicates, so this counts distinct pools; hosts in pools
			// A, A and B give numPools 2.
			Dictionary<string, string > poolsById = new Dictionary<string, string>();
			
			if (hosts != null) {
				foreach (HostServer host in hosts) {
					poolsById[host.PoolID] = host.PoolID;
				}
			}
			
			numPools = poolsById.Count;
			 
			
			List<JobVmDetail> vms = DBManager.Instance.getAllbackupVms (1);
			
			if (vms != null)
				numProtectedVms = vms.Count;

            List<Schedule> schedules = manager.getSchedules(false);

            // numSchedules is only added to and never reset, so the total assumes loadData runs
            // once per instance; it counts only schedules that are active and not offsite.
            if (schedules != null)
            {
                foreach (Schedule sch in schedules)
                {
                    if (sch.IsActive && !sch.IsOffsite)
                        numSchedules++;
                }
            }

			string val = manager.getStatistic("numberOfBlocks");
            
			// TryParse writes 0 when the statistic is null or not a number, so a missing statistic
			// reads as 0 rather than keeping an earlier value.
			int.TryParse(val, out numBlocks);

            val = manager.getStatistic("numberOfBDBFiles");
            int.TryParse(val, out numBDBs);

			val = manager.getStatistic("virtualBytesStored");
			long.TryParse(val, out virtualStored);

            val = manager.getStatistic("actualBytesConsumed");
            long.TryParse(val, out actualStored);

            alikeOS = (int)OSDetection.getOSVersion();

            val = manager.getStatistic("numberOfVMFiles");
            int.TryParse(val, out numVMFiles);

            val = manager.getStatistic("numberOfCorruptVMFiles");
            int.TryParse(val, out numCorruptVMFiles);

            val = manager.getStatistic("numberOfActiveGrovels");
            int.TryParse(val, out numActiveGrovels);

            val = manager.getStatistic("numberOfJobsRun");
            int.TryParse(val, out numberOfJobsRun);

            val = manager.getStatistic("numberOfJobsRunFailed");
            int.TryParse(val, out numberOfJobsRunFailed);

            val = manager.getStatistic("numberOfRestoreJobsRun");
            int.TryParse(val, out numberOfRestoreJobsRun);

            val = manager.getStatistic("numberOfRestoreJobsFailed");
            int.TryParse(val, out numberOfRestoreJobsFailed);

            val = manager.getStatistic("averageJobSpeed");
            int.TryParse(val, out avgJobSpeed);

            val = manager.getStatistic("numberOfNonABDVMs");
			int.TryParse (val, out numSeenVms);
		}
	}
}
