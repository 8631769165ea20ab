/*
 * One WixPackageProperties element: the display name and version, both kept as unparsed strings.
 */
using System.Xml.Serialization;

namespace TradeApp.Setup.BA.PackageInfo
{
    public class PackageInfo
    {
        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }

        [XmlAttribute("Version")]
        public string Version { get; set; }
    }
}
