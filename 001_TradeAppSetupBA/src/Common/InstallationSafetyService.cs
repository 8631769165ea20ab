/*
 * Decides whether setup may proceed and returns InstallationSafetyResult values whose messages
 * come from Localizer. One check asks a WindowsInstallerProductScanner, built from the same
 * InstallerProductIdentity, for legacy products. It accepts only products whose manifest reads as
 * valid with product id "crypto". The other check accepts a target folder only if it does not
 * exist, is empty, has no manifest, or holds a manifest for this product. Both checks stop at the
 * first rejection, so only one message is reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TradeApp.Setup.BA.Localization;

namespace TradeApp.Setup.BA.Common
{
    internal sealed class InstallationSafetyService
    {
        private readonly InstallerProductIdentity _identity;
        private readonly WindowsInstallerProductScanner _scanner;

        internal InstallationSafetyService(InstallerProductIdentity identity)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _scanner = new WindowsInstallerProductScanner(identity);
        }

        /// <summary>
        /// Runs a new scan on every call. The overload below holds the rules, so a caller can pass
        /// in a scan it already has.
        /// </summary>
        internal InstallationSafetyResult ValidateLegacyInstallations() =>
            ValidateLegacyInstallations(_scanner.ScanLegacyIdentity());

        internal InstallationSafetyResult ValidateLegacyInstallations(
            WindowsInstallerProductScanResult scan)
        {
            if (scan == null)
            {
                throw new ArgumentNullException(nameof(scan));
            }
            // A failed scan counts as unsafe, not as "nothing installed". The Windows Installer
            // error code is placed into the localized message.
            if (!scan.IsSuccessful)
            {
                return InstallationSafetyResult.Unsafe(string.Format(
                    CultureInfo.CurrentCulture,
                    Localizer.Instance["InstallationSafetyWindowsInstallerInspectionFailed"],
                    scan.ErrorCode));
            }

            // An empty product list falls through to Safe. A manifest saying "PROP" gets the
            // dedicated message, and one saying "other" gets the generic unsupported message. A
            // missing or invalid manifest gets the unknown-legacy message, while "crypto" in any
            // case passes.
            foreach (InstalledMsiProduct product in scan.Products)
            {
                if (product.Manifest.State != ProductManifestReadState.Valid)
                {
                    return InstallationSafetyResult.Unsafe(
                        Localizer.Instance["InstallationSafetyUnknownLegacy"]);
                }
                if (!string.Equals(
                    product.Manifest.ProductId,
                    "crypto",
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(product.Manifest.ProductId, "prop", StringComparison.OrdinalIgnoreCase))
                    {
                        return InstallationSafetyResult.Unsafe(
                            Localizer.Instance["InstallationSafetyLegacyProp"]);
                    }
                    return InstallationSafetyResult.Unsafe(
                        Localizer.Instance["InstallationSafetyUnsupportedLegacy"]);
                }
            }
            return InstallationSafetyResult.Safe();
        }

        internal InstallationSafetyResult ValidateInstallDirectory(string? installationDirectory)
        {
            // Environment variables are expanded before the path is made absolute, so a value such
            // as %LOCALAPPDATA%\App is checked as the real folder. Malformed path syntax gives the
            // invalid-directory message.
            if (string.IsNullOrWhiteSpace(installationDirectory))
            {
                return InstallationSafetyResult.Unsafe(
                    Localizer.Instance["InstallationSafetySelectDirectory"]);
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(
                    Environment.ExpandEnvironmentVariables(installationDirectory));
            }
            catch (Exception)
            {
                return InstallationSafetyResult.Unsafe(
                    Localizer.Instance["InstallationSafetyInvalidDirectory"]);
            }
            // A folder that does not exist yet, or exists and is empty, can be filled without
            // replacing anything.
            if (!Directory.Exists(fullPath))
            {
                return InstallationSafetyResult.Safe();
            }

            try
            {
                // Only the first entry is requested, so a large folder is not listed in full. An
                // access or IO error here makes the folder unsafe.
                using (IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(fullPath).GetEnumerator())
                {
                    if (!entries.MoveNext())
                    {
                        return InstallationSafetyResult.Safe();
                    }
                }
            }
            catch (Exception)
            {
                return InstallationSafetyResult.Unsafe(
                    Localizer.Instance["InstallationSafetyDirectoryInspectionFailed"]);
            }

            // For a non-empty folder the manifest decides. A missing manifest is accepted, and a
            // valid one must name this product, ignoring case. A valid manifest for another
            // product is refused with both ids, and an unreadable or wrong-schema one is refused.
            ProductManifestReadResult manifest = ProductManifestReader.Read(
                fullPath,
                _identity.ManifestSchemaVersion);
            if (manifest.State == ProductManifestReadState.Missing)
            {
                return InstallationSafetyResult.Safe();
            }
            if (manifest.State == ProductManifestReadState.Valid &&
                string.Equals(manifest.ProductId, _identity.ProductId, StringComparison.OrdinalIgnoreCase))
            {
                return InstallationSafetyResult.Safe();
            }
            if (manifest.State == ProductManifestReadState.Valid)
            {
                return InstallationSafetyResult.Unsafe(string.Format(
                    CultureInfo.CurrentCulture,
                    Localizer.Instance["InstallationSafetyOtherProductDirectory"],
                    manifest.ProductId,
                    _identity.ProductId));
            }

            return InstallationSafetyResult.Unsafe(
                Localizer.Instance["InstallationSafetyInvalidManifest"]);
        }
    }
}
