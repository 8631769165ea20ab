/*
 * Gives each InstallationMode its localized title, subtitle and result-view title. Each method
 * maps the mode to a resource key built from the mode name and the kind of text. It then looks the
 * key up through Localizer.Instance, so the text follows the language chosen there. A mode value
 * not listed in a switch leaves the key as an empty string.
 */
using TradeApp.Setup.BA.Localization;

namespace TradeApp.Setup.BA.Enums
{
    public static class InstallationModeExtensions
    {
        /// <summary>
        /// Example: Repair maps to the key InstallationModeRepairTitle, which Localizer resolves in
        /// its current culture.
        /// </summary>
        public static string TitleText(this InstallationMode installationMode)
        {
            string title = "";

            switch (installationMode)
            {
                case InstallationMode.Undefined:
                    title = "InstallationModeUndefinedTitle"; break;
                case InstallationMode.Install:
                    title = "InstallationModeInstallTitle"; break;
                case InstallationMode.Uninstall:
                    title = "InstallationModeUninstallTitle"; break;
                case InstallationMode.Repair:
                    title = "InstallationModeRepairTitle"; break;
                case InstallationMode.Cancel:
                    title = "InstallationModeCancelTitle"; break;
                case InstallationMode.Downgrade:
                    title = "InstallationModeDowngradeTitle"; break;
            }

            // The lookup happens on each call, so a caller sees a new language after Localizer
            // changes culture only by calling again.
            return Localizer.Instance[title];
        }

        /// <summary>
        /// Same mapping with the Subtitle suffix. A new key must also be added to the resource
        /// files, because a missing key makes ResourceManager return null.
        /// </summary>
        public static string SubtitleText(this InstallationMode installationMode)
        {
            string subtitle = "";

            switch (installationMode)
            {
                case InstallationMode.Undefined:
                    subtitle = "InstallationModeUndefinedSubtitle"; break;
                case InstallationMode.Install:
                    subtitle = "InstallationModeInstallSubtitle"; break;
                case InstallationMode.Uninstall:
                    subtitle = "InstallationModeUninstallSubtitle"; break;
                case InstallationMode.Repair:
                    subtitle = "InstallationModeRepairSubtitle"; break;
                case InstallationMode.Cancel:
                    subtitle = "InstallationModeCancelSubtitle"; break;
                case InstallationMode.Downgrade:
                    subtitle = "InstallationModeDowngradeSubtitle"; break;
            }

            return Localizer.Instance[subtitle];
        }

        /// <summary>
        /// Same mapping with the ResultViewTitle suffix; for example Cancel gives
        /// InstallationModeCancelResultViewTitle.
        /// </summary>
        public static string ResultViewTitleText(this InstallationMode installationMode)
        {
            string title = "";

            switch (installationMode)
            {
                case InstallationMode.Undefined:
                    title = "InstallationModeUndefinedResultViewTitle"; break;
                case InstallationMode.Install:
                    title = "InstallationModeInstallResultViewTitle"; break;
                case InstallationMode.Uninstall:
                    title = "InstallationModeUninstallResultViewTitle"; break;
                case InstallationMode.Repair:
                    title = "InstallationModeRepairResultViewTitle"; break;
                case InstallationMode.Cancel:
                    title = "InstallationModeCancelResultViewTitle"; break;
                case InstallationMode.Downgrade:
                    title = "InstallationModeDowngradeResultViewTitle"; break;
            }

            return Localizer.Instance[title];
        }
    }
}
