-- The product DB (<base path>\DBs\nimbusdb.db): the tables DBManager's SQL reads and the native
-- DAO (uidao) stores. Make a DB with: sqlite3 nimbusdb.db < nimbusdb.sql

-- Settings (SettingsManager) and internal items (InternalsManager), one value per name.
CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT);
CREATE TABLE internals (name TEXT PRIMARY KEY, value TEXT);
-- Counters of the data store, written by the engine that keeps it.
CREATE TABLE statistic (name TEXT PRIMARY KEY, value TEXT);
CREATE TABLE product_key (productKey TEXT PRIMARY KEY, activationCode TEXT, installTime INTEGER);

-- virtType: VirtType; role 1 = pool master; deleteFlag set = deleted.
CREATE TABLE host (hostID INTEGER PRIMARY KEY, hostName TEXT NOT NULL, virtType INTEGER NOT NULL DEFAULT 0,
  username TEXT DEFAULT '', password TEXT DEFAULT '', uuid TEXT DEFAULT '', poolID TEXT DEFAULT '',
  role INTEGER DEFAULT 0, licensed INTEGER DEFAULT 0, port INTEGER DEFAULT 0, deleteFlag INTEGER);
CREATE TABLE AUTHPROFILE (id INTEGER PRIMARY KEY, name TEXT DEFAULT '', username TEXT DEFAULT '',
  password TEXT DEFAULT '', context TEXT DEFAULT '', isDefault INTEGER DEFAULT 0);

CREATE TABLE vm (VMID INTEGER PRIMARY KEY, hostID INTEGER, VMName TEXT DEFAULT '', UUID TEXT DEFAULT '',
  metaInfo TEXT DEFAULT '', poolID TEXT DEFAULT '', virtTech INTEGER DEFAULT 0, authProfile INTEGER DEFAULT 0,
  accessIP TEXT DEFAULT '', maxVersions INTEGER DEFAULT 0, maxVersionsOffsite INTEGER DEFAULT 0,
  deleteFlag INTEGER);
-- committed: VaultStatus; action: VmAction; vmType: format; timestamp in epoch seconds.
CREATE TABLE vm_version (VMID INTEGER NOT NULL, VMVersion INTEGER NOT NULL, timestamp INTEGER DEFAULT 0,
  size INTEGER DEFAULT 0, vmType INTEGER DEFAULT 1, action INTEGER DEFAULT 0, committed INTEGER DEFAULT 0,
  PRIMARY KEY (VMID, VMVersion));
CREATE TABLE vm_files (VMID INTEGER NOT NULL, VMVersion INTEGER NOT NULL, fileName TEXT DEFAULT '',
  fileSize INTEGER DEFAULT 0, committed INTEGER DEFAULT 0);

-- days: seven 0/1 values, comma-separated; extensions: comma-separated numbers.
CREATE TABLE schedule (scheduleID INTEGER PRIMARY KEY, name TEXT DEFAULT '', jobType INTEGER DEFAULT 0,
  timestamp INTEGER DEFAULT 0, schedType INTEGER DEFAULT 0, schedInterval INTEGER DEFAULT 0,
  occurances INTEGER DEFAULT 0, virtType INTEGER DEFAULT 0, days TEXT DEFAULT '', options TEXT DEFAULT '',
  restoreOptions TEXT DEFAULT '', targetPath TEXT DEFAULT '', runBase INTEGER DEFAULT 1,
  extensions TEXT DEFAULT '', active INTEGER DEFAULT 1);
CREATE TABLE schedule_vms (scheduleID INTEGER NOT NULL, vmid INTEGER, name TEXT DEFAULT '', uuid TEXT DEFAULT '',
  type INTEGER DEFAULT 0, version INTEGER DEFAULT 0);

