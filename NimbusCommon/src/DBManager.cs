/*
 * Reads and deletes virtual-machine backup records in a SQLite database through one connection,
 * opened when the singleton is created and then kept open. Callers pass query keys, which
 * NimbusQueries.getQuery turns into SQL text. Lookups build a JobVmDetail per row through
 * readJVDFromResult. For backup versions, that method runs a second query on the same connection
 * to add up the per-file sizes and commit states. Parameters are added without names, so the order
 * in which they are added is what binds them to the query's placeholders.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Reflection;

namespace NimbusCommon
{
    public sealed class DBManager
    {
        /// <summary>
        /// Built during type initialization, so a failure to open the database surfaces as a
        /// TypeInitializationException on first use of DBManager.
        /// </summary>
        private static readonly DBManager _instance = new DBManager();
        /// <summary>
        /// Every method shares this connection, including the inner GET_VM_FILES query that
        /// readJVDFromResult issues while the caller's reader is still open.
        /// </summary>
        private SQLiteConnection m_connection;
        private SqlQueries.NimbusQueries m_queries;

        private DBManager()
        {
            // The fixed directory is preferred; only when it is absent does the database sit
            // beside the entry executable.
            string databaseDir = @"c:\kurgan";
            if (!Directory.Exists(databaseDir))
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                databaseDir = Path.GetDirectoryName(entryAssembly.Location);
            }
            // With c:\kurgan present this yields c:\kurgan\DBs\nimbusdb.db.
            databaseDir = databaseDir + @"\DBs\nimbusdb.db";
            m_connection = new SQLiteConnection("Data Source=" + databaseDir + ";Version=3;");
            m_connection.Open();
            m_queries = new SqlQueries.NimbusQueries();
        }
        public static DBManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public JobVmDetail getVM(String uuid)
        {
            String sql = "GET_VM_BY_GUID";
            return getVMInternal(sql, uuid, false);
        }
        public JobVmDetail getVMbyHostID(long hostID)
        {
            String sql = "GET_VM_BY_HOSTID";
            return getVMInternal(sql, hostID.ToString(), false);
        }
        
        public JobVmDetail getVM(long vmid)
        {
            String sql = "GET_VM_BY_ID";
            return getVMInternal(sql, vmid.ToString(), false);
        }
        /// <summary>
        /// Looks up a single row. A param that parses as int is bound as an integer, and anything
        /// else is bound as text, so getVMbyHostID(42) binds the integer 42. A vmid of 3000000000
        /// does not fit an int and is bound as the text "3000000000". An empty or null param adds
        /// no parameter at all.
        /// </summary>
        private JobVmDetail getVMInternal(String sql, String param, bool isBackup)
        {
            JobVmDetail jvm = null;
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                cmd.CommandText = m_queries.getQuery(sql);
                if (!String.IsNullOrEmpty(param))
                {
                    cmd.Parameters.Add(p);
                    int result = 0;
                    if (int.TryParse(param, out result)) {
                        p.Value = result;
                    } else {
                        p.Value = param;
                    }
                }
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    // The result of Read is not checked here; readJVDFromResult tests HasRows and
                    // returns a blank JobVmDetail when the query matched nothing. When several
                    // rows match, only the first is used.
                    r.Read();
                    jvm = readJVDFromResult(r, isBackup);
                }
            }
            return jvm;
        }

        /// <summary>
        /// Binds vmid first and version second, then reads the row with the backup-version fields,
        /// which includes the per-file query.
        /// </summary>
        public JobVmDetail getVMVersion(long vmid, int version)
        {
            String sql = "GET_VM_VERSION_BY_ID";
            JobVmDetail jvd = null;
            using (var cmd = new SQLiteCommand(m_connection))
            {
                cmd.CommandText = m_queries.getQuery(sql);
                var p = new SQLiteParameter();
                cmd.Parameters.Add(p);
                p.Value = vmid;
                var p2 = new SQLiteParameter();
                cmd.Parameters.Add(p2);
                p2.Value = version;
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    r.Read();
                    jvd = readJVDFromResult(r, true);
                }
            }
            return jvd;
        }

        /// <summary>
        /// A filter of 1 selects the query with versions and 2 the one without; any other value
        /// selects all VMs.
        /// </summary>
        public List<JobVmDetail> getAllbackupVms(int filter)
        {
            String sql = "GET_ALL_VMS";
            if (filter == 1)
            {
                sql = "GET_ALL_VMS_WITH_VERSIONS";
            } else if ( filter == 2) {
                sql = "GET_ALL_VMS_WITHOUT_VERSIONS";
            }
            return getVMsInternal(sql, null);
        }

        public List<JobVmDetail> searchBackupVms(String pattern)
        {
            String sql = "GET_ALL_VMS_BY_PATTERN";
            // For example, "web" becomes "%web%". Because of the added % characters, the value
            // never parses as an int and is always bound as text, even for a pattern such as
            // "123".
            pattern = "%" + pattern + "%";
            return getVMsInternal(sql, pattern);
        }

        /// <summary>
        /// Uses the same int-or-text binding as getVMInternal and reads each row without the
        /// version fields. It returns an empty list, not null, when nothing matches.
        /// </summary>
        private List<JobVmDetail> getVMsInternal(string sql, string param)
        {
            List<JobVmDetail> jvList = new List<JobVmDetail>();
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                cmd.CommandText = m_queries.getQuery(sql);
                if ( !string.IsNullOrEmpty(param))
                {
                    cmd.Parameters.Add(p);
                    int result;
                    if (int.TryParse(param, out result)) {
                        p.Value = result;
                    } else {
                        p.Value = param;
                    }
                }
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        JobVmDetail jvm = readJVDFromResult(r, false);
                        jvList.Add(jvm);
                    }
                }
            }
            return jvList;
        }

        public List<JobVmDetail> getAllVmVersions(long vmid)
        {
            string sql = "GET_ALL_VERSIONS_FOR_VM_BY_ID";
            return getVMVersions(sql, vmid.ToString());
        }

        public List<JobVmDetail> getAllVmVersions(String guid)
        {
            string sql = "GET_ALL_VERSIONS_FOR_VM_BY_UUID";
            return getVMVersions(sql, guid);
        }

        /// <summary>
        /// Unlike the other helpers, this one always adds the parameter. A guid that does not parse
        /// as int, including null, is bound as given.
        /// </summary>
        private List<JobVmDetail> getVMVersions(String sql, String param)
        {
            List<JobVmDetail> jvList = new List<JobVmDetail>();
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                cmd.CommandText = m_queries.getQuery(sql);
                cmd.Parameters.Add(p);
                int result;
                if (int.TryParse(param, out result)) {
                    p.Value = result;
                } else {
                    p.Value = param;
                }
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        JobVmDetail jvm = readJVDFromResult(r, true);
                        jvList.Add(jvm);
                    }
                }
            }
            return jvList;

        }

        /// <summary>
        /// The HasRows check only covers a reader with no rows at all, which yields a JobVmDetail
        /// with default values. Callers must already have advanced to the row being read.
        /// </summary>
        private JobVmDetail readJVDFromResult(SQLiteDataReader r, bool isBackupVersion)
        {
            JobVmDetail jvd = new JobVmDetail();
            if (!r.HasRows)
            {
                return jvd;
            }
            //member variables from the vm table
            jvd.Uuid = (String)r["UUID"];
            jvd.HostId = Convert.ToInt32(r["hostID"]);
            jvd.VmId = Convert.ToInt32(r["VMID"]);
            jvd.VirtType = (VirtType)Convert.ToInt32(r["virtTech"]);
            jvd.Name = (String)r["VMName"];
            jvd.PoolID = (String)r["poolID"];
            jvd.AuthProfile = Convert.ToInt32(r["authProfile"]);
            jvd.AccessIP = (String)r["accessIP"];
            jvd.MaxOnsiteVersions = Convert.ToInt32(r["maxVersions"]);
            jvd.MaxOffsiteVersions = Convert.ToInt32(r["maxVersionsOffsite"]);
            // Rows read from the VM table alone get fixed values for the version-specific fields
            // instead of reading columns that the query does not return.
            if (!isBackupVersion)
            {
                jvd.VaultStatus = VaultStatus.internalUse;
                jvd.Version = 0;
                jvd.Action = VmAction.vmActionNone;
                jvd.Format = 1;
                jvd.VmFileStatus = 0;
            } else {
                jvd.VaultStatus = (VaultStatus)Convert.ToInt32(r["committed"]);
                jvd.Version = Convert.ToInt32(r["VMVersion"]);
                jvd.Action = (VmAction)Convert.ToInt32(r["action"]);
                jvd.DiskSize = Convert.ToUInt64(r["size"]);
                // The stored timestamp is read as a 32-bit value and converted through
                // MiscUtil.fromEpoch into a UTC Windows file time.
                long reftime = Convert.ToInt32(r["timestamp"]);
                jvd.Timestamp = MiscUtil.fromEpoch(reftime).ToFileTimeUtc();
                jvd.Format = Convert.ToInt32(r["vmType"]);
                // Starting at 999 lets the loop below keep the smallest committed value among the
                // version's files. For example, files committed 1, 0 and 1 give a VmFileStatus of
                // 0.
                jvd.VmFileStatus = 999;

                bool setDefaultValues = true;
                UInt64 filesize = 0;
                //get status from its child VMVersion
                using (var cmd = new SQLiteCommand(m_connection))
                {
                    var p = new SQLiteParameter();
                    var p2 = new SQLiteParameter();
                    cmd.CommandText = m_queries.getQuery("GET_VM_FILES");
                    cmd.Parameters.Add(p);
                    // Binds the VM id and the version already read from this row, in that order.
                    p.Value = jvd.VmId;
                    cmd.Parameters.Add(p2);
                    p2.Value = jvd.Version;
                    using (SQLiteDataReader r2 = cmd.ExecuteReader())
                    {
                        while (r2.Read())
                        {
                            filesize += Convert.ToUInt64(r2["fileSize"]);
                            if (jvd.Timestamp == 0)
                            {
                                jvd.Timestamp = MiscUtil.fromEpoch(reftime).ToFileTimeUtc();
                            }
                            int committed = Convert.ToInt32(r2["committed"]);
                            if (jvd.VmFileStatus > committed)
                            {
                                jvd.VmFileStatus = committed;
                            }
                            setDefaultValues = false;
                        }
                    }
                }
                // A non-zero size column wins. Only when it is 0 is the sum of the file sizes
                // used, so files of 100 and 250 give 350.
                if (jvd.DiskSize == 0)
                {
                    jvd.DiskSize = filesize;
                }
                // A version with no file rows gets VmFileStatus -1, and its VaultStatus is reset
                // to the enum's zero value, replacing the committed column read above.
                if (setDefaultValues)
                {
                    jvd.VmFileStatus = -1;
                    jvd.VaultStatus = default(VaultStatus);
                }
            }
            return jvd;
        }

        /// <summary>
        /// Counts file rows with a negative committed value whose version has action 1 or -3.
        /// Convert.ToBoolean turns any non-zero count into true.
        /// </summary>
        public Boolean doesVMHaveCorruption(String guid)
        {
            String query = "select count(*) as num from vm v, vm_files vf, vm_version vmv WHERE v.uuid=@guid AND v.vmid = vf.vmid and vmv.vmid = v.vmid and vf.committed < 0 and vf.vmversion = vmv.vmversion and (vmv.action ==1 or vmv.action  ==-3)";
            var cmd = new SQLiteCommand(query, m_connection);
            cmd.Parameters.AddWithValue("@guid", guid);
            SQLiteDataReader r = cmd.ExecuteReader();
            r.Read();
            Boolean corruptionExists = Convert.ToBoolean(r["num"]);
            r.Close();
            cmd.Dispose();
            return corruptionExists;
        }

        /// <summary>
        /// Returns a HostServer filled from the first matching row, reading columns by name.
        /// </summary>
        public HostServer getHost(long hostID)
        {
            String sql = "GET_HOST";
            HostServer hs = new HostServer();
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                cmd.CommandText = m_queries.getQuery(sql);
                cmd.Parameters.Add(p);
                p.Value = hostID;
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    // With no matching row the host keeps its default field values.
                    if (!r.Read())
                        return hs;
                    hs.UUID = (String)r["uuid"];
                    hs.Id = Convert.ToInt32(r["hostID"]);
                    hs.Type = (VirtType)Convert.ToInt32(r["virtType"]);
                    hs.Name = (String)r["hostName"];
                    hs.PoolID = (String)r["poolID"];
                    hs.Port = Convert.ToInt32(r["port"]);
                    hs.Username = (String)r["username"];
                    hs.Password = (String)r["password"];
                    // Any non-zero role value marks the host as master.
                    hs.isMaster = Convert.ToBoolean(r["role"]);
                }
            }
            return hs;
        }

        /// <summary>
        /// An authid of 0 switches to the default-profile query, but 0 is still bound as the
        /// parameter.
        /// </summary>
        public AuthProfile getAuth(int authid)
        {
            String sql = "GET_AUTH_BY_ID";
            if (authid == 0)
            {
                sql = "GET_DEFAULT_AUTH";
            }
            AuthProfile a = new AuthProfile();
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                cmd.CommandText = m_queries.getQuery(sql);
                cmd.Parameters.Add(p);
                p.Value = authid;
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    // The profile stays at its default values when no row matches.
                    if (r.HasRows)
                    {
                        r.Read();
                        // The ID comes from the argument, not from the row, so a default-profile
                        // lookup reports ID 0.
                        a.ID = authid;
                        a.Context = (String)r["context"];
                        a.isDefault = Convert.ToBoolean(r["isDefault"]);
                        a.Password = (String)r["password"];
                        a.ProfileName = (String)r["name"];
                        a.Username = (String)r["username"];
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// Returns the name column of the first row matched by the schedule id.
        /// </summary>
        public String getScheduleName(int schedID)
        {
            string sql = "GET_SCHEDULE";
            string name = "";
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                cmd.CommandText = m_queries.getQuery(sql);
                cmd.Parameters.Add(p);
                p.Value = schedID;
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    r.Read();
                    name = (String)r["name"];
                }
            }
            return name;
        }

        /// <summary>
        /// Removes the VM's versions before its own entry, inside one transaction. Both deletes
        /// take effect together at Commit; an exception before that leaves the transaction
        /// uncommitted when it is disposed.
        /// </summary>
        public void deleteEntireVM(long vmid)
        {
            using (var t = m_connection.BeginTransaction())
            {
                using (var cmd = new SQLiteCommand(m_connection))
                {
                    var p = new SQLiteParameter();
                    string sql = "DELETE_ALL_VM_VERSIONS";
                    cmd.CommandText = m_queries.getQuery(sql);
                    cmd.Parameters.Add(p);
                    p.Value = vmid;
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new SQLiteCommand(m_connection))
                {
                    string sql = "DELETE_VM_ENTRY";
                    var p = new SQLiteParameter();
                    cmd.CommandText = m_queries.getQuery(sql);
                    cmd.Parameters.Add(p);
                    p.Value = vmid;
                    cmd.ExecuteNonQuery();
                }
                t.Commit();
            }
        }

        /// <summary>
        /// A want of 2 deletes the version row without reading it. Otherwise the version is loaded,
        /// and its isStoredOffsite result picks the step. For want 0: -1 returns, 2 marks
        /// purgedOnlyOnsite, and 1 deletes. For want 1: 1 returns, 2 marks purgedOnlyOffsite, and
        /// any other result deletes. Every case that neither returns nor deletes, including other
        /// want values, writes the initial vaultComplete status.
        /// </summary>
        public void deleteSingleVMVersion(long vmid, int version, int want)
        {
            bool doDelete = false;
            VaultStatus status = VaultStatus.vaultComplete;
            if (want == 2)
            {
                doDelete = true;
            } else {
                JobVmDetail jvd = getVMVersion(vmid, version);
                if (want == 0)
                {
                    if (jvd.isStoredOffsite() == -1)
                    {
                        return;
                    } else if (jvd.isStoredOffsite() == 2)
                    {
                        status = VaultStatus.purgedOnlyOnsite;
                    } else if (jvd.isStoredOffsite() == 1)
                    {
                        doDelete = true;
                    }
                }
                if ( want == 1 )
                {
                    if (jvd.isStoredOffsite() == 1)
                    {
                        return;
                    } else if (jvd.isStoredOffsite() == 2)
                    {
                        status = VaultStatus.purgedOnlyOffsite;
                    } else {
                        doDelete = true;
                    }
                }
            }
            if (doDelete)
            {
                using (var t = m_connection.BeginTransaction())
                {
                    using (var cmd = new SQLiteCommand(m_connection))
                    {
                        var p = new SQLiteParameter();
                        var p2 = new SQLiteParameter();
                        string sql = "DELETE_SINGLE_VM_VERSION";
                        cmd.CommandText = m_queries.getQuery(sql);
                        cmd.Parameters.Add(p);
                        cmd.Parameters.Add(p2);
                        p.Value = vmid;
                        p2.Value = version;
                        cmd.ExecuteNonQuery();
                    }
                    t.Commit();
                }
            } else {
                // The update binds status, vmid and version in that order, and commits in its own
                // transaction.
                using (SQLiteTransaction t = m_connection.BeginTransaction())
                {
                    using (var cmd = new SQLiteCommand(m_connection))
                    {
                        var p = new SQLiteParameter();
                        var p2 = new SQLiteParameter();
                        var p3 = new SQLiteParameter();
                        string sql = "UPDATE_VM_VERSION_VAULT_STATUS";
                        cmd.CommandText = m_queries.getQuery(sql);
                        cmd.Parameters.Add(p);
                        cmd.Parameters.Add(p2);
                        cmd.Parameters.Add(p3);
                        p.Value = status;
                        p2.Value = vmid;
                        p3.Value = version;
                        cmd.ExecuteNonQuery();
                    }
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Runs as one statement outside any explicit transaction, with the host id as its only
        /// parameter.
        /// </summary>
        public void deleteAllVMsOnHost(long hostID)
        {
            using (var cmd = new SQLiteCommand(m_connection))
            {
                var p = new SQLiteParameter();
                string sql = "DELETE_ALL_VMS_WITHOUT_VERSIONS_ON_HOST";
                cmd.CommandText = m_queries.getQuery(sql);
                cmd.Parameters.Add(p);
                p.Value = hostID;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
