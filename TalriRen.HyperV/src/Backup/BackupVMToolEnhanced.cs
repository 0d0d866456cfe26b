/*
 * Prepares a host-side backup of one virtual machine's VHDs. It maps each VHD to its host volume
 * and collects the distinct volumes. It then creates VSS shadow copies of those volumes under one
 * job ID and gives, for each VHD, a path to its copy inside a shadow volume. The calls are meant
 * to run in order: buildAndPrepareVolumesToShadowCopy, buildShadowCopies, buildVHDList, then
 * cleanup. They share state through VHDVolumes, VolumesToShadowCopy and the VssProvider set by
 * buildShadowCopies.
 */
using System;
using System.Collections.Generic;
using TalriRen.HyperV.VSS;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV.Backup {
    public class BackupVMToolEnhanced {

        #region Variables
        VirtualMachine m_VM = null;
        List<VHD> m_VHDs = new List<VHD>();
        Host m_Host = null;
        VSSProvider m_vssProvider;
        /// <summary>
        /// Host volumes to snapshot; addVolumeIfNecessary keeps at most one entry per Volume ID.
        /// </summary>
        List<Volume> m_volumesToShadowCopy = new List<Volume>();

        // VHDs and their matching volumes
        List<VHDVolume> m_vhdVolumes = new List<VHDVolume>();

        /// <summary>
        /// Passed to the provider when shadow copies are created and when they are deleted, so both
        /// calls refer to the same job.
        /// </summary>
        int m_jobID = 0;
        #endregion


        #region Class
        /// <summary>
        /// Pairs a VHD with its volume; buildVHDList finds the volume by comparing VHD references.
        /// </summary>
        protected class VHDVolume {
            public VHD vhd;
            public Volume volume;
        }
        #endregion


        #region Properties

        protected List<VHDVolume> VHDVolumes {
            get { return m_vhdVolumes; }
            set { m_vhdVolumes = value; }
        }

        public VSSProvider VssProvider {
            get { return m_vssProvider; }
            set { m_vssProvider = value; }
        }

        public List<Volume> VolumesToShadowCopy {
            get { return m_volumesToShadowCopy; }
            set { m_volumesToShadowCopy = value; }
        }

        protected Host Host {
            get { return m_Host; }
            set { m_Host = value; }
        }


        protected List<VHD> VHDs {
            get { return m_VHDs; }
            set { m_VHDs = value; }
        }

        protected VirtualMachine VM {
            get { return m_VM; }
            set { m_VM = value; }
        }
        #endregion


        #region Methods

        // Constructor
        public BackupVMToolEnhanced(Host host, VirtualMachine vm, List<VHD> vhds, int jobID) {
            this.Host = host;
            this.VM = vm;
            this.VHDs = vhds;
            m_jobID = jobID;
        }

        // Build VolumesToShadowCopy
        // Also adds these to the other lists at the same time
        public virtual void buildAndPrepareVolumesToShadowCopy() {
            // Now get a list of volumes that need shadow copies
            // We need a list of all the volumes attached to this VM
            // These are the base volumes the VHDs lie on
            foreach (VHD vhd in VHDs) {
                // Resolves the volume for this VHD and adds it to VolumesToShadowCopy when its ID
                // is new.
                Volume vol = this.addAndPrepareVolumeForVHD(vhd);

                // Add to our list
                VHDVolume vhdVolume = new VHDVolume();
                vhdVolume.vhd = vhd;
                vhdVolume.volume = vol;
                VHDVolumes.Add(vhdVolume);
            }
        }

        /// <summary>
        /// Must follow the volume-list step, since the provider snapshots VolumesToShadowCopy as it
        /// stands now; the provider is kept for buildVHDList and cleanup.
        /// </summary>
        public virtual void buildShadowCopies() {
            VSSProvider vssProvider = new VSSProvider(this.Host, VolumesToShadowCopy);
            vssProvider.createShadowCopies(m_jobID);
            this.VssProvider = vssProvider;
        }

        public virtual List<string> buildVHDList() {
            List<string> VHDList = new List<string>();

            // Get the shadow copies
            foreach (VHD vhd in VHDs) {
                Volume shadowVol = null;
                foreach (VHDVolume vhdVol in VHDVolumes) {
                    // The first pair holding this same VHD object supplies the volume; with no
                    // match, shadowVol stays null and is passed on as it is.
                    if (vhd == vhdVol.vhd) {
                        shadowVol = vhdVol.volume;
                        break;
                    }
                }
                ShadowCopy sh = this.VssProvider.getShadowCopyForVolume(shadowVol);
                if (sh == null) {
                    throw new Exception("Host returned no VSS snapshots.");
                }
                // Volume
                string vol = @"\\?\Volume{" + sh.ExposeName + @"}\" + vhd.Path.Substring(2);
                VHDList.Add(vol);
            }
            return VHDList;
        }

        public virtual void cleanup() {
            // Relies on VssProvider, which buildShadowCopies sets.
            VssProvider.deleteShadowCopies(m_jobID);
        }

        protected virtual Volume addAndPrepareVolumeForVHD(VHD vhd) {
            VHDToVolume vhdToVol = new VHDToVolume(vhd);
            Volume vol = vhdToVol.Volume;

            // Add to our list
            VHDVolume vhdVolume = new VHDVolume();
            vhdVolume.vhd = vhd;
            vhdVolume.volume = vol;
            VHDVolumes.Add(vhdVolume);

            this.addVolumeIfNecessary(vol);

            return vol;
        }

        protected void addVolumeIfNecessary(Volume vol) {
            bool alreadyListed = false;
            foreach (Volume vol2 in VolumesToShadowCopy) {
                // Compared by ID, not by reference, so two VHDs on the same volume add it only
                // once.
                if (vol2.ID == vol.ID) {
                    alreadyListed = true;
                    break;
                }
            }
            if (!alreadyListed) {
                VolumesToShadowCopy.Add(vol);
            }
        }
        #endregion
    }
}
