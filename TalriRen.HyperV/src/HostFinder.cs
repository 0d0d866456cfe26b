/*
 * Looks up hosts in a NativeImpl's licensed host list, fetching that list afresh on each call.
 * Hyper-V entries are wrapped in HyperVWrapper to get their Host objects, while lookup by ID
 * returns the raw HostServer.
 */
using NimbusCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace TalriRen.HyperV
{
    public static class HostFinder
    {
        public static List<TalriRen.HyperV.Computer.Host> getAllKnownHosts(NativeImpl native)
        {
            List<HostServer> hostServers = native.getLicensedHosts();

            // The capacity is the full list size, which is an upper bound because non-Hyper-V
            // hosts are skipped.
            List<TalriRen.HyperV.Computer.Host> hyperVHosts = new List<TalriRen.HyperV.Computer.Host>(hostServers.Count);

            foreach (HostServer hs in hostServers)
            {
                if (hs.Type == VirtType.HYPER_V)
                {
                    HyperVWrapper hv = new HyperVWrapper(hs);

                    hyperVHosts.Add(hv.Host);
                }
            }

            return hyperVHosts;
        }

        public static HostServer getHostServerByID(NativeImpl native, string id)
        {
            List<HostServer> hostServers = native.getLicensedHosts();

            foreach (HostServer hs in hostServers)
            {
                // This is an ordinal, case-sensitive match, and the first match wins. A null
                // result means no licensed host has this ID.
                if(hs.UUID == id)
                {
                    return hs;
                }
            }
            return null;
        }

        public static TalriRen.HyperV.Computer.Host getHostForHostServer(HostServer hs)
        {
            HyperVWrapper hv = new HyperVWrapper(hs);

            return hv.Host;
        }
    }
}
