/*
 * Describes one virtual network interface and saves it through ISerializable, flattening its
 * vNetwork into the netuuid and netname keys. Only the network's uuid and name are stored, so its
 * isDefault flag and Tags are lost on a round trip.
 */
using System;
using System.Runtime.Serialization;

namespace NimbusCommon
{
    [Serializable()]
    public class qVIF : ISerializable
    {
        public string uuid;
        public string mac;
        public int mtu;
        public vNetwork network;

        public qVIF()
        {
            network = new vNetwork();
        }

        public qVIF(SerializationInfo info, StreamingContext ctxt) { load(info, ctxt); }

        #region ISerializable Members

        public void load(SerializationInfo info, StreamingContext ctxt)
        {
            // load builds a fresh vNetwork before filling it, because deserialization runs this
            // path instead of the default constructor.
            network = new vNetwork();
            mac = (string)info.GetValue("mac", typeof(string));
            mtu = (int)info.GetValue("mtu", typeof(int));
            uuid = (string)info.GetValue("uuid", typeof(string));
            network.uuid = (string)info.GetValue("netuuid", typeof(string));
            network.name = (string)info.GetValue("netname", typeof(string));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("mac", mac);
            info.AddValue("mtu", mtu);
            info.AddValue("uuid", uuid);
            info.AddValue("netuuid", network.uuid);
            info.AddValue("netname", network.name);
        }

        #endregion
    }
}
