/*
 * Immutable record of one installed Windows Installer product found by a scan: its product code,
 * its install directory and the result of reading that directory's manifest.
 */
namespace TradeApp.Setup.BA.Common
{
    internal sealed class InstalledMsiProduct
    {
        internal InstalledMsiProduct(
            string productCode,
            string installDirectory,
            ProductManifestReadResult manifest)
        {
            ProductCode = productCode;
            InstallDirectory = installDirectory;
            Manifest = manifest;
        }

        internal string ProductCode { get; }

        internal string InstallDirectory { get; }

        internal ProductManifestReadResult Manifest { get; }
    }
}
