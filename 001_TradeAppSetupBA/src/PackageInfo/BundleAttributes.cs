/*
 * Holds the bundle display name read from the DisplayName attribute of WixBundleProperties.
 */
using System.Xml.Serialization;

namespace TradeApp.Setup.BA.PackageInfo
{
    public class BundleAttributes
    {
        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }
    }
}
