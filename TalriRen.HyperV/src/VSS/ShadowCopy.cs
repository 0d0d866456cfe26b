/*
 * Wraps one WMI Win32_ShadowCopy object belonging to a Host and exposes its properties and related
 * WMI objects. The volume it is a copy of, the volume it is stored on, the share exposing it and
 * its shadow context are each looked up lazily on first access. Each lookup keeps only its first
 * result. When a lookup finds nothing, the field stays null and the query runs again on the next
 * access. Every getter reads through the management object passed to the constructor, so that
 * object must be set before any of them is used.
 */
namespace TalriRen.HyperV.VSS
{
    using System;
    using System.Management;
    using TalriRen.HyperV.Computer;

    public class ShadowCopy
    {
        private Host m_host = null;
        private ManagementObject m_Win32_ShadowCopy = null;
        private ManagementObject m_Win32_ShadowContext = null;
        private Volume m_volume = null;
        private Volume m_volumeLivingOn = null;
        private HostShare m_share = null;

        public HostShare Share
        {
            get 
            {
                if (m_share == null)
                {
                    // Makes ExposedName safe for a WQL string literal. Backslashes are doubled
                    // first and quotes escaped second, so the backslash added before a quote is
                    // not doubled again. For example, a'b\c becomes a\'b\\c.
                    string escapedName = ExposeName.Replace("\\", "\\\\").Replace("'", "\\'");
                    ObjectQuery shareQuery = new ObjectQuery("select * from Win32_Share where Name='" + escapedName + "'");
                    
                    // Queries the host's CIMV2 scope and wraps only the first matching share.
                    foreach ( ManagementObject shareManagementObject in new ManagementObjectSearcher(Host.CimV2Scope, shareQuery).Get() )
                    {
                        m_share = new TalriRen.HyperV.Computer.HostShare(Host, shareManagementObject);
                        break;
                    }
                }
                
                return m_share; 
            }
        }
        
        internal Volume VolumeLivingOn
        {
            get 
            { 
                if (m_volumeLivingOn == null)
                {
                    // Follows the Win32_ShadowOn association. The related volume is given the
                    // Dependent role and this shadow copy the Antecedent role, which finds the
                    // volume the copy lives on.
                    ManagementObjectCollection volumeCollection = Win32_ShadowCopy.GetRelated("Win32_Volume",
                                                                                           "Win32_ShadowOn", 
                                                                                           null, 
                                                                                           null,
                                                                                           "Dependent",
                                                                                           "Antecedent",
                                                                                           false,
                                                                                           null);

                    foreach( ManagementObject volumeInstance in volumeCollection)
                    {
                        m_volumeLivingOn = new Volume(Host, volumeInstance);
                        break;
                    }
                }
                
                return m_volumeLivingOn; 
            }
        }

        public Volume Volume 
        { 
            get 
            { 
                if (m_volume == null)
                {
                    // Follows Win32_ShadowFor with the roles swapped from VolumeLivingOn. The
                    // volume is the Antecedent and this shadow copy the Dependent, which finds the
                    // volume the copy was taken of.
                    ManagementObjectCollection volumeCollection = Win32_ShadowCopy.GetRelated("Win32_Volume",
                                                                                           "Win32_ShadowFor", 
                                                                                           null, 
                                                                                           null,
                                                                                           "Antecedent",
                                                                                           "Dependent",
                                                                                           false,
                                                                                           null);

                    foreach( ManagementObject volumeInstance in volumeCollection)
                    {
                        m_volume = new Volume(Host, volumeInstance);
                        break;
                    }
                }
                
                return m_volume; 
            }
        }

        public string ID
        {
            get 
            {
                // Returns an empty string rather than null when WMI reports no ID.
                return Win32_ShadowCopy["ID"] != null ? Win32_ShadowCopy["ID"].ToString() : ""; 
            }
        }
        
         public string ExposeName
        {
            get 
            {
                // Returns an empty string when the ExposedName property is null. The Share lookup
                // builds its query from this value.
                return Win32_ShadowCopy["ExposedName"] != null ? Win32_ShadowCopy["ExposedName"].ToString() : ""; 
            }
        }

        protected ManagementObject Win32_ShadowContext
        {
            get 
            {
                //in theory we could have CollectionLevel1, 2... but lets only deal with level 1
                if (m_Win32_ShadowContext == null)
                {
                    // Related objects are filtered only by class, with no association or role
                    // given, and only the first one found is kept.
                    ManagementObjectCollection moc = Win32_ShadowCopy.GetRelated("Win32_ShadowContext");
                    foreach (ManagementObject mo in moc)
                    {
                        m_Win32_ShadowContext = mo;
                        break;
                    }
                }
                return m_Win32_ShadowContext; 
            }
        }

        protected ManagementObject Win32_ShadowCopy 
        {
            get { return m_Win32_ShadowCopy; }
            set { m_Win32_ShadowCopy = value; }
        }

        protected Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }

        /// <summary>
        /// Stores the host and WMI object without checking them. Every lazy property later
        /// dereferences the shadow copy object through Win32_ShadowCopy.
        /// </summary>
        public ShadowCopy(Host host, ManagementObject shadowCopy)
        {
            Host = host;
            Win32_ShadowCopy = shadowCopy;
        }

    }
}
