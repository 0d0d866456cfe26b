/*
 * Describes one virtual drive: name, uuid, size, boot flag, device names, kind and vdi. It saves
 * these through ISerializable under fixed keys; GetObjectData writes each field, and the
 * deserialization constructor passes the SerializationInfo to load, which reads the same keys
 * back. vdi is not among the keys, so it does not survive a round trip.
 */
using System;
using System.Runtime.Serialization;

namespace NimbusCommon
{
    [Serializable()]
    public class qVBD : ISerializable 
    {
        /// <summary>
        /// Kind of virtual drive, stored as "devicetype" (1 disk, 2 CD/ISO, as the restore reads
        /// it); kept inside qVBD so it does not hide System.IO.DriveType.
        /// </summary>
        public enum DriveType { disk = 1 }

        public string name;
        public string description;
        public string uuid;
        public long size;
        public bool bootable;
        public string device;
        public string userdevice;
        /// <summary>
        /// Starts as disk and stays disk after loading data that has no devicetype key.
        /// </summary>
        public int type = (int)DriveType.disk;
        public string vdi;


        public qVBD() { }

        public qVBD(SerializationInfo info, StreamingContext ctxt) { load(info, ctxt); }

        public void load(SerializationInfo info, StreamingContext ctxt)
        {
            name = (string)info.GetValue("name", typeof(string));
            description = (string)info.GetValue("description", typeof(string));
            uuid = (string)info.GetValue("uuid", typeof(string));
            size = (long)info.GetValue("size", typeof(long));
            bootable = (bool)info.GetValue("bootable", typeof(bool));
            device = (string)info.GetValue("device", typeof(string));
            userdevice = (string)info.GetValue("userdevice", typeof(string));
            try
            {
                // devicetype has its own try, so data without that key loads as a disk instead of
                // failing. A missing key among the earlier ones still throws out of load.
                type = (int)info.GetValue("devicetype", typeof(int));
            }
            catch
            {
                type = (int)DriveType.disk;
            }
        }
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt) 
        {
            info.AddValue("name", name);
            info.AddValue("description", description);
            info.AddValue("uuid", uuid);
            info.AddValue("size", size);
            info.AddValue("bootable", bootable);
            info.AddValue("device", device);
            info.AddValue("userdevice", userdevice);
            info.AddValue("devicetype", type);
        }
    }
}
