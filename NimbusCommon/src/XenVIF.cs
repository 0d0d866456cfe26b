using System;
using NimbusCommon;

namespace XenServer
{
    /// <summary>
    /// A machine's network interface as VMMetaInfo serialises it (key "VIFS") and XenVMMetaInfo
    /// reads it back.
    /// </summary>
    [Serializable]
    public class XenVIF
    {
        public string uuid;
        public string mac;
        public int mtu;
        public vNetwork network;
    }

    /// <summary>
    /// A machine's disk as VMMetaInfo serialises it (key "VBDS") and XenVMMetaInfo reads it back.
    /// </summary>
    [Serializable]
    public class XenVBD
    {
        public string uuid;
        public string name;
        public string description;
        public long size;
        public bool bootable;
        public string device;
        public string userdevice;
        public int type;
        public string vdi;
    }
}
