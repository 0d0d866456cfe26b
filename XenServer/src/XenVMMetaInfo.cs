/*
 * Rebuilds a Xen virtual machine description from serialization data: plain values such as name,
 * CPU, memory and boot settings are read by key, while the network interface and disk lists arrive
 * as Base64 text holding binary-formatted lists. Each XenVIF and XenVBD is copied field by field
 * into qVIF and qVBD entries appended to the vifs and vbds collections. Saving delegates to the
 * base class, and a parameterless constructor allows building an instance directly.
 */
using NimbusCommon;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters;
using System.IO;

namespace XenServer {
    [Serializable]
    public class XenVMMetaInfo : VMMetaInfo {
        #region Serializable Methods

        /// <summary>
        /// Every key read here must be present in the info, since GetValue throws for a missing
        /// key, and the casts assume the stored types match exactly.
        /// </summary>
        public XenVMMetaInfo(SerializationInfo info, StreamingContext ctxt) {
            Name = (string)info.GetValue("name", typeof(string));
            Description = (string)info.GetValue("description", typeof(string));
            Uuid = (string)info.GetValue("uuid", typeof(string));
            NumCPUs = (long)info.GetValue("numCPUs", typeof(long));
            CPUpriority = (int)info.GetValue("cpuPriority", typeof(int));

            Memory = (long)info.GetValue("memory", typeof(long));
            MemoryDynamicMin = (long)info.GetValue("memoryDynamicMin", typeof(long));
            MemoryDynamicMax = (long)info.GetValue("memoryDynamicMax", typeof(long));
            MemoryStaticMin = (long)info.GetValue("memoryStaticMin", typeof(long));
            MemoryStaticMax = (long)info.GetValue("memoryStaticMax", typeof(long));
            MemoryTarget = (long)info.GetValue("memoryTarget", typeof(long));

            PVArgs = (string)info.GetValue("pVArgs", typeof(string));
            PVBootloader = (string)info.GetValue("pVBootloader", typeof(string));
            PVBootloaderArgs = (string)info.GetValue("pVBootloaderArgs", typeof(string));
            PVKernel = (string)info.GetValue("pVKernel", typeof(string));

            HVMBootParams = unflatten((List<string>)info.GetValue("hVMBootParams", typeof(List<string>)));
            HVMBootPolicy = (string)info.GetValue("hVMBootPolicy", typeof(string));
            // The multiplier is stored as text and falls back to 1.0 when it does not parse under
            // the current culture; for example "2.5" gives 2.5, while null or "abc" gives 1.0.
            string shadowMultiplier = (string)info.GetValue("hVMShadowMultiplier", typeof(string));
            HVMShadowMultiplier = 1.0;
            double parsedDouble = 0.0;
            if (Double.TryParse(shadowMultiplier, out parsedDouble)) {
                HVMShadowMultiplier = parsedDouble;
            }

            Platform = unflatten((List<string>)info.GetValue("platform", typeof(List<string>)));

            String serializedVifString, serializedVbdString;
            
            // Both strings are Base64 encodings of binary-formatted lists, so each is decoded to
            // bytes and then deserialized before its entries are copied.
            serializedVifString = (String)info.GetValue("VIFS", typeof(string));
            serializedVbdString = (string)info.GetValue("VBDS", typeof(string));

            ////////////////////////////////////////////////////////////////////////////////
            /// Handle VIF List
            ///
            byte[] data = Convert.FromBase64String(serializedVifString);
            MemoryStream memStream = new MemoryStream(data);
            BinaryFormatter binForm = new BinaryFormatter();
            // Each entry is copied into a new qVIF and appended, so entries already in vifs are
            // kept and duplicates are not filtered.
            var xenVifs = (List<XenVIF>)binForm.Deserialize(memStream);
            qVIF v;
            foreach (var i in xenVifs) {
                v = new qVIF();
                v.mac = i.mac;
                v.mtu = i.mtu;
                v.network = i.network;
                v.uuid = i.uuid;
                vifs.Add(v);
            }

            ////////////////////////////////////////////////////////////////////////////////
            /// Handle VBD List
            ///
            data = Convert.FromBase64String(serializedVbdString);
            memStream = new MemoryStream(data);
            binForm = new BinaryFormatter();
            // The VBD list follows the same decode, deserialize and copy steps, with every disk
            // field carried over into a new qVBD appended to vbds.
            var xenVbds = (List<XenVBD>)binForm.Deserialize(memStream);
            qVBD b;
            foreach (var i in xenVbds) {
                b = new qVBD();
                b.bootable = i.bootable;
                b.description = i.description;
                b.device = i.device;
                b.name = i.name;
                b.size = i.size;
                b.type = i.type;
                b.userdevice = i.userdevice;
                b.uuid = i.uuid;
                b.vdi = i.vdi;
                vbds.Add(b);
            }
        }
        #endregion

        #region Non-Serializable Methods

        /// <summary>
        /// Leaves all properties at their defaults.
        /// </summary>
        public XenVMMetaInfo() {
        }
        #endregion
        #region ISerializable Members

        /// <summary>
        /// Hides rather than overrides the base method and only forwards to it; the constructor
        /// above reads by key, so the names written must match those keys.
        /// </summary>
        public new void GetObjectData(SerializationInfo info, StreamingContext ctxt) {
            base.GetObjectData(info, ctxt);
        }

        #endregion
    }
}
