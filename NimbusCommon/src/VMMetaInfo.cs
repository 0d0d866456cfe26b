/*
 * Stores what recreating a machine needs and serialises itself by hand. GetObjectData writes each
 * scalar under a fixed key and each dictionary as a flat key/value string list. It copies the qVIF
 * and qVBD lists into XenVIF and XenVBD lists, which are BinaryFormatter-serialised and
 * Base64-encoded. The protected constructor reads the same keys and undoes each step. The key
 * strings in the two methods must stay identical, because SerializationInfo throws when asked for
 * a key it does not hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using XenServer;

namespace NimbusCommon
{
    /// <summary>
    /// What a machine needs to be created again on restore: CPUs, memory, boot settings, platform
    /// flags, NICs (vifs) and disks (vbds). Serialised under the keys that XenVMMetaInfo reads; the
    /// NICs and disks travel as Base64 lists of XenVIF and XenVBD.
    /// </summary>
    [Serializable]
    public class VMMetaInfo : ISerializable
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Uuid { get; set; }
        public long NumCPUs { get; set; }
        public int CPUpriority { get; set; }

        public long Memory { get; set; }
        public long MemoryDynamicMin { get; set; }
        public long MemoryDynamicMax { get; set; }
        public long MemoryStaticMin { get; set; }
        public long MemoryStaticMax { get; set; }
        public long MemoryTarget { get; set; }

        public string PVArgs { get; set; }
        public string PVBootloader { get; set; }
        public string PVBootloaderArgs { get; set; }
        public string PVKernel { get; set; }

        public Dictionary<string, string> HVMBootParams { get; set; }
        public string HVMBootPolicy { get; set; }
        public double HVMShadowMultiplier { get; set; }
        public Dictionary<string, string> Platform { get; set; }
        public bool isGen2;

        /// <summary>
        /// Field initialisers run before every constructor body, so both lists exist on the
        /// deserialising path too, and its loops only append.
        /// </summary>
        public List<qVIF> vifs = new List<qVIF>();
        public List<qVBD> vbds = new List<qVBD>();

        /// <summary>
        /// These are the defaults the reading constructor starts from through this(): empty maps,
        /// and 1.0 as the multiplier that stays when the stored text does not parse.
        /// </summary>
        public VMMetaInfo()
        {
            HVMBootParams = new Dictionary<string, string>();
            Platform = new Dictionary<string, string>();
            HVMShadowMultiplier = 1.0;
        }

        protected VMMetaInfo(SerializationInfo info, StreamingContext ctxt) : this()
        {
            Name = info.GetString("name");
            Description = info.GetString("description");
            Uuid = info.GetString("uuid");
            NumCPUs = info.GetInt64("numCPUs");
            CPUpriority = info.GetInt32("cpuPriority");
            Memory = info.GetInt64("memory");
            MemoryDynamicMin = info.GetInt64("memoryDynamicMin");
            MemoryDynamicMax = info.GetInt64("memoryDynamicMax");
            MemoryStaticMin = info.GetInt64("memoryStaticMin");
            MemoryStaticMax = info.GetInt64("memoryStaticMax");
            MemoryTarget = info.GetInt64("memoryTarget");
            PVArgs = info.GetString("pVArgs");
            PVBootloader = info.GetString("pVBootloader");
            PVBootloaderArgs = info.GetString("pVBootloaderArgs");
            PVKernel = info.GetString("pVKernel");
            // The stored value is the flat list written by flatten. A null list yields an empty
            // map.
            HVMBootParams = unflatten((List<string>)info.GetValue("hVMBootParams", typeof(List<string>)));
            HVMBootPolicy = info.GetString("hVMBootPolicy");
            double multiplier;
            // The multiplier travels as text. If it fails to parse, the 1.0 set by the default
            // constructor stays.
            if (Double.TryParse(info.GetString("hVMShadowMultiplier"), out multiplier))
            {
                HVMShadowMultiplier = multiplier;
            }
            Platform = unflatten((List<string>)info.GetValue("platform", typeof(List<string>)));
            // Only the presence of the key matters; its value is ignored.
            isGen2 = Platform.ContainsKey("Microsoft:Hyper-V:SubType:2");

            // VIFS must hold the Base64 text written by GetObjectData. Each decoded XenVIF is
            // copied field by field into a qVIF, the type the rest of this class works with.
            foreach (XenVIF x in fromBase64<List<XenVIF>>(info.GetString("VIFS")))
            {
                qVIF v = new qVIF();
                v.mac = x.mac;
                v.mtu = x.mtu;
                v.network = x.network;
                v.uuid = x.uuid;
                vifs.Add(v);
            }
            foreach (XenVBD x in fromBase64<List<XenVBD>>(info.GetString("VBDS")))
            {
                qVBD b = new qVBD();
                b.bootable = x.bootable;
                b.description = x.description;
                b.device = x.device;
                b.name = x.name;
                b.size = x.size;
                b.type = x.type;
                b.userdevice = x.userdevice;
                b.uuid = x.uuid;
                b.vdi = x.vdi;
                vbds.Add(b);
            }
        }

        /// <summary>
        /// Mirror of the reading constructor: every key written here is read there. Only the names
        /// must match, not the order of the AddValue calls.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("name", Name);
            info.AddValue("description", Description);
            info.AddValue("uuid", Uuid);
            info.AddValue("numCPUs", NumCPUs);
            info.AddValue("cpuPriority", CPUpriority);
            info.AddValue("memory", Memory);
            info.AddValue("memoryDynamicMin", MemoryDynamicMin);
            info.AddValue("memoryDynamicMax", MemoryDynamicMax);
            info.AddValue("memoryStaticMin", MemoryStaticMin);
            info.AddValue("memoryStaticMax", MemoryStaticMax);
            info.AddValue("memoryTarget", MemoryTarget);
            info.AddValue("pVArgs", PVArgs);
            info.AddValue("pVBootloader", PVBootloader);
            info.AddValue("pVBootloaderArgs", PVBootloaderArgs);
            info.AddValue("pVKernel", PVKernel);
            info.AddValue("hVMBootParams", flatten(HVMBootParams));
            info.AddValue("hVMBootPolicy", HVMBootPolicy);
            // Written as a string, to be read back with Double.TryParse.
            info.AddValue("hVMShadowMultiplier", HVMShadowMultiplier.ToString());
            info.AddValue("platform", flatten(Platform));

            // The items are copied into XenVIF and XenVBD because the reading constructor casts
            // the decoded payloads to List<XenVIF> and List<XenVBD>.
            List<XenVIF> xvifs = new List<XenVIF>();
            foreach (qVIF v in vifs)
            {
                XenVIF x = new XenVIF();
                x.mac = v.mac;
                x.mtu = v.mtu;
                x.network = v.network;
                x.uuid = v.uuid;
                xvifs.Add(x);
            }
            List<XenVBD> xvbds = new List<XenVBD>();
            foreach (qVBD b in vbds)
            {
                XenVBD x = new XenVBD();
                x.bootable = b.bootable;
                x.description = b.description;
                x.device = b.device;
                x.name = b.name;
                x.size = b.size;
                x.type = b.type;
                x.userdevice = b.userdevice;
                x.uuid = b.uuid;
                x.vdi = b.vdi;
                xvbds.Add(x);
            }
            info.AddValue("VIFS", toBase64(xvifs));
            info.AddValue("VBDS", toBase64(xvbds));
        }

        /// <summary>
        /// A dictionary travels as a flat list: key, value, key, value ...
        /// </summary>
        protected static List<string> flatten(Dictionary<string, string> map)
        {
            // For example, {"a":"1","b":"2"} becomes ["a","1","b","2"], with pairs in the
            // dictionary's enumeration order. A null map gives an empty list, which unflatten
            // turns back into an empty map.
            List<string> flat = new List<string>();
            if (map == null)
            {
                return flat;
            }
            foreach (KeyValuePair<string, string> kv in map)
            {
                flat.Add(kv.Key);
                flat.Add(kv.Value);
            }
            return flat;
        }

        /// <summary>
        /// Rebuilds pairs from even and odd positions, and the loop stops when no value follows. So
        /// ["a","1","b"] gives {a:1} and drops "b", and a repeated key keeps its last value:
        /// ["a","1","a","2"] gives {a:2}.
        /// </summary>
        protected static Dictionary<string, string> unflatten(List<string> flat)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (flat == null)
            {
                return map;
            }
            for (int i = 0; i + 1 < flat.Count; i += 2)
            {
                map[flat[i]] = flat[i + 1];
            }
            return map;
        }

        /// <summary>
        /// Serialises the whole object graph with BinaryFormatter, then Base64-encodes it so it
        /// fits a string entry.
        /// </summary>
        private static string toBase64(object o)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, o);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Reverses toBase64. A null or malformed string makes Convert.FromBase64String throw, and
        /// a payload of another type makes the cast throw InvalidCastException.
        /// </summary>
        private static T fromBase64<T>(string s)
        {
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(s)))
            {
                return (T)new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
