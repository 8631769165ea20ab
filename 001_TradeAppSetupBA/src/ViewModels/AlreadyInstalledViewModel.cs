/*
 * Drives the screen shown when the bundle is already present, offering repair, uninstall and
 * cancel through lazily created RelayCommands. Repair and uninstall can first wipe the per-user
 * application data folder, then set the shared InstallationMode and ask MainWindowViewModel to
 * plan the action. When the engine raises PlanComplete, a plan with a non-negative status switches
 * the window to the installation view and is applied. Both commands can run only while
 * InstallationState is Present, so their enabled flags are re-announced whenever
 * MainWindowViewModel reports a change to that state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Enums;
using WixToolset.Mba.Core;
using ErrorEventArgs = WixToolset.Mba.Core.ErrorEventArgs;

namespace TradeApp.Setup.BA.ViewModels;

/// <summary>
/// AlreadyInstalledViewModel
/// </summary>
public class AlreadyInstalledViewModel : ViewModel
{
    #region Backing Fields
    private ICommand _repairCommand;

    private ICommand _uninstallCommand;

    private ICommand _cancelCommand;

    /// <summary>
    /// Read by DeleteAppDataFiles: while false, its default, repair and uninstall leave application
    /// data untouched. It is a plain auto-property and raises no change notification.
    /// </summary>
    public bool IsAppDataRemovalEnabled { get; set; }

    #endregion Backing Fields

    #region Constructors

    /// <summary>
    /// AlreadyInstalledViewModel
    /// </summary>
    /// <param name="mainViewModel">MainWindowViewModel</param>
    public AlreadyInstalledViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
    {
        // This subscription keeps RepairEnabled and UninstallEnabled in step with
        // InstallationState; without it, bound controls would keep the enabled value they first
        // read.
        MainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;
        InitializeEvents();
    }

    #endregion Constructors

    #region Private Methods

    /// <summary>
    /// Initialize events
    /// </summary>
    private void InitializeEvents()
    {
        // WelcomeViewModel also subscribes to PlanComplete and Error, so these events can reach
        // more than one handler.
        Bootstrapper.PlanComplete += OnPlanComplete;
        Bootstrapper.Error += OnExecuteError;
    }

    #endregion Private Methods

    #region Properties

    public ICommand RepairCommand =>
        _repairCommand ?? (_repairCommand = new RelayCommand(o =>
        {
            // Data is deleted before planning starts, so it is gone even if the plan later fails
            // or is canceled.
            DeleteAppDataFiles();
            // The mode is set before PlanAction, so views that derive titles from it, such as
            // InstallationViewModel, are updated before the installation view appears.
            InstallationMode = InstallationMode.Repair;
            MainWindowViewModel.PlanAction(LaunchAction.Repair);
        }, o => InstallationState == InstallationState.Present));


    /// <summary>
    /// RepairEnabled
    /// </summary>
    public bool RepairEnabled => RepairCommand.CanExecute(this);

    /// <summary>
    /// Uninstall command
    /// </summary>
    public ICommand UninstallCommand =>
        _uninstallCommand ?? (_uninstallCommand = new RelayCommand(o =>
        {
            DeleteAppDataFiles();
            InstallationMode = InstallationMode.Uninstall;
            MainWindowViewModel.PlanAction(LaunchAction.Uninstall);
        }, o => InstallationState == InstallationState.Present));


    /// <summary>
    /// UninstallEnabled
    /// </summary>
    public bool UninstallEnabled => UninstallCommand.CanExecute(this);

    /// <summary>
    /// Cancel command
    /// </summary>
    public ICommand CancelCommand =>
        _cancelCommand ?? (_cancelCommand = new RelayCommand(o =>
        {
            lock (this)
            {
                // Cancel only raises the shared flag; this view acts on it in OnPlanComplete by
                // shutting the dispatcher down instead of applying.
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
        // A cancel that arrives while planning is still running ends the UI here, and nothing is
        // applied.
        if (MainWindowViewModel.IsCanceled)
        {
            Bootstrapper.Dispatcher.InvokeShutdown();
            return;
        }

        // A failed plan is not applied; WelcomeViewModel, which also handles PlanComplete, reports
        // it.
        if (e.Status < 0)
        {
            return;
        }

        // The view switch is queued with BeginInvoke and not awaited, so ApplyAction below may
        // start before the installation view is shown.
        Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
        {
            MainWindowViewModel.CurrentView = new Views.InstallationView(MainWindowViewModel.InstallationViewModel);
        }));

        MainWindowViewModel.ApplyAction();
    }

    /// <summary>
    /// OnExecuteError
    /// </summary>
    private void OnExecuteError(object sender, ErrorEventArgs e)
    {
        // Invoke is synchronous, so the thread raising Error waits until the user dismisses the
        // message box.
        Model.Bootstrapper.Dispatcher.Invoke(new Action(() =>
        {
            lock (this)
            {
                MessageBox.Show(Model.MainWindow, e.ErrorMessage);
            }
        }));
    }

    #endregion Event Listners

    private void MainWindowViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only InstallationState matters here because both CanExecute predicates read nothing
        // else.
        if (e.PropertyName == nameof(MainWindowViewModel.InstallationState))
        {
            OnPropertyChanged(nameof(RepairEnabled));
            OnPropertyChanged(nameof(UninstallEnabled));
        }
    }

    private void DeleteAppDataFiles()
    {
        if (IsAppDataRemovalEnabled == false)
        {
            return;
        }

        // Resolves to ApplicationData\Braroro\<DataDirectoryName>.
        var atmdataDirectoryPath = GetAppDataPath(Path.Combine("Braroro", Model.ProductIdentity.DataDirectoryName));
        // Null comes back only when GetAppDataPath caught an exception and logged it.
        if (string.IsNullOrEmpty(atmdataDirectoryPath))
        {
            return;
        }

        var atmdataDirectory = new DirectoryInfo(atmdataDirectoryPath);

        if (!atmdataDirectory.Exists)
        {
            return;
        }
        // Files across the whole tree go first, then subfolders, then the root. Each delete logs
        // and swallows its own failure, so one locked file does not stop the rest, and the later
        // recursive deletes retry whatever is left.
        DeleteFilesInDirectory(atmdataDirectory);
        DeleteDirectoriesInDirectory(atmdataDirectory);
        SafeDeleteDirectory(atmdataDirectory);
    }
    private string GetAppDataPath(string folderName)
    {
        try
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName);
        }
        catch (Exception e)
        {
            LogError(e);
            return null;
        }
    }

    private void DeleteFilesInDirectory(DirectoryInfo directory)
    {
        var files = directory.GetFiles("*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            SafeDeleteFile(file);
        }
    }

    private void DeleteDirectoriesInDirectory(DirectoryInfo directory)
    {
        // The list is taken once: deleting a parent recursively also removes its children, so
        // later entries no longer exist and are skipped by the Exists check.
        var directories = directory.GetDirectories("*", SearchOption.AllDirectories);
        foreach (var subDirectory in directories)
        {
            SafeDeleteDirectory(subDirectory);
        }
    }

    private void SafeDeleteFile(FileInfo file)
    {
        try
        {
            if (file.Exists)
            {
                file.Delete();
            }
        }
        catch (Exception e)
        {
            LogError(e);
        }
    }

    private void SafeDeleteDirectory(DirectoryInfo directory)
    {
        try
        {
            if (directory.Exists)
            {
                // Passing true deletes the directory together with everything still inside it.
                directory.Delete(true);
            }
        }
        catch (Exception e)
        {
            LogError(e);
        }
    }

    private void LogError(Exception e)
    {
        // Only the exception message is written to the engine log, at Error level; the stack trace
        // is dropped.
        Bootstrapper.Engine.Log(LogLevel.Error, e.Message);
    }

    /// <summary>
    /// Calls Execute directly without consulting CanExecute here, so when the model reports an
    /// uninstall launch, an uninstall is planned at once without waiting for the user.
    /// </summary>
    public void CheckLaunchUnistall()
    {
        if (Model.IsLaunchedToUnistall == true)
        {
            UninstallCommand.Execute(null);
        }
    }
}
