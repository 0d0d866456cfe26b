using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;

namespace TalriRen.WMI
{
    /// <summary>
    /// A Win32_Share instance (a shared folder of a Windows machine) read and changed through WMI.
    /// </summary>
    public class Share
    {
        private const String CLASS_NAME = "Win32_Share";
        private ManagementObject m_share;

        public Share(ManagementObject share)
        {
            m_share = share;
        }

        public String Name { get { return (String)m_share["Name"]; } }

        /// <summary>
        /// The folder on the machine that the share publishes (the WMI "Path" property).
        /// </summary>
        public String Path0 { get { return (String)m_share["Path"]; } }

        /// <summary>
        /// Stops sharing the folder; returns the WMI return value (0 is success).
        /// </summary>
        public UInt32 Delete()
        {
            return Convert.ToUInt32(m_share.InvokeMethod("Delete", null, null)["ReturnValue"]);
        }

        /// <summary>
        /// Sets who may use the share, its description and connection limit; returns the WMI
        /// return value.
        /// </summary>
        public UInt32 SetShareInfo(ManagementBaseObject access, String description, UInt32 maximumAllowed)
        {
            ManagementBaseObject inParams = m_share.GetMethodParameters("SetShareInfo");
            inParams["Access"] = access;
            inParams["Description"] = description;
            inParams["MaximumAllowed"] = maximumAllowed;
            return Convert.ToUInt32(m_share.InvokeMethod("SetShareInfo", inParams, null)["ReturnValue"]);
        }

        public static ShareCollection GetInstances(ManagementScope scope, EnumerationOptions options)
        {
            ManagementClass shares = new ManagementClass(scope, new ManagementPath(CLASS_NAME), null);
            return new ShareCollection(shares.GetInstances(options));
        }

        /// <summary>
        /// Shares a folder of this machine; access null leaves everyone the default rights. Returns
        /// the WMI return value (0 is success, 22 a share of that name that already exists).
        /// </summary>
        public static UInt32 Create(ManagementBaseObject access, String description, UInt32 maximumAllowed,
            String name, String password, String path, UInt32 type)
        {
            ManagementClass shares = new ManagementClass(CLASS_NAME);
            ManagementBaseObject inParams = shares.GetMethodParameters("Create");
            if (access != null) { inParams["Access"] = access; }
            inParams["Description"] = description;
            inParams["MaximumAllowed"] = maximumAllowed;
            inParams["Name"] = name;
            inParams["Password"] = password;
            inParams["Path"] = path;
            inParams["Type"] = type;
            return Convert.ToUInt32(shares.InvokeMethod("Create", inParams, null)["ReturnValue"]);
        }

        public class ShareCollection : IEnumerable<Share>
        {
            private ManagementObjectCollection m_shares;

            internal ShareCollection(ManagementObjectCollection shares) { m_shares = shares; }

            public IEnumerator<Share> GetEnumerator()
            {
                foreach (ManagementObject share in m_shares) { yield return new Share(share); }
            }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}
