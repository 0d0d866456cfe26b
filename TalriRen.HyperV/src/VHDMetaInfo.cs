/*
 * Serializable record of a VHD's path: GetObjectData writes it under the key "Path" and the
 * deserialization constructor reads the same key back, so the two keys must stay identical for
 * round-trips to work.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV
{
    [Serializable()]
    public class VHDMetaInfo : ISerializable
    {
        private string path;
        public string Path
        {
            get { return path; }
            set { path = value; }
        }
        public VHDMetaInfo(VHD vhd)
        {
            Path = vhd.Path;
        }
        public VHDMetaInfo(SerializationInfo info, StreamingContext context)
        {
            Path = info.GetString("Path");
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Path", Path);
        }
    }
}
