/*
 * Plain data holders for a physical disk and the volumes on it; Disk keeps its Volume objects in a
 * list, and neither class has behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

using NimbusCommon;

namespace NimbusCommon.Physical
{
    public class Volume
    {
        public string driveLetter = "";
        public string label = "";
        public UInt64 size = 0;
        public UInt64 free = 0;
        public UInt64 used = 0;

        public int freePercent = 0;
        public int index = 0;
        public bool bootable = false;
        public bool primary = false;
        public bool utilityPartition = false;
        public string guid = "";
    }

    public class Disk
    {
        public string name;
        public string description;
        public int index;
        public UInt64 size = 0;
        /// <summary>
        /// Starts as an empty list, so callers can add volumes without a null check.
        /// </summary>
        public List<Volume> volumes = new List<Volume>();
        public bool hasUtilityPartition = false;
        public int partitionType = 0;
        public int bootPartitionIndex = 0;
        public bool iSCSI = false;
    }
}
