using System.Collections.Generic;
using System.Linq;
using NimbusCommon;

namespace TalriRen.HyperV
{
    public static class StorageRepoFinder
    {
        //Retrieve the store from the host with the matching UUID 
        public static StorageRepo getStorageReportByID ( HostServer hs, string SRuuid)
        {
            HyperVWrapper hvw = new HyperVWrapper(hs);

            List<StorageRepo> sr = hvw.getStorageForHost();
            foreach (StorageRepo s in sr)
            {
                if (s.Uuid == SRuuid) //Found in match
                    return s;
            }
            return null;
        }
    }
}
