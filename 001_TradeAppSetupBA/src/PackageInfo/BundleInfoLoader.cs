/*
 * Deserializes BootstrapperApplicationData.xml from the folder of the executing assembly into a
 * new BundleInfo on each call.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace TradeApp.Setup.BA.PackageInfo
{
    public class BundleInfoLoader
    {
        public static BundleInfo Load()
        {
            string bootstrapperApplicationDataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BootstrapperApplicationData.xml");

            XmlSerializer deserializer = new XmlSerializer(typeof(BundleInfo));

            // FileMode.Open throws if the file is absent; the stream is closed once
            // deserialization returns.
            using (FileStream fileStream = new FileStream(bootstrapperApplicationDataPath, FileMode.Open))
            {
                XmlReader xmlReader = XmlReader.Create(fileStream);

                return (BundleInfo)deserializer.Deserialize(xmlReader);
            }
        }
    }
}
