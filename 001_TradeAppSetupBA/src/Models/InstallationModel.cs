/*
 * Holds the installer's shared state around the bootstrapper engine. This covers the launch flags,
 * the install folder kept in the INSTALLFOLDER engine variable, and lazily created bundle
 * information, product identity and safety service. Each lazy member is built on first access and
 * reused afterwards. The safety service is built from that same identity instance.
 */
using System;

namespace TradeApp.Setup.BA.Models
{
    using Common;
    using PackageInfo;
    using WixToolset.Mba.Core;

    public class InstallationModel
    {
        private BundleInfo? _bundleInfo;

        private InstallerProductIdentity? _productIdentity;
        private InstallationSafetyService? _installationSafety;

        private string _installFolder;

        public InstallationModel(BA bootstrapper)
        {
            Bootstrapper = bootstrapper;
            // An uninstall launched with any display other than Full or Passive sets
            // IsLaunchedToUnistall.
            if (bootstrapper.Command.Display != Display.Full
                && bootstrapper.Command.Display != Display.Passive
                && bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                IsLaunchedToUnistall = true;
            }
        }

        public BA Bootstrapper { get; }

        public MainWindow? MainWindow { get; set; }

        private IEngine Engine => Bootstrapper.Engine;

        public BundleInfo BundleInfo => _bundleInfo ?? (_bundleInfo = BundleInfoLoader.Load());

        /// <summary>
        /// If Load throws because an engine variable is missing or invalid, the field stays null
        /// and the next access tries again.
        /// </summary>
        internal InstallerProductIdentity ProductIdentity =>
            _productIdentity ?? (_productIdentity = InstallerProductIdentity.Load(Engine));

        internal InstallationSafetyService InstallationSafety =>
            _installationSafety ?? (_installationSafety = new InstallationSafetyService(ProductIdentity));

        public string InstallFolder
        {
            get
            {
                // The engine value is copied only while no folder is cached, so a cached folder
                // wins over later changes to the engine variable.
                if (string.IsNullOrEmpty(_installFolder) && !string.IsNullOrEmpty(Engine.GetVariableString("INSTALLFOLDER")))
                {
                    _installFolder = Engine.GetVariableString("INSTALLFOLDER");
                }
                return _installFolder;
            }
            set
            {
                _installFolder = value;
                Engine.SetVariableString("INSTALLFOLDER", _installFolder, false);
            }
        }

        public string ApplicationName =>
            BundleInfo.Packages.Count > 0 ? BundleInfo.Packages[0].DisplayName : "";

        public string ApplicationVersion =>
            BundleInfo.Packages.Count > 0 ? BundleInfo.Packages[0].Version : "";

        public LaunchAction PlannedAction { get; set; }

        public int InstallationResult { get; set; }

        public bool IsLaunchedToUnistall { get; private set; }

        /// <summary>
        /// Expands engine variable references in the stored folder text through the engine's
        /// FormatString.
        /// </summary>
        internal string GetResolvedInstallFolder() => Engine.FormatString(InstallFolder);
    }
}
