/*
 * Holds the settings for one disk processing run as a plain bag of public fields, with no checks
 * on their values. The constructor gives every field a value, so string fields start empty rather
 * than null and numeric fields start at fixed defaults. Clone builds a new instance and copies
 * every field into it, so a caller can change the copy's fields without touching the original,
 * while reference fields such as strings point to the same objects.
 */
using System;

namespace NimbusCommon
{
    /// <summary>
    /// Options passed to a disk processing run; every field is public, so defaults set in the
    /// constructor apply only to new instances.
    /// </summary>
    public class mungeOptions : ICloneable
    {
        public ulong diskSize;
        public int vssTimeoutSec;
        public bool forceRestore;
        public bool useComp;
        public bool useEnc;
        public bool doMunge;
        public bool doReplication;
        public bool skipBootVolume;
        public bool requireSystemPartition;
        public String encPass;
        public String dsUNCPath;
        public String dsUser;
        public String dsPass;
        public String dsDomain;
        public String targetAddress;
        public String dsLocalPath;
        public int diskPosition;
        public long jobID;
        public long vmID;
        public String baseMsg;
        public String fileName;
        public bool justBorn;
        public bool paranoid;
        public int blockSize;
        public int numThreads;
        public int queueDepth;
        public int tcpPort;
        public bool dismountVolumes;
        public String localMungerPath;
        public String localBinaryBasePath;
        public bool forceQHBThrottle;
        /// <summary>
        /// A string, unlike the other skip flags, which are bools; it starts empty.
        /// </summary>
        public String skipMBR;
        public bool validateUniversalRestore;
        public bool skipBCDUpdate; 

        /// <summary>
        /// Sets all 34 fields explicitly, including those whose values equal the language defaults,
        /// so every field's starting value is visible in one place.
        /// </summary>
        public mungeOptions() {
            // Seconds: 5 * 60 = 300.
            vssTimeoutSec = 5 * 60; // 5 minutes
            dismountVolumes = false;
            forceRestore = false;
            paranoid = false;
            useComp = false;
            useEnc = false;
            doMunge = false;
            doReplication = false;
            encPass = "";
            dsLocalPath = "";
            dsUNCPath = "";
            dsUser = "";
            dsPass = "";
            dsDomain = "";
            targetAddress = "";
            diskPosition = 0;
            jobID = 0;
            vmID = 0;
            baseMsg = "";
            fileName = "";
            justBorn = false;
            // 512 is the same value as the blockSize default in the settings template.
            blockSize = 512;
            // 10 is the same value as the mungerThreadCount default in the settings template.
            numThreads = 10;
            tcpPort = 2812;
            localMungerPath = "";
            forceQHBThrottle = false;
            localBinaryBasePath = "";
            skipBootVolume = false;
            requireSystemPartition = false;
            skipMBR = "";
            validateUniversalRestore = false;
            queueDepth = 16;
            diskSize = 0;
            skipBCDUpdate = false;
        }
 
        /// <summary>
        /// Shallow member-by-member copy.
        /// </summary>
        public object Clone() {
            // In the initializer each left-hand name is a member of the new object, while
            // unqualified right-hand names such as doMunge still read this instance's fields, so
            // writing this.x or plain x copies the same way; the constructor's defaults run first
            // and are then overwritten.
            return new mungeOptions() { vssTimeoutSec = this.vssTimeoutSec, forceRestore = this.forceRestore, doMunge = doMunge,
                useComp = this.useComp, useEnc = this.useEnc, encPass = this.encPass, dsPass = dsPass, dsUser = dsUser, dsDomain = dsDomain, dsUNCPath = dsUNCPath,  diskPosition = diskPosition,
                jobID = jobID, vmID = vmID, baseMsg = baseMsg, fileName = fileName, justBorn = justBorn, paranoid = paranoid, blockSize = blockSize, numThreads = numThreads,
                tcpPort = tcpPort, dismountVolumes = dismountVolumes, doReplication = doReplication, targetAddress = targetAddress, localMungerPath = localMungerPath,
                dsLocalPath = dsLocalPath, forceQHBThrottle = forceQHBThrottle, localBinaryBasePath = localBinaryBasePath, skipBootVolume = skipBootVolume, 
                skipMBR = skipMBR, requireSystemPartition = requireSystemPartition, validateUniversalRestore = validateUniversalRestore,
                queueDepth = queueDepth, diskSize = diskSize, skipBCDUpdate = skipBCDUpdate
            };
        }
    }
}
