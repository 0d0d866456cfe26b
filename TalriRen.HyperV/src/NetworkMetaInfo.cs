/*
 * Copies a network's ID and name into a small serializable record and writes or reads them under
 * the keys "Uuid" and "Name" through the ISerializable pattern. The deserialization constructor
 * and GetObjectData must use the same key strings, or stored data cannot be read back.
 */
using System;
using System.Runtime.Serialization;
using TalriRen.HyperV.Networking;

namespace TalriRen.HyperV
{
    [Serializable()]
	public class NetworkMetaInfo : ISerializable
	{        
        // network name
        private string name;

        // network unique id
        private string uuid;

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string Uuid
        {
            get
            {
                return this.uuid;
            }
            set
            {
                this.uuid = value;
            }
        }

        // --- ctor:s ---

        public NetworkMetaInfo(Network network)
        {
            // Values are copied once here, and a null network throws on this dereference.
            Uuid = network.ID;
            Name = network.Name;
        }

        /// <summary>
        /// Constructor for deserialization instantiation.
        /// </summary>
        public NetworkMetaInfo(SerializationInfo info, StreamingContext context)
        {
            // GetString throws if either key is missing from the stored data.
            Uuid = info.GetString("Uuid");
            Name = info.GetString("Name");
        }

        // --- serialization ---

        /// <summary>
        /// Serialization method of member variables.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Uuid", Uuid);
            info.AddValue("Name", Name);
        }
	}
}
