/*
 * Drives the installer screens from WiX engine events. The detect handlers record whether the
 * product and a downgrade were found. OnDetectComplete then picks the first screen (error, result,
 * welcome or already-installed), or, in the Modify path, plans an install into a folder given on
 * the command line. Each screen change made here assigns CurrentView through BeginInvoke on the BA
 * dispatcher. Closing from the result screen, or cancelling outside an apply, shuts down that
 * dispatcher and lets BA.Run finish.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using TradeApp.Setup.BA.Views;
using WixToolset.Mba.Core;
using TradeApp.Setup.BA.Models;
using TradeApp.Setup.BA.Localization;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Enums;
using TradeApp.Setup.BA.ViewModels;
using TradeApp.Setup.BA.DialogWindows;
using System.Diagnostics;
using System.IO;

namespace TradeApp.Setup.BA
{
    public class MainWindowViewModel : TradeApp.Setup.BA.Common.NotifyPropertyChanged
    {
        /// <summary>
        /// Set true when a related package reports a downgrade, which makes OnDetectComplete show
        /// the result screen instead of installing.
        /// </summary>
        private bool _isDowngrade;
        /// <summary>
        /// True when the last checked package was detected as superseded; the legacy-installation
        /// check is then skipped.
        /// </summary>
        private bool _isMsiInstalled;
        private FrameworkElement _currentView;
        private InstallationState _installationState;
        private InstallationMode _installationMode;
        private ICommand _closeCommand;
        private ICommand _minimizeCommand;
        private bool _isCanceled;

        public BA Bootstrapper => Model.Bootstrapper;

        public InstallationModel Model { get; }

        /// <summary>
        /// Parent window handle passed to Engine.Apply; it stays IntPtr.Zero until MainWindow
        /// assigns it.
        /// </summary>
        public IntPtr Hwnd { get; set; }

        public AlreadyInstalledViewModel AlreadyInstalledViewModel { get; }

        public WelcomeViewModel WelcomeViewModel { get; }

        public InstallationViewModel InstallationViewModel { get; private set; }

        public ResultViewModel ResultViewModel { get; private set; }

        public ErrorViewModel ErrorViewModel { get; }

        public string ProductName => Model.BundleInfo.BundleAttributes.DisplayName;

        /// <summary>
        /// Fills the localized title template with the bundle display name; it is raised again when
        /// the language changes.
        /// </summary>
        public string WindowTitle => string.Format(CultureInfo.CurrentCulture, Localizer.Instance["MainWindowTitleBarTitle"], ProductName);

        public string WindowSubtitle => Model.ApplicationVersion;

        public string Title => Model.ApplicationName;

        public string Subtitle => string.Format(Localizer.Instance["MainWindowSubtitle"], Model.ApplicationVersion);

        public MainWindowViewModel(InstallationModel model)
        {
            Model = model;
            Hwnd = IntPtr.Zero;

            InstallationState = InstallationState.Initializing;
            InstallationMode = InstallationMode.Undefined;

            // Each child view model gets this instance, and the same child instances are reused
            // whenever a new view is created.
            AlreadyInstalledViewModel = new AlreadyInstalledViewModel(this);
            WelcomeViewModel = new WelcomeViewModel(this);
            InstallationViewModel = new InstallationViewModel(this);
            ResultViewModel = new ResultViewModel(this);
            ErrorViewModel = new ErrorViewModel(this);

            Localizer.Instance.OnLanguageChanged += Instance_OnLanguageChanged;

            // Subscribes to engine events here, before BA.Run calls Detect.
            InitializeEvents();
        }

        public FrameworkElement CurrentView
        {
            get => _currentView;
            set
            {
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }

        public InstallationState InstallationState
        {
            get => _installationState;
            set
            {
                // Skipping equal values keeps bindings from being notified for repeated detect
                // results.
                if (_installationState == value)
                {
                    return;
                }

                _installationState = value;

                OnPropertyChanged(nameof(InstallationState));
            }
        }

        public InstallationMode InstallationMode
        {
            get => _installationMode;
            set
            {
                if (_installationMode == value)
                {
                    return;
                }

                _installationMode = value;

                OnPropertyChanged(nameof(InstallationMode));
            }
        }

        /// <summary>
        /// Created lazily once and cached in _closeCommand.
        /// </summary>
        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(
            param =>
            {
                lock (this)
                {
                    // On the result screen the setup is over, so closing quits at once. Elsewhere
                    // the user must confirm, and the answer goes to IsCanceled.
                    if (CurrentView is ResultView)
                    {
                        Bootstrapper.Dispatcher.InvokeShutdown();
                    }
                    else
                    {
                        IsCanceled = ConfirmationDialogWindow.ShowWindow(Model.MainWindow, Localizer.Instance["CancelSetupConfirmationDialogWindowTitle"], Localizer.Instance["CancelSetupConfirmationDialogWindowMessage"]);
                    }
                }
            },
            param => true));

        public ICommand MinimizeCommand => _minimizeCommand ?? (_minimizeCommand = new RelayCommand(
            param =>
            {
                lock (this)
                {
                    Model.MainWindow.WindowState = WindowState.Minimized;
                }
            },
            param =>
            {
                return true;
            }));

        public bool IsCanceled
        {
            get => _isCanceled;
            set
            {
                // A declined confirmation leaves false unchanged and returns here, so only the
                // first confirmed cancel reaches the steps below.
                if (_isCanceled == value)
                    return;

                _isCanceled = value;

                // Recorded before notifying, so listeners of IsCanceled already see the Cancel
                // mode.
                InstallationMode = InstallationMode.Cancel;

                OnPropertyChanged(nameof(IsCanceled));

                if (InstallationState != InstallationState.Applying)
                {
                    // Close the window if engine is not currently running an apply. If the engine is
                    // running an apply, wait for OnExecuteComplete before closing to avoid
                    // deadlocking the engine.
                    Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() => { Bootstrapper.Dispatcher.InvokeShutdown(); }));
                }
            }
        }

        private void InitializeEvents()
        {
            Bootstrapper.DetectBegin += OnDetectBegin;
            Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            Bootstrapper.DetectComplete += OnDetectComplete;
            Bootstrapper.DetectRelatedMsiPackage += OnDetectRelatedMsiPackage;
            Bootstrapper.Error += OnExecuteError;
        }

        public void PlanAction(LaunchAction action)
        {
            // Stored before Engine.Plan so the model knows the requested action while planning
            // proceeds.
            Model.PlannedAction = action;

            Bootstrapper.Engine.Plan(action);
        }

        public void ApplyAction()
        {
            // Passes the main window handle as the parent for the apply.
            Bootstrapper.Engine.Apply(Hwnd);
        }

        internal void ShowInstallationSafetyError(string errorMessage)
        {
            // Logged to the engine log first; the error screen is then posted with the same
            // message.
            Bootstrapper.Engine.Log(LogLevel.Error, errorMessage);

            Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() => { CurrentView = new ErrorView(ErrorViewModel, errorMessage); }));
        }

        private void OnDetectBegin(object sender, DetectBeginEventArgs e)
        {
            // Resets each detect result so a repeated detect starts from a clean state.
            Model.PlannedAction = LaunchAction.Unknown;

            _isDowngrade = false;
            _isMsiInstalled = false;
        }

        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs args)
        {
            // This package is ignored so it cannot overwrite the product's state.
            if (args.PackageId == "DotNetDesktop8.0.11")
                return;

            // Each other package overwrites both values, so the last one reported decides.
            // Example: State Absent with Cached true yields Present and _isMsiInstalled false.
            _isMsiInstalled = args.State == PackageState.Superseded;

            InstallationState = args.State == PackageState.Superseded || args.State == PackageState.Present || args.Cached
                ? InstallationState.Present
                : InstallationState.NotPresent;
        }

        private void OnDetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs args)
        {
            // Related packages with no operation leave the flag untouched, so only the last one
            // with an operation counts.
            if (args.Operation != RelatedOperation.None)
            {
                _isDowngrade = args.Operation == RelatedOperation.Downgrade; // display error message where the upgrades wrong (downgrades)
            }
        }

        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // The legacy check runs unless a superseded package was seen or the command requests
            // uninstall. A failure shows the error screen and stops here.
            if (!_isMsiInstalled && Bootstrapper.Command.Action != LaunchAction.Uninstall)
            {
                InstallationSafetyResult safetyResult = Model.InstallationSafety.ValidateLegacyInstallations();
                if (!safetyResult.IsSafe)
                {
                    ShowInstallationSafetyError(safetyResult.ErrorMessage);
                    return;
                }
            }

            // A downgrade is checked before install state, so it wins even when the product is
            // present.
            if (_isDowngrade)
            {
                InstallationMode = InstallationMode.Downgrade;

                Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() => { CurrentView = new ResultView(ResultViewModel); }));

                return;
            }

            if (InstallationState == InstallationState.NotPresent)
            {
                // Any action other than Modify on a machine without the product shows the welcome
                // screen, or an error screen when the compatibility check fails.
                if (Bootstrapper.Command.Action != LaunchAction.Modify)
                {
                    Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SystemCompatibilityError? compatibilityError = CheckInstallationCompatibility();

                        CurrentView = compatibilityError == null
                        ? (FrameworkElement)new WelcomeView(WelcomeViewModel)
                        :  new ErrorView(ErrorViewModel, compatibilityError);

                    }));
                    return;
                }

                // Modify without the product treats the whole command line as the target folder,
                // with surrounding double quotes removed.
                string path = Bootstrapper.Command.CommandLine.Trim('\"');

                // Update InstallFolder if we receive a folder path from command-line
                Model.InstallFolder = path;

                InstallationSafetyResult result = Model.InstallationSafety.ValidateInstallDirectory(path);
                if (!result.IsSafe)
                {
                    ShowInstallationSafetyError(result.ErrorMessage);
                    return;
                }

                ProductProcessWaiter.WaitForExit(path, Model.ProductIdentity, Bootstrapper.Engine);

                // This handler is added only in this path. After the apply it records the status,
                // tells the engine to quit, and starts the product's main executable from
                // InstallFolder.
                Bootstrapper.ApplyComplete += (o, args) =>
                {
                    Model.InstallationResult = args.Status;

                    Bootstrapper.Engine.Quit(Model.InstallationResult);

                    Process.Start(Path.Combine(Model.InstallFolder, Model.ProductIdentity.MainExecutableName));
                };

                Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() => { CurrentView = new AlreadyInstalledView(AlreadyInstalledViewModel); }));

                // Mode and plan are set right after posting the screen; the view change itself
                // runs later on the dispatcher.
                InstallationMode = InstallationMode.Install;
                PlanAction(LaunchAction.Install);
            }
            else
            {
                // Any state other than NotPresent lands here, including Initializing when no
                // package reported, and shows the already-installed screen.
                Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() => { CurrentView = new AlreadyInstalledView(AlreadyInstalledViewModel); }));
            }
        }

        private void OnExecuteError(object sender, WixToolset.Mba.Core.ErrorEventArgs e)
        {
            // Invoke, unlike the BeginInvoke calls elsewhere, makes this handler wait until the
            // message box is closed.
            Model.Bootstrapper.Dispatcher.Invoke(new Action(() =>
            {
                lock (this)
                {
                    MessageBox.Show(Model.MainWindow, e.ErrorMessage);
                }
            }));
        }

        private SystemCompatibilityError? CheckInstallationCompatibility()
        {
            // The 64-bit check comes first, so a 32-bit system reports IsNot64Bit whatever its
            // version.
            if (!Environment.Is64BitOperatingSystem)
            {
                return SystemCompatibilityError.IsNot64Bit;
            }

            // Compares the full version. For example, 6.1.7600 is below 6.1.7601 and gives
            // OldSystem, while 6.2.0 passes.
            if (Environment.OSVersion.Version < new Version(6, 1, 7601))
            {
                return SystemCompatibilityError.OldSystem;
            }

            return null;
        }

        public void CheckLaunchUnistall()
        {
            // Called from the MainWindow constructor, before BA.Run starts detection.
            if (Model.IsLaunchedToUnistall)
            {
                Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() => { CurrentView = new AlreadyInstalledView(AlreadyInstalledViewModel); }));
            }
        }

        private void Instance_OnLanguageChanged(object sender, string e)
        {
            // Raises change notifications only for the two strings built from localized templates;
            // the other titles do not depend on the language.
            Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                OnPropertyChanged(nameof(WindowTitle));
                OnPropertyChanged(nameof(Subtitle));
            }));
        }
    }
}
