/*
 * Finds each Windows Installer product registered under the legacy upgrade code held by the given
 * identity. For each product it records the product code, its install directory and the result of
 * reading its manifest. ScanLegacyIdentity walks MsiEnumRelatedProducts by increasing index, then
 * calls FindInstallDirectory and ProductManifestReader.Read for each code. The directory comes
 * from the path of the component named by LegacyMainExeComponentGuid, falling back to the
 * product's InstallLocation property. A scan returns the collected list with either success or the
 * first enumeration error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TradeApp.Setup.BA.Common
{
    internal sealed class WindowsInstallerProductScanner
    {
        private const uint ErrorSuccess = 0U;
        /// <summary>
        /// Returned once the index passes the last related product; the scan treats it as normal
        /// completion, not as a failure.
        /// </summary>
        private const uint ErrorNoMoreItems = 259U;

        private const int MaximumPathLength = 32768;
        /// <summary>
        /// Supplies the upgrade code, component GUID and manifest schema version; the constructor
        /// rejects null, so later calls can use it without checks.
        /// </summary>
        private readonly InstallerProductIdentity _identity;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(
            string upgradeCode,
            uint reserved,
            uint productIndex,
            StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetComponentPath(
            string productCode,
            string componentCode,
            StringBuilder path,
            ref uint pathLength);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetProductInfo(
            string productCode,
            string property,
            StringBuilder value,
            ref uint valueLength);

        internal WindowsInstallerProductScanner(InstallerProductIdentity identity)
        {
            _identity = identity ?? throw new ArgumentNullException(
                nameof(identity));
        }

        /// <summary>
        /// Returns the products found so far with a status: ErrorSuccess when enumeration ran out
        /// normally, otherwise the raw msi error code, so a caller can get a partial list together
        /// with a failure.
        /// </summary>
        internal WindowsInstallerProductScanResult ScanLegacyIdentity()
        {
            List<InstalledMsiProduct> products
                = new List<InstalledMsiProduct>();

            uint index = 0U;

            while (true)
            {
                // A fresh buffer is made on each pass; 39 characters hold a 38-character braced
                // GUID plus the terminator.
                StringBuilder productCode = new StringBuilder(39);

                uint result = MsiEnumRelatedProducts(
                    _identity.LegacyMsiUpgradeCode,
                    0U,
                    index,
                    productCode);

                if (result == ErrorNoMoreItems)
                {
                    return new WindowsInstallerProductScanResult(
                        products,
                        ErrorSuccess);
                }

                if (result != ErrorSuccess)
                {
                    return new WindowsInstallerProductScanResult(
                        products,
                        result);
                }

                // This may be null when neither lookup yields a path; it is still passed to the
                // manifest reader and recorded with the product.
                string installDirectory = FindInstallDirectory(
                    productCode.ToString());

                ProductManifestReadResult manifestResult
                    = ProductManifestReader.Read(
                        installDirectory,
                        _identity.ManifestSchemaVersion);

                products.Add(
                    new InstalledMsiProduct(
                        productCode.ToString(),
                        installDirectory,
                        manifestResult));

                // The enumeration API expects indexes in sequence from 0, so the index advances
                // only after a product is recorded.
                index++;
            }
        }

        /// <summary>
        /// Returns the folder holding the component's path, else the InstallLocation value with
        /// trailing separators trimmed (D:\Apps\Trade\ becomes D:\Apps\Trade), else null.
        /// </summary>
        private string FindInstallDirectory(string productCode)
        {
            StringBuilder componentPath = new StringBuilder(MaximumPathLength);

            uint componentPathLength = MaximumPathLength;

            MsiGetComponentPath(
                productCode,
                _identity.LegacyMainExeComponentGuid,
                componentPath,
                ref componentPathLength);

            // The call's return code is not checked; an empty buffer is what sends the lookup to
            // the fallback.
            if (componentPath.Length > 0)
            {
                try
                {
                    // If GetDirectoryName throws on the path text, the exception is swallowed and
                    // the InstallLocation fallback runs instead.
                    return Path.GetDirectoryName(componentPath.ToString());
                }
                catch (Exception)
                {
                }
            }

            StringBuilder installLocation = new StringBuilder(
                MaximumPathLength);

            uint installLocationLength = MaximumPathLength;

            uint productInfoResult = MsiGetProductInfo(
                productCode,
                "InstallLocation",
                installLocation,
                ref installLocationLength);

            // A failed call or an empty value both mean no directory is known.
            if (productInfoResult != ErrorSuccess
                || installLocation.Length <= 0)
            {
                return null;
            }

            return installLocation.ToString().TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
    }
}
