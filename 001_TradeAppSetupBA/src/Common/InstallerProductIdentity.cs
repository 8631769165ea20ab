/*
 * Holds the product's identity values, read from bootstrapper engine variables and checked so
 * later code can rely on them. Load is the only way to build an instance. It parses the manifest
 * schema version, reads each other variable through GetRequiredVariable, and the constructor
 * normalizes both legacy GUIDs. A missing or malformed value raises InvalidOperationException
 * naming the variable or property, so no partly filled identity is returned.
 */
using System;
using System.Globalization;
using WixToolset.Mba.Core;

namespace TradeApp.Setup.BA.Common
{
    internal sealed class InstallerProductIdentity
    {
        private InstallerProductIdentity(
            string productId,
            string dataDirectoryName,
            int manifestSchemaVersion,
            string legacyMsiUpgradeCode,
            string legacyMainExeComponentGuid,
            string mainExecutableName,
            string preloaderExecutableName)
        {
            ProductId = productId;
            DataDirectoryName = dataDirectoryName;
            ManifestSchemaVersion = manifestSchemaVersion;
            LegacyMsiUpgradeCode = NormalizeGuid(legacyMsiUpgradeCode, "legacyMsiUpgradeCode");
            LegacyMainExeComponentGuid = NormalizeGuid(legacyMainExeComponentGuid, "legacyMainExeComponentGuid");
            MainExecutableName = mainExecutableName;
            PreloaderExecutableName = preloaderExecutableName;
        }

        internal string ProductId { get; }

        internal string DataDirectoryName { get; }

        internal int ManifestSchemaVersion { get; }

        internal string LegacyMsiUpgradeCode { get; }

        internal string LegacyMainExeComponentGuid { get; }

        internal string MainExecutableName { get; }

        internal string PreloaderExecutableName { get; }

        internal static InstallerProductIdentity Load(IEngine engine)
        {
            if (engine == null)
            {
                throw new ArgumentNullException(nameof(engine));
            }
            int manifestSchemaVersion;
            // NumberStyles.None accepts digits only, so "+2", "2.0" or "1,000" fail, while
            // surrounding spaces were already trimmed by GetRequiredVariable. A parsed 0 is
            // rejected too, so the version is always positive; for example "3" yields 3.
            if (!int.TryParse(
                    GetRequiredVariable(engine, "MANIFESTSCHEMAVERSION"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out manifestSchemaVersion) || manifestSchemaVersion <= 0)
            {
                throw new InvalidOperationException(
                    "The installer contains an invalid product manifest schema version.");
            }
            return new InstallerProductIdentity(
                GetRequiredVariable(engine, "PRODUCTID"),
                GetRequiredVariable(engine, "PRODUCTDATADIRECTORYNAME"),
                manifestSchemaVersion,
                GetRequiredVariable(engine, "LEGACYMSIUPGRADECODE"),
                GetRequiredVariable(engine, "LEGACYMAINEXECOMPONENTGUID"),
                GetRequiredVariable(engine, "MAINEXECUTABLENAME"),
                GetRequiredVariable(engine, "PRELOADEREXECUTABLENAME"));
        }

        /// <summary>
        /// A blank or whitespace-only value counts as missing. A returned value is trimmed, so "
        /// abc " becomes "abc".
        /// </summary>
        private static string GetRequiredVariable(IEngine engine, string name)
        {
            string value = engine.GetVariableString(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The installer variable '{0}' is missing.",
                    name));
            }
            return value.Trim();
        }

        /// <summary>
        /// Stores each GUID in one text form so later string comparisons do not depend on how the
        /// variable was written. Any format Guid.TryParse accepts, such as lower-case digits
        /// without braces, becomes upper-case digits inside braces.
        /// </summary>
        private static string NormalizeGuid(string value, string propertyName)
        {
            Guid parsed;
            if (!Guid.TryParse(value, out parsed))
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The installer identity '{0}' is invalid.",
                    propertyName));
            }
            return parsed.ToString("B").ToUpperInvariant();
        }
    }
}