-- Times in epoch seconds; sizes in bytes; deleteFlag set = deleted.
CREATE TABLE job (jobID INTEGER PRIMARY KEY, scheduleID INTEGER, name TEXT DEFAULT '', jobType INTEGER DEFAULT 0,
  beginTime INTEGER DEFAULT 0, endTime INTEGER DEFAULT 0, status INTEGER DEFAULT 0, stage INTEGER DEFAULT 0,
  targetPath TEXT DEFAULT '', options TEXT DEFAULT '', restoreOptions TEXT DEFAULT '', activeState INTEGER DEFAULT 0,
  originalSize INTEGER DEFAULT 0, sizeOnDisk INTEGER DEFAULT 0, sizeSent INTEGER DEFAULT 0, restoreType INTEGER DEFAULT 0,
  virtType INTEGER DEFAULT 0, deleteFlag INTEGER);
-- The VM versions a job made or used.
CREATE TABLE job_vms (jobID INTEGER NOT NULL, VMID INTEGER NOT NULL, version INTEGER DEFAULT 0, success INTEGER DEFAULT 1,
  size INTEGER DEFAULT 0);
-- The job log: messageId 0 is free text in description, else description holds the message's
-- values separated by "}<}".
CREATE TABLE job_entry (entryID INTEGER PRIMARY KEY, jobID INTEGER NOT NULL, status INTEGER DEFAULT 0,
  timestamp INTEGER DEFAULT 0, messageId INTEGER DEFAULT 0, description TEXT DEFAULT '');
CREATE TABLE job_message (messageId INTEGER NOT NULL, lang TEXT NOT NULL, locale TEXT NOT NULL, text TEXT NOT NULL,
  PRIMARY KEY (messageId, lang, locale));
INSERT INTO job_message VALUES (190100217, 'en', 'us', 'The restore is forced');
INSERT INTO job_message VALUES (190500000, 'en', 'us', 'Copy failed: invalid filesystem format');
INSERT INTO job_message VALUES (190500001, 'en', 'us', 'Copy failed: %s');
INSERT INTO job_message VALUES (190500002, 'en', 'us', 'Copy failed: the disk is write-protected');
INSERT INTO job_message VALUES (190500008, 'en', 'us', 'Error: %s');

-- Backup appliances (ABD), the fields ABD.cs mirrors.
CREATE TABLE appliance (id INTEGER PRIMARY KEY, name TEXT DEFAULT '', uuid TEXT DEFAULT '', poolID TEXT DEFAULT '',
  netID TEXT DEFAULT '', version TEXT DEFAULT '', ip TEXT DEFAULT '', mask TEXT DEFAULT '', gw TEXT DEFAULT '',
  dns TEXT DEFAULT '', srUUID TEXT DEFAULT '', parentUUID TEXT DEFAULT '', motion INTEGER DEFAULT 0,
  vmOwner INTEGER DEFAULT 0, publicIP TEXT DEFAULT '', mac TEXT DEFAULT '');
CREATE TABLE abd_image (id INTEGER PRIMARY KEY, poolID TEXT DEFAULT '', uuid TEXT DEFAULT '', srid TEXT DEFAULT '',
  version TEXT DEFAULT '');
CREATE TABLE abd_net (id INTEGER PRIMARY KEY, poolID TEXT DEFAULT '', ip TEXT DEFAULT '', mask TEXT DEFAULT '',
  gw TEXT DEFAULT '', dns TEXT DEFAULT '', pubAddress TEXT DEFAULT '', netID TEXT DEFAULT '', mac TEXT DEFAULT '',
  checkedOut INTEGER DEFAULT 0);

-- GFS: a tag's retention policies (policy: Gfs level) and the tag of each schedule.
CREATE TABLE gfs_policy (tag TEXT NOT NULL, cardinality INTEGER DEFAULT 0, versions INTEGER DEFAULT 0,
  policy INTEGER NOT NULL);
CREATE TABLE gfs_schedule (scheduleID INTEGER NOT NULL, siteID INTEGER NOT NULL, installID TEXT NOT NULL,
  tag TEXT NOT NULL, PRIMARY KEY (scheduleID, siteID, installID));
