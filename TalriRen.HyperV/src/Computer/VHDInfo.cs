/*
 * Reads metadata of a virtual hard disk file on a host: the first property read asks the host's
 * image management service for the disk's description, waits for the job and parses the returned
 * CIM XML. Type, parent path and size are then looked up by property name in that cached document.
 */
using System;
using TalriRen.HyperV.WMI;
using System.Management;
using System.Xml;

namespace TalriRen.HyperV.Computer
{
    public class VHDInfo
    {
        private string m_path = "";
        private Host m_host = null;
        private XmlDocument m_VHDInfo = null;
        private Host Host { get { return m_host; } set { m_host = value; } }
        public string Path { get { return m_path; } set { m_path = value;}}
        /// <summary>
        /// The first access calls GetVirtualHardDiskInfo (GetVirtualHardDiskSettingData on v2
        /// hosts) and blocks on the job; the parsed XML is cached, so later reads never see changes
        /// to the file.
        /// </summary>
        protected XmlDocument VHDInfoDocument
        {
            get 
            {
                if (m_VHDInfo == null)
                {
                    string vhdInfo;
                    ManagementPath jobPath;

                    uint returnValue = 0;
                    // The host check picks which image management method is called; both hand back
                    // the XML text and a job path.
                    if (this.Host.is2012())
                    {
                        returnValue = this.Host.ManagementServices.ImageManagementService.GetVirtualHardDiskSettingData(this.Path, out vhdInfo, out jobPath);
                    }
                    else
                    {
                        returnValue = this.Host.ManagementServices.ImageManagementService.GetVirtualHardDiskInfo(this.Path, out vhdInfo, out jobPath);
                    }
                    Job job = new Job(this.Host);
                    bool res = job.WaitOnJob(jobPath);
                    // The exception is thrown before the cache is set, so the next read retries
                    // the whole call.
                    if (res == false)
                    {
                        throw new HyperVJobException("Could not access VHD Info.", job);
                    }
                    m_VHDInfo = new XmlDocument();
                    m_VHDInfo.LoadXml(vhdInfo);
                }
                return m_VHDInfo;
            }
        }
        public string Type
        {
            get
            {
                return this.GetXMLPropertyValue("Type");
            }
        }
        public string DifferencingParentPath
        {
            get
            {
                return this.GetXMLPropertyValue("ParentPath");
            }
        }
        public Int64 Size
        {
            get
            {
                // MaxInternalSize must be present or GetXMLPropertyValue throws; its text is
                // converted to a 64-bit integer.
                return Convert.ToInt64(this.GetXMLPropertyValue("MaxInternalSize"));
            }
        }

        public VHDInfo(Host host, string vhdPath)
        {
            this.Host = host;
            this.Path = vhdPath;
        }

        private string GetXMLPropertyValue(string propertyName)
        {
            // For propertyName "Type" this selects the text of the VALUE under the first PROPERTY
            // element with NAME='Type' anywhere in the document.
            string content = string.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", propertyName);
            XmlNode nodeValue = this.VHDInfoDocument.SelectSingleNode(content);
            if (nodeValue == null)
            {
                // Only a missing ParentPath (a disk with no parent) is allowed; it gives null.
                if (propertyName != "ParentPath")
                {
                    throw new Exception("GetVirtualHardDiskInfo returned an invalid CIM_XML instance");
                }
            }
            else
            {
                return nodeValue.Value;
            }
            // Reached only for a missing ParentPath.
            return null;
        }
    }
}
