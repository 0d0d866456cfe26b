#region using

using System.Collections.Generic;
using NimbusCommon;

#endregion

namespace TalriRen.HyperV
{
    /// <summary>
    /// Looks up volumes by matching each host volume ID against the IDs of the storage repositories
    /// reported for that host.
    /// </summary>
    public static class VolumeFinder
    {
        /// <summary>
        /// Returns a Volume that is visible on both the Host and one of the host's Storage Repositories.
        /// </summary>
        /// <param name="hostServer">the HostServer object.</param>
        /// <param name="srUUID">the Storage Repository UUID.</param>
        /// <returns>the Volume or NULL if none is found.</returns>
        public static Computer.Volume getVolume(HostServer hostServer, string srUUID)
        {
            HyperVWrapper hyperVWrapper = new HyperVWrapper(hostServer);
            Computer.Host host = hyperVWrapper.Host;

            List<StorageRepo> storageRepos = hyperVWrapper.getStorageForHost();

            // Stays null when the host reports no repositories or no volume ID matches, which
            // callers must handle.
            Computer.Volume volume = null;
            foreach (StorageRepo storageRepo in storageRepos)
            {
                foreach (Computer.Volume tmpVolume in host.Volumes)
                {
                    // Only the repository with the given UUID is matched, by its volume ID.
                    if (storageRepo.Uuid == srUUID && tmpVolume.ID == storageRepo.Id)
                    {
                        volume = tmpVolume;
                        break;
                    }
                }
            }

            return volume;
        }
    }
}
