/*
 * Models a remote Windows machine reached over WMI and its admin$ file share. It gathers the
 * machine's OS, CPU count, memory, NICs and disk and volume layout, then turns that into VM
 * descriptions and virtual disk sizes. doWMIConnect builds m_wmiScope through setCred, trying the
 * caller's own identity first and then the stored credentials; the admin-path properties query
 * CimV2Scope without connecting, so a connect must come first. populateInfo fills m_disks, m_nics
 * and the OS fields, and the lookup and sizing methods read only that cached state, giving empty
 * or default results until it has run. Paths under the admin share's QSI folder are cached in
 * fields that setAdminSubPath resets, and cleanAdminShare clears leftover files there, using
 * breaker files to ask running programs to let go.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.ServiceProcess;
using System.IO;

namespace NimbusCommon.Physical
{
    public class Computer
	{
        
        public Computer()
        {

        }

        /// <summary>
        /// Builds a computer from a host record: its VM detail is looked up by host id, its address
        /// comes from that detail's AccessIP, and user name, password and domain come from the
        /// linked auth profile. No connection is made here.
        /// </summary>
        public Computer(HostServer host)
        {
        string hfile = SettingsManager.getBasePath();

        JobVmDetail vmd = DBManager.Instance.getVMbyHostID(host.Id);
        AuthProfile api = DBManager.Instance.getAuth(vmd.AuthProfile); /*use discovered info for now*/
        this.ComputerName = vmd.AccessIP;

        this.Username = api.Username;
        this.Password = api.Password;

        this.Domain = api.Context;
        }
		/// <summary>
		/// When set, the domain becomes the NTLM authority in setCred and prefixes the user name in
		/// testCIFS.
		/// </summary>
		private string m_domain = null;

		/*computername after wmi connection*/
		private string m_computerName=null;

		/*alternate credentials*/
		private string m_password=null;
		private string m_username= null;

		/*built from computername*/
		private string m_displayName = "";
		private string m_displayDesc = "";

		/// <summary>
		/// Caches of the ADMIN$ share lookups: m_adminSharePath is the machine-local QSI folder
		/// (plus any subdirectory) and m_adminSharePathBase the bare local admin path; null means
		/// not yet queried.
		/// </summary>
		private string m_adminSharePath = null;
		private string m_adminSharePathBase = null;
		/// <summary>
		/// Optional folder under QSI that the share and local path properties append.
		/// </summary>
		private string m_adminPathSubDir = null;


		/// <summary>
		/// Stays empty until getGuid reads or creates guid.id; getMetaInfo copies whatever it holds
		/// at that moment.
		/// </summary>
		private string m_guid = "";
		private string m_meta = "";

		private int m_vmid = 0;

		private DomainRole m_role;
		private string m_OSDisplayName;

		/// <summary>
		/// Service pack major version and bitness, both set by populateInfo; bitness stays 32
		/// unless the OS reports 64-bit.
		/// </summary>
		private int m_SP = 0;
		private int m_bits = 32;

		/// <summary>
		/// Total physical memory in bytes, as reported by Win32_ComputerSystem.
		/// </summary>
		private long m_memory;
		private int m_numCPUs = 1;

		/// <summary>
		/// Both lists are cleared and refilled by populateInfo, and every lookup method walks them
		/// in the order WMI returned the disks.
		/// </summary>
		private List<Disk> m_disks = new List<Disk>();
		private List<qVIF> m_nics = new List<qVIF>();

		private OSDetection.OSVersion m_OS;

		/// <summary>
		/// DeviceID of the system volume, or a GLOBALROOT partition path built in populateInfo;
		/// getSystemVolumeString requires it to be non-empty.
		/// </summary>
		public  string bootVolumeString = "";

		/// <summary>
		/// BIOS by default; populateInfo switches it to UEFI only in its Win8/Win2012
		/// system-partition branch.
		/// </summary>
		private BootType m_bootType = BootType.BIOS;


		/// <summary>
		/// Replaced by each setCred call, so every doWMIConnect builds and connects a fresh scope.
		/// </summary>
		private ManagementScope m_wmiScope = null;

        /// <summary>
        /// Clears both cached local paths so the next read queries ADMIN$ again with the new
        /// subdirectory, unlike the AdminPathSubDir setter, which leaves the caches as they are.
        /// </summary>
        public void setAdminSubPath(string dir)
        {
        m_adminPathSubDir = dir;
        m_adminSharePath=null; /*recalculate*/
        m_adminSharePathBase = null;
        }

		public string AdminPathSubDir
		{
		get{return m_adminPathSubDir;}
		set{m_adminPathSubDir = value;}
		}

		public BootType BootMode
		{
			get{return m_bootType;}
			set{m_bootType = value;}
		}

		/// <summary>
		/// Returns the cached id if present; otherwise it needs a computer name, connects (WMI plus
		/// the share check in testConnections) and reads guid.id from the QSI share folder. A
		/// missing file gets a fresh GUID written and is marked read-only and hidden. For an
		/// existing file, each line is parsed in turn, so the last line wins and any unparsable
		/// line throws; an empty file leaves the id empty.
		/// </summary>
		public string getGuid()
		{
		if (!String.IsNullOrEmpty(m_guid))
		{
		return m_guid;
		}

		if (String.IsNullOrEmpty(m_computerName))
		{
		throw new Exception("Computer name not defined");
		}

		if (m_wmiScope == null || !m_wmiScope.IsConnected)
		{
		testConnections();
		}

		string gfile = BrinodorSoftwareRemoteAdminShare + @"guid.id";
		if (!File.Exists(gfile))
		{
		StreamWriter sw = new StreamWriter(gfile);
		Guid g = System.Guid.NewGuid();
		sw.WriteLine(g.ToString());
		sw.Close();
		File.SetAttributes(gfile,FileAttributes.ReadOnly | FileAttributes.Hidden);
		m_guid = g.ToString();
		return m_guid;
		}

		StreamReader sr = new StreamReader(gfile);
		String line;
		while((line = sr.ReadLine()) != null)
		{
		try
		{
		Guid g = new Guid(line);
		m_guid = g.ToString();
		}
		catch
		{
		sr.Close();
		throw new Exception("System GUID file is malformed");
		}
		}
		sr.Close();

		return m_guid;
		}

		/// <summary>
		/// Reading this may connect to the machine and create guid.id on its share.
		/// </summary>
		public string Guid
		{
		get{return getGuid();}
		}

		public string MetaInfo
		{
		get{return m_meta;}
		set{m_meta = value;}
		}

		public int VMID
		{
		get{return m_vmid;}
		set{m_vmid = value;}
		}

		public ManagementScope CimV2Scope
		{
		get{return m_wmiScope;}
		set{m_wmiScope = value;}
		}

		public string DisplayName
		{
			get { return m_displayName; }
			set { m_displayName = value; }
		}

		public DomainRole Role
		{
		get { return m_role; }
		set { m_role = value; }
		}

		public string OSDisplayName
		{
			get {return m_OSDisplayName;}
			set {m_OSDisplayName = value;}
		}

		public int Bits
		{
			get {return m_bits;}
			set {m_bits = value;}
		}

		public int NumCPUs
		{
		get{return m_numCPUs;}
		set{m_numCPUs = value;}
		}

		public List<Disk> Disks
		{
		get{return m_disks;}
		set{m_disks = value;}
		}

		/// <summary>
		/// Built fresh on each read, and only volumes with a drive letter are included, so the
		/// lettered-less "System Partition" entry never appears here.
		/// </summary>
		public List<Volume> Volumes
		{
		get
		{
		List<Volume> vols = new List<Volume>();
		foreach(Disk d in m_disks)
		{
		foreach(Volume v in d.volumes)
		{
		if (!String.IsNullOrEmpty(v.driveLetter))
		vols.Add(v);
		}
		}
		return vols;
		}
		}

		/// <summary>
		/// Yields one virtual disk per requested letter; the caller's list is sorted in place, and
		/// the first sorted letter is treated as the system disk. Each size starts as the volume
		/// size plus 512 KiB, and the remainder modulo 512 KiB is then added on. Example: a
		/// 10,000,000-byte volume gives 10,524,288, remainder 38,528, final size 10,562,816.
		/// </summary>
		public List<qVBD> getDisksForVolumeConversion(List<string> letters)
		{
		bool uefi = false;
		Disk sysdisk = getBootDisk();
		// A utility partition on the boot disk together with an OS from hasSystemPartition means
		// the first disk must also hold the boot volume's bytes.
		if (sysdisk.hasUtilityPartition && this.hasSystemPartition()==true)
		{
			uefi = true;
		}

		letters.Sort();
		int count = 0;

		List<qVBD> returnDisks = new List<qVBD>();

		foreach(string l in letters)
		{
		qVBD d = new qVBD();
		Volume v = getVolumeByDriveLetter(l);

		//add .5MB first
		ulong size = v.size + 524288;

		//adjust for the bootvolume..?
		if (count == 0 && uefi == true)
		{
			size += getBootVolume().size;
		}

		ulong remain = (size % 524288);

		// For the first disk, a GPT boot disk takes the whole physical disk size. Otherwise, a
		// physical disk less than 10 MiB (10*1048576 bytes) larger than the computed size also
		// takes the disk size, so the converted disk is not smaller than the original.
		if (count == 0)
		{
			if (sysdisk.partitionType == 1)
			{
				size = sysdisk.size;
				remain = 0;
			}
			else if (sysdisk.size > size)
			{
				ulong diskrem = sysdisk.size-size;
				if (diskrem < (10*1048576))
				{
					size = sysdisk.size;
					remain = 0;
				}
			}
		}

		// The volume label is used both as the disk name and as its description.
		d.name = v.label;
		d.type = 1;
		d.description = v.label;
		d.device = null;
		d.userdevice = null;
		d.size = (long)(size+remain);
		returnDisks.Add(d);

		count++;
		}
		return returnDisks;
		}

		/// <summary>
		/// True only for these four OS values; every other value, including Unknown, gives false.
		/// </summary>
		public bool hasSystemPartition()
		{
		if (OS == OSDetection.OSVersion.Win2k8_R2 ||
		OS == OSDetection.OSVersion.Win7 ||
		OS == OSDetection.OSVersion.Win8 ||
		OS == OSDetection.OSVersion.Win2012)
		return true;

		return false;
		}

		public OSDetection.OSVersion OS
		{
		get {return m_OS;}
		set{m_OS = value;}
		}

		/// <summary>
		/// Every memory field is set to the detected memory except the static minimum, which is
		/// fixed at 1048576 bytes. The Uuid is m_guid as it stands, so it is empty unless getGuid
		/// has already run.
		/// </summary>
		public VMMetaInfo getMetaInfo()
		{
		VMMetaInfo i = new VMMetaInfo();
		i.CPUpriority = 0;
		i.NumCPUs = m_numCPUs;
		i.Memory = m_memory;
		i.MemoryDynamicMax = m_memory;
		i.MemoryDynamicMin = m_memory;
		i.MemoryStaticMax = m_memory;
		i.MemoryStaticMin = 1048576;
		i.MemoryTarget = m_memory;
		i.Name = m_displayName;
		i.Description = m_displayDesc;
		i.Uuid = m_guid;
		i.Platform = new Dictionary<String, String>();
		i.Platform.Add("nx","true");
		i.Platform.Add("pae","true");
		i.Platform.Add("acpi","true");
		i.Platform.Add("viridian","true");
		i.Platform.Add("apic","true");
		i.HVMBootParams = new Dictionary<String,String>();
		i.HVMBootParams.Add("order","dc");
		i.HVMBootPolicy = "BIOS order";

		i.vifs = m_nics;

		// Each physical disk becomes a virtual disk. It is marked bootable when its index matches
		// getBootDisk's, which is re-evaluated for every disk.
		foreach (Disk d in m_disks)
		{
		qVBD vbd = new qVBD();
		vbd.bootable = false;
		Disk bootd  = getBootDisk();

		if (bootd.index == d.index)
		vbd.bootable=true;

		vbd.description = d.description;
		vbd.size = (long)d.size;
		vbd.type = 1;
		i.vbds.Add(vbd);
		}

		return i;
		}

		/// <summary>
		/// Each Path and Share pair returns the same string, a UserScripts subfolder under the
		/// share-side QSI folder.
		/// </summary>
		public string BrinodorSoftwareRemoteUserPostScriptPath
		{
			get{return BrinodorSoftwareRemoteAdminShare + "UserScripts\\PostSuccessOnly\\";}
		}

		public string BrinodorSoftwareRemoteUserPostScriptShare
		{
			get { return BrinodorSoftwareRemoteAdminShare + "UserScripts\\PostSuccessOnly\\"; }
		}

		public string BrinodorSoftwareRemoteUserPreScriptPath
		{
			get { return BrinodorSoftwareRemoteAdminShare + "UserScripts\\Pre\\"; }
		}

		public string BrinodorSoftwareRemoteUserPreScriptShare
		{
			get { return BrinodorSoftwareRemoteAdminShare + "UserScripts\\Pre\\"; }
		}

		public string BrinodorSoftwareRemoteUserPostAlwaysScriptPath
		{
			get { return BrinodorSoftwareRemoteAdminShare + "UserScripts\\PostAlways\\"; }
		}

		public string BrinodorSoftwareRemoteUserPostAlwaysScriptShare
		{
			get { return BrinodorSoftwareRemoteAdminShare + "UserScripts\\PostAlways\\"; }
		}

		public string BrinodorSoftwareRemoteAdminShare
		{
		// Yields a UNC path such as \\name\admin$\QSI\ or \\name\admin$\QSI\sub\, always ending in
		// a backslash so that file names can be appended directly.
		get
		{
		if (m_adminPathSubDir != null)
		{
		return AdminShare + "\\QSI\\" + m_adminPathSubDir + "\\";
		}
		else
		return AdminShare+"\\QSI\\";
		}
		}

		/*client path*/
		public string BrinodorSoftwareRemoteAdminPath
		{
		// Asks WMI through CimV2Scope for the ADMIN$ share's local path, keeps only the first
		// result and appends QSI and any subdirectory. The result is cached until setAdminSubPath
		// clears it.
		get
		{
		if (m_adminSharePath == null)
		{
		//get the path of the admin share
		string spath = null;
		ObjectQuery wquery = new ObjectQuery("select * from Win32_Share where Name=\'ADMIN$\'");
		foreach(ManagementObject basep in new ManagementObjectSearcher(CimV2Scope, wquery).Get())
		{
		spath = basep["Path"].ToString().Trim()+"\\QSI\\";
		break;
		}

		if (m_adminPathSubDir != null)
		{
		spath = spath+m_adminPathSubDir+"\\";
		}
		m_adminSharePath = spath;
		}

		return m_adminSharePath;
		}
		}

		public string RemoteAdminPath
		{
		get
		{
		// Caches the bare local path of ADMIN$ with a trailing backslash; if no share is found, it
		// stays null and the query runs again on the next read.
		if (m_adminSharePathBase == null)
		{

		ObjectQuery wquery = new ObjectQuery("select * from Win32_Share where Name=\'ADMIN$\'");
		foreach(ManagementObject basep in new ManagementObjectSearcher(CimV2Scope, wquery).Get())
		{
		m_adminSharePathBase = basep["Path"].ToString().Trim()+"\\";
		break;
		}
		}
		return m_adminSharePathBase;
		}
		}

		public long RemoteAdminDriveFreeSpace
		{
		get
		{
		long size = 0;
		// Only the first ADMIN$ share is used; returns 0 when no share is found.
		//get the path of the admin share
		ObjectQuery wquery = new ObjectQuery("select * from Win32_Share where Name=\'ADMIN$\'");
		foreach(ManagementObject basep in new ManagementObjectSearcher(CimV2Scope, wquery).Get())
		{
		//Use the first one if multiple base paths exist
		string sadminpath = basep["Path"].ToString().Trim();
		// the drive ("C:"), which Path.GetPathRoot does not give for a Windows path under Mono
		string drive = sadminpath.Split('\\')[0];
		// Free space comes from the cached volume list, so populateInfo must have run; a letter
		// with no matching volume yields an empty Volume.
		Volume v = getVolumeByDriveLetter(drive);
		return (long)v.free;
		}

		return size;
		}
		}

		/// <summary>
		/// Maps a share name or UNC path to a local path on the machine, connecting only if no
		/// scope exists yet. For a UNC path such as \\host\share\a\b, the parts are host, share, a
		/// and b: the share name is the second part and \a\b is appended after the share's local
		/// path. Other input is used whole as the share name. Returns null when no share matches.
		/// </summary>
		public string getLocalPathOfShare(string inPath)
		{
		if (m_wmiScope == null)
		{
		doWMIConnect();
		}

		string basePath = inPath;
		string sharePath = null;
		string fullPathRest = null;

		if (MiscUtil.isPathInUNCForm(basePath))
		{

		string[] split = basePath.Split(new string[]{"\\"},StringSplitOptions.RemoveEmptyEntries);

		if (split.Length>1)
		basePath = split[1];

		for(int j=2;j<split.Length;j++)
		fullPathRest += "\\"+split[j];
		}

		// Upper-cases the name and escapes backslashes and single quotes so that it can sit inside
		// the quoted WQL string.
		string escapedName = basePath.ToUpper().Replace("\\", "\\\\").Replace("'", "\\'");
		ObjectQuery wquery = new ObjectQuery("select * from Win32_Share where Name=\'" + escapedName+"\'");
		foreach(ManagementObject basep in new ManagementObjectSearcher(CimV2Scope, wquery).Get())
		{
		//Use the first one if multiple base paths exist
		sharePath = basep["Path"].ToString().Trim()+"\\";
		sharePath += fullPathRest;
		break;
		}

		return sharePath;
		}

		public string Username
		{
		get { return m_username; }
		set { m_username = value; }
		}

		public string Password
		{
		get { return m_password; }
		set { m_password = value; }
		}

		public string Domain
		{
		get { return m_domain; }
		set { m_domain = value; }
		}

		public string ComputerName
		{
		get { return m_computerName; }
		set { m_computerName = value; }
		}

		/// <summary>
		/// Removes trailing backslashes from the system volume id; throws when the id is empty,
		/// which is the case before populateInfo or when no system volume was found.
		/// </summary>
		public string getSystemVolumeString()
		{
		if (String.IsNullOrEmpty(bootVolumeString))
		{
		throw new Exception("System has no System Volume");
		}
		return bootVolumeString.TrimEnd(new char[]{'\\'});
		}

		/// <summary>
		/// Returns a new empty Disk rather than null when no disk has the index.
		/// </summary>
		public Disk getDiskByIndex(int index){

		Disk d = new Disk();
		foreach(Disk dd in m_disks)
		{
		if (dd.index == index)
		{
		//found
		d = dd;
		break;
		}
		}
		return d;

		}

		/// <summary>
		/// Throws on the first unsupported condition and returns normally otherwise. UEFI machines
		/// skip the OS and service-pack checks.
		/// </summary>
		public void isOSSupported()
		{
		if (BootMode == BootType.UEFI)
		{
		}
		else
		{
			if (m_OS == OSDetection.OSVersion.Win2k)
			throw new Exception("Windows 2000 is not a supported OS");

			if ((m_OS == OSDetection.OSVersion.XP && m_SP < 2) ||
			m_OS == OSDetection.OSVersion.XP_64)
			{
		throw new Exception("Operating System service pack level (" +m_SP+ ") is unsupported");
			}
		}

		// Only GPT disks (partitionType 1) have their volume sizes checked; 2199023255552 is 2^41
		// bytes, that is 2 TiB.
		foreach(Disk d in Disks)
		{
		if (d.partitionType == 1)
		{
		foreach(Volume v in d.volumes)
		{
		if (v.bootable || v.driveLetter.Equals("C:"))
		{
		/*it is the boot volume - not bootable, but included for completeness*/
		}

		if (v.size > 2199023255552)
		{
		throw new Exception("Volumes over 2TB are not yet supported");
		}
		}
		continue;
		}
		}
		}

		/// <summary>
		/// A Start value of 0 counts as enabled; getRegServiceValue returns 4 when the value is
		/// absent, so a missing service counts as disabled. The two checks that follow use the same
		/// rule.
		/// </summary>
		public bool isAtapiEnabled()
		{
		int start = getRegServiceValue("atapi","Start");

		if (start == 0)
		{
		return true;
		}
		return false;
		}

		public bool isIntelIdeEnabled()
		{
		int start = getRegServiceValue("IntelIde","Start");

		if (start == 0)
		{
		return true;
		}
		return false;
		}

		public bool isPCIIdeEnabled()
		{
		int start = getRegServiceValue("PCIIde","Start");

		if (start == 0)
		{
		return true;
		}
		return false;
		}

		/// <summary>
		/// The XP and 2003 families count as enabled without any registry lookup.
		/// </summary>
		public bool isAHCIenabled()
		{
		//Always for XP, otherwise check service (or server 2003)
		if (OS == OSDetection.OSVersion.XP || OS == OSDetection.OSVersion.XP_64 || OS == OSDetection.OSVersion.Win2k3 || OS == OSDetection.OSVersion.Win2k3_R2)
		return true;

		int start = getRegServiceValue("msahci","Start");
		if (start == 0)
		{
		return true;
		}
		return false; //obviously not
		}

		/// <summary>
		/// Connects, lists the values under the service's key through StdRegProv EnumValues and, if
		/// the requested name is among them, reads it as a DWORD. The result defaults to 4 when the
		/// key has no such value; if the text fails to parse, Int32.TryParse writes 0.
		/// </summary>
		public int getRegServiceValue(string key, string subkey)
		{
		doWMIConnect();

		ManagementClass registry = new ManagementClass("stdRegProv");
		registry.Scope = m_wmiScope;
		ManagementBaseObject inParams = registry.GetMethodParameters("EnumValues");

		inParams.SetPropertyValue("sSubKeyName", "SYSTEM\\CurrentControlSet\\services\\" + key);

		ManagementBaseObject outParams = registry.InvokeMethod("EnumValues", inParams, null);

		string[]  enumerateValues = (string[])outParams.Properties["sNames"].Value;

		int value = 4;
		if (enumerateValues != null)
		{
		foreach (string ev in enumerateValues)
		{
		if (ev == subkey)
		{
		inParams = registry.GetMethodParameters("GetDWORDValue");
		inParams.SetPropertyValue("sSubKeyName", "SYSTEM\\CurrentControlSet\\services\\" + key);
		inParams.SetPropertyValue("sValueName", ev);
		string val = registry.InvokeMethod("GetDWORDValue", inParams, null).Properties["uValue"].Value.ToString();
		Int32.TryParse(val, out value);
		break;
		}
		}
		}

		return value;
		}

		/// <summary>
		/// For each of vss, swprv and eventsystem, a service that is not running still passes when
		/// its start mode is manual or auto; any other mode throws with that service's message.
		/// Services that are absent from the list are not checked.
		/// </summary>
		public void checkRequiredServices()
		{
		doWMIConnect();
		ManagementPath p = new ManagementPath("Win32_Service");
		ManagementClass c = new ManagementClass(m_wmiScope,p,null);
		foreach (ManagementObject o in c.GetInstances())
		{
		string name = o.GetPropertyValue("Name").ToString().ToLower();

		if (name.Equals("vss"))
		{
		if (!o.GetPropertyValue("State").ToString().ToLower().Equals("running"))
		{
		if (!(o.GetPropertyValue("StartMode").ToString().ToLower().Equals("manual") ||
		o.GetPropertyValue("StartMode").ToString().ToLower().Equals("auto")))
		{
		throw new Exception("Volume Shadow Copy service is not enabled");
		}
		}
		}
		else if (name.Equals("swprv"))
		{
		if (!o.GetPropertyValue("State").ToString().ToLower().Equals("running"))
		{
		if (!(o.GetPropertyValue("StartMode").ToString().ToLower().Equals("manual") ||
		o.GetPropertyValue("StartMode").ToString().ToLower().Equals("auto")))
		{
		throw new Exception("MS Software Shadow Copy Provider service is not enabled");
		}
		}
		}
		else if (name.Equals("eventsystem"))
		{
		if (!o.GetPropertyValue("State").ToString().ToLower().Equals("running"))
		{
		if (!(o.GetPropertyValue("StartMode").ToString().ToLower().Equals("manual") ||
		o.GetPropertyValue("StartMode").ToString().ToLower().Equals("auto")))
		{
		throw new Exception("COM+ Event System service is not enabled");
		}
		}
		}
		}
		}

		/// <summary>
		/// Returns the index of the first disk that has a volume whose letter contains the given
		/// text, ignoring case and trailing backslashes; 0 means no match but is also a real disk
		/// index.
		/// </summary>
		public int getDiskForVolume(string driveLetter)
		{
		driveLetter = driveLetter.TrimEnd(new char[]{'\\'});
		foreach(Disk d in m_disks)
		{
		foreach(Volume v in d.volumes)
		{
		if (v.driveLetter.ToUpper().Contains(driveLetter.ToUpper()))
		{
		return d.index;
		}
		}
		}
		return 0;
		}

		/// <summary>
		/// The break leaves only the inner loop, so later disks are still scanned and the last
		/// matching volume wins; with no match, a new empty Volume is returned.
		/// </summary>
		public Volume getVolumeByDriveLetter(string letter)
		{
		letter = letter.TrimEnd(new char[]{'\\'});
		Volume v = new Volume();
		foreach(Disk d in m_disks)
		{
		foreach(Volume vol in d.volumes)
		{
		if (vol.driveLetter.ToUpper().Contains(letter.ToUpper()))
		{
		v = vol;
		break;
		}
		}
		}
		return v;
		}

		/// <summary>
		/// Matches by case-insensitive prefix of the volume's DeviceID and returns the first hit's
		/// letter, or null.
		/// </summary>
		public string getDriveLetterByVolume(string guid)
		{
		foreach(Disk d in m_disks)
		{
		foreach(Volume v in d.volumes)
		{
		if (v.guid.ToUpper().StartsWith(guid.ToUpper()))
		{
		return v.driveLetter;
		}
		}
		}
		return null;
		}

		/// <summary>
		/// Picks the first disk in WMI order that carries the System Partition entry or a primary
		/// bootable volume; otherwise returns an empty Disk.
		/// </summary>
		public Disk getBootDisk()
		{
		Disk b = new Disk();
		foreach(Disk d in m_disks)
		{
		if (d.hasUtilityPartition)
		{
		return d;
		}
		foreach(Volume v in d.volumes)
		{
		if (v.primary && v.bootable)
		{
		return d;
		}
		}
		}
		return b;
		}

		/// <summary>
		/// Returns the first bootable volume on the boot disk, which on a disk with a System
		/// Partition entry is that entry itself.
		/// </summary>
		public Volume getBootVolume()
		{
		Volume v = new Volume();

		Disk d = getBootDisk();

		foreach(Volume vol in d.volumes)
		{
		if (vol.bootable)
		{
		return vol;
		}
		}
		return v;
		}

		/// <summary>
		/// Gives every lettered volume's letter, sorted, for example C:, D:.
		/// </summary>
		public List<string> getAllDriveLetters()
		{
		List<string> vols = new List<string>();


		foreach(Disk d in m_disks)
		{
		foreach(Volume v in d.volumes)
		{
		if (!String.IsNullOrEmpty(v.driveLetter))
		vols.Add(v.driveLetter);
		}
		}
		vols.Sort();
		return vols;
		}

		/// <summary>
		/// Runs populateInfo first, so every call re-queries the machine. The total is the sum of
		/// physical disk sizes, and each lettered volume becomes a VMDisk numbered from 0 that uses
		/// its letter as uuid, description and label. Reading Guid may create guid.id.
		/// </summary>
		public VMInfo getVMInfo()
		{
		populateInfo();
		long total = getTotalSize();
		VMInfo vmi = new VMInfo(DisplayName,ComputerName,total);
		vmi.Guid = Guid;

		// Create the VMDisks
		int position=0;
		foreach (Volume v in Volumes)
		{
		VMDisk vdisk = new VMDisk();
		vdisk.position = position.ToString();
		vdisk.size = (long)v.size;
		vdisk.vdiUUID = v.driveLetter;
		vdisk.description = v.driveLetter;
		vdisk.label = v.driveLetter;

		vmi.Disks.Add(vdisk);
		position++;
		}

		vmi.Memory = m_memory;
		vmi.CpuNum = NumCPUs;

		vmi.Hidden = false;
		vmi.State = VMState.Running;
		vmi.OS = OS;
		vmi.OSDisplayName = OSDisplayName;

		return vmi;
		}

		/// <summary>
		/// Root UNC path of the machine's admin$ share, with no trailing backslash.
		/// </summary>
		string AdminShare
		{
		get
		{
		return @"\\"+m_computerName+@"\admin$";
		}
		}

		/// <summary>
		/// With passthru, no credentials are set, so the current process identity is used;
		/// otherwise any non-empty user name, password and domain are added, the domain as an NTLM
		/// authority. The scope is only built here and is connected by the caller.
		/// </summary>
		private void setCred(bool passthru)
		{
		ConnectionOptions opts = new ConnectionOptions();
		if (!passthru)
		{
		if (!String.IsNullOrEmpty(m_username))
		{
		opts.Username = m_username;
		}

		if (!String.IsNullOrEmpty(m_password))
		{
		opts.Password = m_password;
		}

		if (!String.IsNullOrEmpty(Domain))
		{
		opts.Authority = "ntlmdomain:" + Domain;
		}
		}
		opts.EnablePrivileges = true;
		opts.Impersonation = ImpersonationLevel.Impersonate;
		opts.Authentication = AuthenticationLevel.PacketPrivacy;

		m_wmiScope = new ManagementScope(@"\\"+ m_computerName +@"\root\cimv2",opts);
		}

		/// <summary>
		/// Replaces messages that contain a known HRESULT with a readable text and returns other
		/// messages unchanged.
		/// </summary>
		private string makeWMIErrorsPretty(string msg)
		{
		string newMsg = msg;

		if (msg.Contains("0x80070005"))
		{
		newMsg = "Access Denied by remote system (DCOM 0x80070005)";
		}
		else if (msg.Contains("0x800706BA"))
		{
		newMsg = "Failed to connect due to network or firewall error";
		}
		else if (msg.Contains("0x80070005"))
		{
		newMsg = "Access Denied by Remote DCOM (0x80070005)";
		}

		return newMsg;
		}

		/// <summary>
		/// Tries pass-through identity first and retries with the stored credentials only if a user
		/// name is set. Any final failure is rethrown as a plain Exception carrying the friendlier
		/// message.
		/// </summary>
		private void doWMIConnect()
		{
		try
		{
		try
		{
		setCred(true);
		m_wmiScope.Connect();
		}
		catch(Exception ex)
		{
		if (!String.IsNullOrEmpty(m_username))
		{
		setCred(false);
		m_wmiScope.Connect();
		}
		else
		throw ex;
		}
		}
		catch(Exception ex)
		{
		throw new Exception(makeWMIErrorsPretty(ex.Message));
		}
		}

		public void testWMI()
		{
		doWMIConnect();
		}

		public void testCIFS()
		{
		string path = AdminShare + "\\QSI";
		if (!MiscUtil.checkAndMakeDir(path))
		{
		if (m_username != null &&
		m_password != null)
		{
		string uname = m_username;
		if (!String.IsNullOrEmpty(m_domain))
		uname = m_domain + "\\" + m_username;

		MiscUtil.testUNCCreds(uname,m_password,AdminShare,true);
		}

		if (!MiscUtil.checkAndMakeDir(path))
		{
		string error = "Unable to access Admin$ share: "+ path;
		throw new Exception(error);
		}
		}
		}

		/// <summary>
		/// WMI is checked before the file share.
		/// </summary>
		public void testConnections()
		{
		testWMI();
		testCIFS();
		}

		/// <summary>
		/// Connects, then reads the OS, computer system, NICs, system volume and disks in that
		/// order. Any failure is rethrown prefixed with "WMI error:", and lists already cleared
		/// stay partly filled.
		/// </summary>
		public void populateInfo()
		{
		try
		{
		doWMIConnect();

		ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
		ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_wmiScope,query);
		ManagementObjectCollection queryCollection = searcher.Get();
		foreach(ManagementBaseObject mbo in queryCollection)
		{
		ManagementObject mo= (ManagementObject) mbo;
		m_displayName = mo["csname"].ToString();
		m_OSDisplayName = mo["Caption"].ToString();
		m_bits = 32;

		// For 2003, XP and 2000 captions, 64-bit is judged from "x64" in the caption; for others,
		// it comes from the OSArchitecture property.
		if (m_OSDisplayName.Contains("2003") ||
		m_OSDisplayName.Contains("XP") ||
		m_OSDisplayName.Contains("2000"))
		{
		if (m_OSDisplayName.Contains("x64"))
		{
		m_bits = 64;
		}
		}
		else {
		if (mo["OSArchitecture"].ToString().Contains("64"))
		{
		m_bits = 64;
		}
		}

		// Must follow the bitness step, because detectOS picks XP_64 from m_bits.
		detectOS(m_OSDisplayName);
		string version = mo["Version"].ToString();
		Int32.TryParse(mo["ServicePackMajorVersion"].ToString(),out m_SP);
		}

		query = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
		searcher = new ManagementObjectSearcher(m_wmiScope,query);
		queryCollection = searcher.Get();

		foreach(ManagementBaseObject mbo in queryCollection)
		{
		ManagementObject mo= (ManagementObject) mbo;
		Int32.TryParse(mo["NumberOfProcessors"].ToString(),out m_numCPUs);
		int role = 0;
		Int32.TryParse(mo["DomainRole"].ToString(),out role);
		m_role = (DomainRole)role;
		Int64.TryParse(mo["TotalPhysicalMemory"].ToString(),out m_memory);
		}

		// Get the NICs
		query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE  Manufacturer != 'Microsoft'");
		searcher = new ManagementObjectSearcher(m_wmiScope,query);
		queryCollection = searcher.Get();

		// Microsoft-made adapters are excluded by the query, and only adapters whose type mentions
		// ethernet are kept. Each gets an MTU of 1500; MAC and GUID are left unset when WMI has
		// none.
		m_nics.Clear();
		foreach(ManagementBaseObject mbo in queryCollection)
		{
		ManagementObject mo= (ManagementObject) mbo;
		if (mo["AdapterType"]!=null)
		{
		string ats = mo["AdapterType"].ToString();
		{
		if (ats.ToLower().Contains("ethernet"))
		{
		qVIF vif = new qVIF();
		if (mo["MACAddress"] != null)
		vif.mac = mo["MACAddress"].ToString();
		vif.mtu = 1500;
		try
		{
		if (mo["GUID"]!=null)
		vif.uuid = mo["GUID"].ToString();
		}
		catch
		{
		}
		m_nics.Add(vif);
		}
		}
		}
		}

		try
		{
		// The last system volume returned wins; if the query fails, bootVolumeString keeps its
		// earlier value.
		query = new ObjectQuery("SELECT * FROM Win32_Volume WHERE SystemVolume = True");
		searcher = new ManagementObjectSearcher(m_wmiScope,query);
		queryCollection = searcher.Get();
		foreach(ManagementBaseObject mbo in queryCollection)
		{
		ManagementObject mo = (ManagementObject) mbo;
		bool sysv = Convert.ToBoolean(mo["SystemVolume"]);
		bootVolumeString = mo["DeviceID"].ToString();
		}
		}
		catch
		{
		// 2003, universe.
		}

		// Volume numbering starts at 1 and runs across all disks, advancing for each lettered
		// volume added.
		int volcount = 1;

		query = new ObjectQuery("SELECT * FROM Win32_Diskdrive");
		searcher = new ManagementObjectSearcher(m_wmiScope,query);
		queryCollection = searcher.Get();
		m_disks.Clear();
		foreach(ManagementBaseObject mbo in queryCollection)
		{
		ManagementObject mo = (ManagementObject) mbo;
		// USB and 1394 disks are skipped entirely.
		if (mo["InterfaceType"].ToString().Contains("USB") || mo["InterfaceType"].ToString().Contains("1394"))
		continue; /*ignore BYB*/

		string model = "";
		string caption = "";
		string manufacturer = "";
		string interfaceType = "";

		Disk disk = new Disk();

		// If one property is missing its ToString throws, so it and the ones after it stay empty
		// strings.
		try
		{
		model = mo["Model"].ToString().ToUpper();
		caption = mo["Caption"].ToString().ToUpper();
		interfaceType = mo["InterfaceType"].ToString().ToUpper();
		manufacturer = mo["Manufacturer"].ToString().ToUpper();
		}
		catch
		{
		}

		disk.name = Convert.ToString(mo["Name"]);
		disk.index = Convert.ToInt32(Convert.ToString(mo["Index"]));
		disk.size = Convert.ToUInt64(mo["size"]);
		disk.description = Convert.ToString(mo["Description"]); //size IS REALLY PHYSICAL size
		// A disk counts as iSCSI when any of these texts mentions ISCSI and the interface type
		// contains SCSI; a volume label containing ISCSI also sets it below.
		if ((model.Contains("ISCSI")||
		caption.Contains("ISCSI")||
		disk.description.ToUpper().Contains("ISCSI") ||
		manufacturer.Contains("ISCSI") ||
		disk.name.ToUpper().Contains("ISCSI")) &&
		interfaceType.Contains("SCSI"))
		disk.iSCSI = true;

		foreach(ManagementObject b in mo.GetRelated("Win32_DiskPartition"))//Win32_DiskPartition
		{
		bool boot = Convert.ToBoolean(b["BootPartition"]);
		bool prim = Convert.ToBoolean(b["PrimaryPartition"]);

		// Any GPT partition marks the whole disk as GPT (partitionType 1), which the sizing and 2
		// TiB checks rely on.
		if (b["Type"].ToString().StartsWith("GPT"))
		disk.partitionType = 1;

		if (boot)
		{
		disk.bootPartitionIndex = Convert.ToInt32(b["Index"]);
		}

		// Partitions without a logical disk are skipped, except a boot primary partition, which is
		// recorded as a letterless "System Partition" utility volume.
		if (b.GetRelated("Win32_LogicalDisk").Count == 0)
		{
		/*Have to hack, 2008 handling of system partition cannot be left to generic handling above*/

		if (boot && prim)
		{
		Volume v = new Volume();
		v.driveLetter = "";
		v.label = "System Partition";
		v.size = Convert.ToUInt64(b["Size"]);
		v.bootable = true;
		v.primary = true;
		v.index = volcount;
		v.utilityPartition = true;
		disk.volumes.Add(v);

		disk.hasUtilityPartition = true;

		// Win8 and Win2012 take this branch only when no system volume was found earlier.
		if ((OS == OSDetection.OSVersion.Win8 || OS == OSDetection.OSVersion.Win2012) && String.IsNullOrEmpty(bootVolumeString))
		{
		// This needs OS, which was set earlier in this same run. Example: disk 0, boot partition 1
		// gives \\?\GLOBALROOT\Device\Harddisk0\Partition1.
		bootVolumeString = @"\\?\GLOBALROOT\Device\Harddisk"+disk.index.ToString()+@"\Partition"+disk.bootPartitionIndex.ToString();
		m_bootType = BootType.UEFI;
		}
		}
		continue;
		}


		foreach (ManagementBaseObject ld in b.GetRelated("Win32_LogicalDisk"))
		{
		// Only DriveType 3, local fixed disks, becomes a volume.
		if (Convert.ToInt32(ld["DriveType"]) != 3)
		continue;

		Volume v = new Volume();
		try
		{
		v.label = Convert.ToString(ld["VolumeName"]);
		if (v.label.ToUpper().Contains("ISCSI"))
		disk.iSCSI = true;
		}
		catch{}

		if (String.IsNullOrEmpty(v.label))
		v.label = "Local Volume";

		v.driveLetter = Convert.ToString(ld["Name"]);
		v.index = volcount;
		v.size = Convert.ToUInt64(ld["Size"]);
		v.free = Convert.ToUInt64(ld["FreeSpace"]);
		v.used = v.size - v.free;
		// Percent free is rounded, for example 25 free of 100 gives 25; a zero size gives 0
		// instead of dividing by zero.
		if (v.size != 0)
		v.freePercent = Convert.ToInt32((Convert.ToDecimal(v.free)/Convert.ToDecimal(v.size)*100));
		else
		v.freePercent = 0;
		v.bootable = boot;
		v.primary = prim;

		// The volume's DeviceID is looked up by drive letter except on XP, where it stays unset.
		if (OS != OSDetection.OSVersion.XP && OS != OSDetection.OSVersion.XP_64)
		{
		query = new ObjectQuery("SELECT * FROM Win32_Volume WHERE DriveLetter = \'" +v.driveLetter+"\'");
		searcher = new ManagementObjectSearcher(m_wmiScope,query);
		queryCollection = searcher.Get();

		foreach(ManagementBaseObject mbo2 in queryCollection)
		{
		ManagementObject mo2= (ManagementObject) mbo2;
		v.guid = mo2["DeviceID"].ToString();
		}
		}

		disk.volumes.Add(v);
		volcount++;
		}
		}
		m_disks.Add(disk);
		}
		}

		catch(Exception e)
		{
		throw new Exception("WMI error: " +e.Message);
		}
		}

		/// <summary>
		/// Finds the backup entry for this VMID (the last match wins); an empty or missing list of
		/// letters means every volume. Utility partitions are always skipped, requested letters
		/// must match the upper-cased drive letter exactly, and results carry a trailing backslash,
		/// for example C:\.
		/// </summary>
		public List<string> getRequestedDriveLetters(BackupOptions bo, int myVMID)
		{
		List<string> vols = new List<string>();

		List<string> requestedDriveLetters = new List<string>();
		List<int> requestedIndexes = new List<int>();

		bool useAll = false;

		foreach (BackupVMInfo i in bo.VMs)
		{
		if (i.VMID == myVMID)
		{
		requestedDriveLetters = i.volumes;
		}
		}

		if (requestedDriveLetters.Count == 0)
		{
		useAll = true;
		}


		string all = "";
		foreach(Disk d in Disks)
		{
		foreach(Volume v in d.volumes)
		{
		if (v.utilityPartition)
		{
		continue;
		}
		if (useAll || requestedDriveLetters.Contains(v.driveLetter.ToUpper()))
		{
		if (!vols.Contains(v.driveLetter))
		{
		all += v.driveLetter + "\\,";
		vols.Add(v.driveLetter+"\\");
		}
		}
		}
		}
		return vols;
		}

		/// <summary>
		/// Sums physical disk sizes, so it gives 0 before populateInfo has run.
		/// </summary>
		public long getTotalSize()
		{
		long size = 0;
		foreach (Disk d in m_disks)
		{
		size+=(long)d.size;
		}
		return size;
		}

		/// <summary>
		/// Order matters: "2003 R2" and "2008 R2" are tested before "2003" and "2008", and XP is
		/// tested first; unmatched captions give Unknown. The parameter hides the OS property here.
		/// </summary>
		private void detectOS(string OS)
		{
		if (OS.Contains("XP"))
		{
		m_OS = OSDetection.OSVersion.XP;
		if (m_bits == 64)
		{
		m_OS = OSDetection.OSVersion.XP_64;
		}
		}
		else if(OS.Contains("2003 R2"))
		m_OS = OSDetection.OSVersion.Win2k3_R2;
		else if (OS.Contains("2003"))
		m_OS = OSDetection.OSVersion.Win2k3;
		else if(OS.Contains("2008 R2"))
		m_OS = OSDetection.OSVersion.Win2k8_R2;
		else if(OS.Contains("2008"))
		m_OS = OSDetection.OSVersion.Win2k8;
		else if(OS.Contains("Vista"))
		m_OS = OSDetection.OSVersion.Vista;
		else if(OS.Contains("Windows 7"))
		m_OS = OSDetection.OSVersion.Win7;
		else if(OS.Contains("Windows 8"))
		m_OS = OSDetection.OSVersion.Win8;
		else if (OS.Contains("2012"))
		m_OS = OSDetection.OSVersion.Win2012;
		else if (OS.Contains("2000"))
		m_OS = OSDetection.OSVersion.Win2k;
		else
		m_OS = OSDetection.OSVersion.Unknown;
		}

		/// <summary>
		/// Each call creates a new RemoteFileSystem bound to this computer, as the two methods that
		/// follow also do.
		/// </summary>
		public List<string> listDirectories(string directoryPath)
		{
		RemoteFileSystem rfs = new RemoteFileSystem(this);
		return rfs.listDirectories(directoryPath);
		}

		public bool remoteFileExists(string fullFilePath)
		{
		RemoteFileSystem rfs = new RemoteFileSystem(this);
		return rfs.fileExists(fullFilePath);
		}

		public bool remoteDirectoryExists(string path)
		{
		RemoteFileSystem rfs = new RemoteFileSystem(this);
		return rfs.directoryExists(path);
		}

		/// <summary>
		/// Creates the QSI folder and its logs folder when they are missing. Otherwise each file at
		/// its top level is handled in turn: .log files move into logs as previous_&lt;name&gt;,
		/// replacing any older copy, and other files are deleted. Subfolders are left alone, and
		/// any failure throws naming the file.
		/// </summary>
		public void cleanAdminShare()
		{
		string logdir = BrinodorSoftwareRemoteAdminShare +@"\logs";
		if (!Directory.Exists(BrinodorSoftwareRemoteAdminShare))
		{
		Directory.CreateDirectory(BrinodorSoftwareRemoteAdminShare);
		Directory.CreateDirectory(logdir);
		}
		else
		{
		string[] leftovers = Directory.GetFiles(BrinodorSoftwareRemoteAdminShare);
		foreach(string s in leftovers)
		{
		try{

		FileInfo f = new FileInfo(s);
		if (f.Extension.ToLower().Equals(".log"))
		{
		if (!Directory.Exists(logdir))
		{
		Directory.CreateDirectory(logdir);
		}
		string newlog = logdir +@"\previous_"+f.Name;
		if (File.Exists(newlog))
		File.Delete(newlog);
		File.Move(s,newlog);
		}
		else if (f.Name == "QSRC.exe")
		{
		// A direct delete is tried first; if the file is held, a breaker file is written and the
		// delete is retried only once the breaker has vanished within 5 seconds.
		try
		{
		File.Delete(s); //just try for the hell of it
		continue;
		}
		catch /*new method*/
		{
		}

		if (waitForBreakerFile(5,makeBreakerFile("repbreaker")))
		{
		File.Delete(s);
		}
		}
		else if (f.Name == "QSRepServer.exe")
		{
		try
		{
		File.Delete(s); //just try for the hell of it
		continue;
		}
		catch /*new method*/
		{
		}

		if (waitForBreakerFile(5,makeBreakerFile("qsnbdbreaker")))
		{
		File.Delete(s);
		}
		}
		else
		{
		File.Delete(s);
		}
		}
		catch(Exception) //it exists, FAIL
		{
		throw new Exception("Could not remove file: " +s);
		}
		}
		}
		}

		/// <summary>
		/// Polls once a second and returns true as soon as the file is gone, so 5 allows about 5
		/// seconds; it returns false if the file remains, and 0 returns false without any check.
		/// </summary>
		private bool waitForBreakerFile(int seconds, string breaker)
		{
		while(seconds != 0)
		{
		if (!File.Exists(breaker))
		{
		return true;
		}
		Thread.Sleep(1000);
		seconds--;
		}
		return false;
		}

		/// <summary>
		/// Writes a one-line file into the QSI share folder and returns its path; its presence is
		/// the signal that waitForBreakerFile watches.
		/// </summary>
		private string makeBreakerFile(string filename)
		{
		string nm = BrinodorSoftwareRemoteAdminShare+filename;
		if (!String.IsNullOrEmpty(nm))
		{
		StreamWriter sw = new StreamWriter(nm);
		sw.WriteLine("Wakey wakey, eggs and bacey");
		sw.Close();
		}
		return nm;
		}

	}
}
