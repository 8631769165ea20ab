/*
 * Backs the first screen of a fresh install: license text and acceptance, install folder, language
 * choice, and the install, folder and cancel commands. A language choice goes to Localizer, and
 * its OnLanguageChanged callback maps the new culture back to a selector item and picks the
 * Russian or English license. The install command checks the resolved folder, stores it, sets
 * InstallationMode to Install and asks MainWindowViewModel to plan. On PlanComplete, a cancel
 * shuts the dispatcher down, a failed plan is reported with its system message, and otherwise the
 * installation view is shown and the plan applied.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Enums;
using TradeApp.Setup.BA.Localization;
using TradeApp.Setup.BA.Models;
using TradeApp.Setup.BA.Properties;
using TradeApp.Setup.BA.Views;
using WixToolset.Mba.Core;
using MessageBox = System.Windows.MessageBox;

namespace TradeApp.Setup.BA.ViewModels;

/// <summary>
/// WelcomeViewModel
/// </summary>
public class WelcomeViewModel : ViewModel
{
    #region Backing Fields

    private string _licenseAgreement;
    private bool _isLicenseAccepted;
    private string _installFolder;
    private string _selectedLanguage;
    private ICommand _installCommand;
    private ICommand _folderSelectionDialogCommand;
    private ICommand _cancelCommand;

    #endregion Backing Fields

    #region Constructors

    /// <summary>
    /// WelcomeViewModel
    /// </summary>
    /// <param name="mainViewModel">MainWindowViewModel</param>
    public WelcomeViewModel(MainWindowViewModel mainViewModel)
        : base(mainViewModel)
    {
        InitializeEvents();
    }

    #endregion Constructors

    #region Private Methods

    /// <summary>
    /// Initialize events
    /// </summary>
    private void InitializeEvents()
    {
        Bootstrapper.PlanComplete += OnPlanComplete;
        Bootstrapper.Error += OnExecuteError;
        // Language changes reach this view only through Localizer, so the selector and license
        // stay in step whichever code changed the culture.
        Localizer.Instance.OnLanguageChanged += Instance_OnLanguageChanged;
    }
    #endregion Private Methods

    #region Properties
    /// <summary>
    /// EULA text
    /// </summary>
    public string LicenseAgreement
    {
        get => _licenseAgreement;
        set
        {
            _licenseAgreement = value;
            OnPropertyChanged(nameof(LicenseAgreement));
        }
    }

    /// <summary>
    /// IsLicenseAccepted
    /// </summary>
    public bool IsLicenseAccepted
    {
        get => _isLicenseAccepted;
        set
        {
            _isLicenseAccepted = value;
            OnPropertyChanged(nameof(IsLicenseAccepted));
            // InstallEnabled is computed from IsLicenseAccepted through CanExecute, so both must
            // be announced for the install button to update.
            OnPropertyChanged(nameof(InstallEnabled));
        }
    }

    public string InstallFolder
    {
        get
        {
            if (string.IsNullOrEmpty(_installFolder))
            {
                // The engine expands bundle variable references in the model's value; this reruns
                // whenever the field is empty, for example after the user clears the box.
                _installFolder = Engine.FormatString(Model.InstallFolder);
            }

            return _installFolder;
        }

        set
        {
            _installFolder = value;
            // Written through to the model so that the install command's GetResolvedInstallFolder
            // starts from the user's choice.
            Model.InstallFolder = _installFolder;
            OnPropertyChanged(nameof(InstallFolder));
        }
    }

    /// <summary>
    /// SelectedLanguage
    /// </summary>
    public string SelectedLanguage
    {
        get
        {
            if (string.IsNullOrEmpty(_selectedLanguage))
            {
                // Russian is the selection shown until a language is chosen or reported; this
                // fallback does not call ChangeLocale.
                _selectedLanguage = Resources.WelcomeWindowLanguageSelectorItemRussian;
            }

            return _selectedLanguage;
        }

        set
        {
            // ChangeLocale runs only on a real change, so reselecting the current item does not
            // reset the culture.
            if (_selectedLanguage != value)
            {
                _selectedLanguage = value;
                ChangeLocale(value);
            }
        }
    }

    private void Instance_OnLanguageChanged(object sender, string e)
    {
        if (Localizer.Instance.CurrentCulture.Name == "en-US")
        {
            _selectedLanguage = Resources.WelcomeWindowLanguageSelectorItemEnglish;
        }
        else if(Localizer.Instance.CurrentCulture.Name == "ru-RU")
        {
            _selectedLanguage = Resources.WelcomeWindowLanguageSelectorItemRussian;
        }
        else if(Localizer.Instance.CurrentCulture.Name == "uk-UA")
        {
            _selectedLanguage = Resources.WelcomeWindowLanguageSelectorItemUkranian;
        }
        else if(Localizer.Instance.CurrentCulture.Name == "es")
        {
            _selectedLanguage = Resources.WelcomeWindowLanguageSelectorItemSpain;
        }
        // Cultures other than these four keep the previous selection, but the notification and
        // license refresh below still run.
        OnPropertyChanged(nameof(SelectedLanguage));
        // Reading through the getter means an empty selection falls back to the Russian item and
        // so to the Russian license.
        ChangeLicense(SelectedLanguage);
    }

    public ICommand InstallCommand =>
        _installCommand ?? (_installCommand = new RelayCommand(o =>
        {
            var installFolder = Model.GetResolvedInstallFolder();
            var safetyResult = Model.InstallationSafety.ValidateInstallDirectory(installFolder);
            // On a failed check nothing is planned and InstallationMode is left unchanged; the
            // user stays on this screen.
            if (!safetyResult.IsSafe)
            {
                MainWindowViewModel.ShowInstallationSafetyError(safetyResult.ErrorMessage);
                return;
            }

            // The resolved path replaces the model's folder only after it passes the check, so
            // planning uses the validated value.
            Model.InstallFolder = installFolder;
            InstallationMode = InstallationMode.Install;
            MainWindowViewModel.PlanAction(LaunchAction.Install);
        }, o => IsLicenseAccepted));

    /// <summary>
    /// InstallEnabled
    /// </summary>
    public bool InstallEnabled => InstallCommand.CanExecute(this);

    /// <summary>
    /// Install folder selection dialog
    /// </summary>
    public ICommand FolderSelectionDialogCommand =>
        _folderSelectionDialogCommand ?? (_folderSelectionDialogCommand = new RelayCommand(o =>
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = string.Format(Resources.InstallViewModelSelectFolder, Model.BundleInfo.BundleAttributes.DisplayName);
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    // Assigning through the property also writes the model and raises the change
                    // notification.
                    InstallFolder = folderBrowserDialog.SelectedPath;
                }
            }
        }, o => true));

    public ICommand CancelCommand =>
        _cancelCommand ?? (_cancelCommand = new RelayCommand(o =>
        {
            lock (this)
            {
                // Only raises the flag; this view acts on it in OnPlanComplete by shutting down
                // instead of applying.
                MainWindowViewModel.IsCanceled = true;
            }
        }, o => true));

    #endregion Properties

    #region Event Listners

    /// <summary>
    /// OnPlanComplete
    /// </summary>
    private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
    {
        // A cancel while planning was running ends the UI here without applying.
        if (MainWindowViewModel.IsCanceled)
        {
            Bootstrapper.Dispatcher.InvokeShutdown();
            return;
        }

        // A failed plan is reported and nothing is applied.
        if (e.Status < 0)
        {
            Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The negative status is passed to Win32Exception to get the system's message text
                // for that error code.
                MessageBox.Show(Model.MainWindow, new System.ComponentModel.Win32Exception(e.Status).Message);
            }));
            return;
        }

        Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
        {
            MainWindowViewModel.CurrentView = new InstallationView(MainWindowViewModel.InstallationViewModel);
        }));

        // Reached only with a non-negative status and no cancel; the view switch above is queued
        // and not awaited.
        MainWindowViewModel.ApplyAction();
    }

    /// <summary>
    /// OnExecuteError
    /// </summary>
    private void OnExecuteError(object sender, ErrorEventArgs e)
    {
        // Invoke is synchronous, so the thread raising Error waits until the message box is
        // dismissed.
        Model.Bootstrapper.Dispatcher.Invoke(new Action(() =>
        {
            lock (this)
            {
                MessageBox.Show(Model.MainWindow, e.ErrorMessage);
            }
        }));
    }

    #endregion Event Listners

    /// <summary>
    /// Each selector item maps to one culture name, the same four that Instance_OnLanguageChanged
    /// maps back; an unknown string leaves the culture unchanged.
    /// </summary>
    private void ChangeLocale(string choosedLanguage)
    {
        if(choosedLanguage == Resources.WelcomeWindowLanguageSelectorItemEnglish)
        {
            Localizer.SetLanguage("en-US");
        }
        else if(choosedLanguage == Resources.WelcomeWindowLanguageSelectorItemRussian)
        {
            Localizer.SetLanguage("ru-RU");
        }
        else if(choosedLanguage == Resources.WelcomeWindowLanguageSelectorItemUkranian)
        {
            Localizer.SetLanguage("uk-UA");
        }
        else if(choosedLanguage == Resources.WelcomeWindowLanguageSelectorItemSpain)
        {
            Localizer.SetLanguage("es");
        }
    }

    private void ChangeLicense(string choosedLanguage)
    {
        // Every choice other than Russian, including Ukrainian and Spanish, gets the English
        // license.
        LicenseAgreement = choosedLanguage == Resources.WelcomeWindowLanguageSelectorItemRussian
            ? Resources.License_ru
            : Resources.License_en;
    }
}
