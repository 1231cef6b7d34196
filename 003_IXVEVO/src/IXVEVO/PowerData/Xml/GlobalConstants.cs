/*
 * Shared string constants and node-name enums that the XML classes use to build XPath expressions,
 * namespace declarations and the XML declaration.
 */
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Runtime.InteropServices;

namespace IXVEVO.PowerData.Xml
{
    [ComVisible(false)]
    public static class XmlConstants
    {
        //For Xml
        public const string sNameSpaceUri = "schemas-hp-com.HPPA.HPPowerData";
        /// <summary>
        /// Attribute name that XmlBase.DefaultNamespace reads and SetRootNamespaceAndReload adds.
        /// </summary>
        public const string sXmlns = "xmlns";
        public const string sDefaultNamespacePrefix = "hppa";
        /// <summary>
        /// Version and encoding written by XmlBase.SetXmlDeclaration.
        /// </summary>
        public const string sVersion = "1.0";
        public const string sForwardSlash = "/";
        public const string sDoubleForwardSlash = "//";
        public const string sLeftSquareBracket = "[";
        public const string sRightSquareBracket = "]";
        public const string sEqual = "=\"";
        public const string sNotApplicable = "NA";
        public const string sDefaultEncoding = "utf-8";
    }

    [ComVisible(false)]
    public enum enNodes
    {
        /// <summary>
        /// The names matter, not the numbers. The XPath helpers call ToString on these members, so
        /// renaming one changes the element name searched for.
        /// </summary>
        HPPowerData = 0,
        TargetPlatform,
        Evidence,
        SystemID,
        CPUID,
        HPPA_DAT
    };

    [ComVisible(false)]
    public enum enRootNodes
    {
        HPPowerData = 0
    };
}
