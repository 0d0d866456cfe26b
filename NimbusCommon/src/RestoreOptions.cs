/*
 * Carries restore target settings, host connection details and option flags, and saves them
 * through ISerializable under fixed string keys. GetObjectData writes every value and flattens the
 * HostServer fields into keys such as hostname and POOLID. The deserialization constructor reads
 * them back by the same keys. Key names must match exactly between the two methods, because a key
 * the constructor cannot find is treated as missing.
 */
using System;
using System.Runtime.Serialization;

namespace NimbusCommon
{
    [Serializable()]
    public class RestoreOptions : ISerializable
    {
        public HostServer host;
        public string sr_uuid;
        public string sr_name;

        public bool force;
        public bool restore;
        public bool boot;
        public bool overwriteTarget;
        public bool shutdownSource;

        public bool runBackup;
        public bool pushReplicate;
        public bool ova;
        public bool compressOVA;

        public int replicationType;

        /// <summary>
        /// Defaults: host id 0, pushReplicate and overwriteTarget true, block-level replication.
        /// </summary>
        public RestoreOptions() {
            host = new HostServer();
            host.Id = 0;
            pushReplicate = true;
            overwriteTarget = true;
            replicationType = (int)ReplicationType.BlockLevel;
        }

        /// <summary>
        /// The same defaults are set before reading, except overwriteTarget, which stays false
        /// unless the data supplies it.
        /// </summary>
        public RestoreOptions(SerializationInfo info, StreamingContext ctxt) {
            host = new HostServer();
            host.Id = 0;
            runBackup = false;
            pushReplicate = true;
            replicationType = (int)ReplicationType.BlockLevel;

            try
            {
                // Keys are read in order inside one try, so the first missing or mistyped key
                // silently stops the rest of this group. Values read before it are kept, and later
                // ones stay at their defaults.
                host.Name = (string)info.GetValue("hostname", typeof(string));
                host.Username = (string)info.GetValue("username", typeof(string));
                host.Password = (string)info.GetValue("password", typeof(string));
                host.Port = (int)info.GetValue("port", typeof(int));
                host.Id = (int)info.GetValue("hostID", typeof(int));
                sr_uuid = (string)info.GetValue("sr_uuid", typeof(string));
                sr_name = (string)info.GetValue("sr_name", typeof(string));
                force = (bool)info.GetValue("force", typeof(bool));
                restore = (bool)info.GetValue("restore", typeof(bool));
                boot = (bool)info.GetValue("boot", typeof(bool));
                overwriteTarget = (bool)info.GetValue("overwriteTarget", typeof(bool));
                shutdownSource = (bool)info.GetValue("shutdownSource", typeof(bool));
                host.UUID = (string)info.GetValue("UUID", typeof(string));
                host.PoolID = (string)info.GetValue("POOLID", typeof(string));

                try
                {
                    // These keys have their own try, so data written without them still loads the
                    // core fields. A missing runBackup also skips pushReplicate, ova, compressOVA
                    // and hostType.
                    runBackup = (bool)info.GetValue("runBackup", typeof(bool));
                    pushReplicate = (bool)info.GetValue("pushReplicate", typeof(bool));
                    ova = (bool)info.GetValue("ova", typeof(bool));
                    compressOVA = (bool)info.GetValue("compressOVA", typeof(bool));
                    host.Type = (VirtType)info.GetValue("hostType", typeof(int));
                }
                catch { }
                try
                {
                    // Read separately, so a missing key keeps BlockLevel without affecting the
                    // flags above.
                    replicationType = (int)info.GetValue("replicationType", typeof(int));
                }
                catch { }
            }
            catch { }
        }

        #region ISerializable Members

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("hostID", host.Id);
            info.AddValue("hostname", host.Name);
            info.AddValue("username", host.Username);
            info.AddValue("password", host.Password);
            info.AddValue("port", host.Port);
            info.AddValue("sr_uuid", sr_uuid);
            info.AddValue("sr_name",sr_name);
            info.AddValue("force", force);
            info.AddValue("restore", restore);
            info.AddValue("boot", boot);
            info.AddValue("overwriteTarget", overwriteTarget);
            info.AddValue("shutdownSource", shutdownSource);
            info.AddValue("POOLID", host.PoolID);
            info.AddValue("UUID", host.UUID);
            info.AddValue("runBackup", runBackup);
            info.AddValue("pushReplicate", pushReplicate);
            info.AddValue("ova", ova);
            info.AddValue("compressOVA", compressOVA);
            info.AddValue("hostType", host.Type);
            info.AddValue("replicationType", replicationType);
        }

        #endregion
    }
}
