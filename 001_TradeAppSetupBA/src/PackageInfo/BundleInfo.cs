/*
 * XML root of the bootstrapper application data, holding the bundle properties and the package
 * properties.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace TradeApp.Setup.BA.PackageInfo
{
    [XmlRoot("BootstrapperApplicationData", Namespace = "http://wixtoolset.org/schemas/v4/BootstrapperApplicationData", IsNullable = false)]
    public class BundleInfo
    {
        public BundleInfo()
        {
            // Created here because the property has no setter; XmlSerializer adds each
            // WixPackageProperties element into this existing collection.
            Packages = new Collection<PackageInfo>();
        }

        [XmlElement("WixBundleProperties")]
        public BundleAttributes BundleAttributes { get; set; }

        [XmlElement("WixPackageProperties")]
        public Collection<PackageInfo> Packages { get; }
    }
}
