using System;
using System.Reflection;
using System.Xml;
using TalriRen.HyperV.Computer;
using Xunit;

namespace Tests.TalriRenHyperV
{
    public class VHDInfoTests
    {
        // The Info text GetVirtualHardDiskInfo hands back: one CIM-XML instance.
        private const string DIFFERENCING = @"<INSTANCE CLASSNAME=""Msvm_VirtualHardDiskInfo"">
<PROPERTY NAME=""FileSize"" TYPE=""uint64""><VALUE>4194816</VALUE></PROPERTY>
<PROPERTY NAME=""MaxInternalSize"" TYPE=""uint64""><VALUE>136365211648</VALUE></PROPERTY>
<PROPERTY NAME=""ParentPath"" TYPE=""string""><VALUE>D:\VMs\base.vhd</VALUE></PROPERTY>
<PROPERTY NAME=""Type"" TYPE=""uint16""><VALUE>4</VALUE></PROPERTY>
</INSTANCE>";

        private const string DYNAMIC = @"<INSTANCE CLASSNAME=""Msvm_VirtualHardDiskInfo"">
<PROPERTY NAME=""ParentPath"" TYPE=""string""></PROPERTY>
<PROPERTY NAME=""Type"" TYPE=""uint16""><VALUE>3</VALUE></PROPERTY>
</INSTANCE>";

        // The document as VHDInfo holds it once the host answered (no host here).
        private static VHDInfo Parsed(string info)
        {
            VHDInfo vhd = new VHDInfo(null, @"D:\VMs\disk.avhd");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(info);
            typeof(VHDInfo).GetField("m_VHDInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vhd, doc);
            return vhd;
        }

        [Fact]
        public void ReadsTypeSizeAndParentFromTheInfoInstance()
        {
            VHDInfo vhd = Parsed(DIFFERENCING);

            Assert.Equal("4", vhd.Type);
            Assert.Equal(136365211648L, vhd.Size);
            Assert.Equal(@"D:\VMs\base.vhd", vhd.DifferencingParentPath);
        }

        [Fact]
        public void MissingPropertiesThrow()
        {
            VHDInfo vhd = Parsed(DYNAMIC);

            Assert.Equal("3", vhd.Type);
            Assert.Equal("vhd info broken", Assert.Throws<Exception>(() => vhd.DifferencingParentPath).Message);
            Assert.Contains("invalid CIM_XML", Assert.Throws<Exception>(() => vhd.Size).Message);
        }
    }
}
