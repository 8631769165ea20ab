/*
 * Backs the progress screen shown while the engine applies a plan. Its handlers for the
 * bootstrapper's apply, package, MSI message, progress and error events either update bound state
 * (InstallationState, Progress, the stored result) or turn the shared IsCanceled flag into a
 * cancel answer for the engine. Title and subtitle are built from the shared InstallationMode and
 * rebuilt whenever MainWindowViewModel announces a change to it. When apply completes, the status
 * goes onto the model and the window moves to the result view.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.DialogWindows;
using TradeApp.Setup.BA.Enums;
using TradeApp.Setup.BA.Localization;
using TradeApp.Setup.BA.Views;
using WixToolset.Mba.Core;

namespace TradeApp.Setup.BA.ViewModels;

/// <summary>
/// InstallationViewModel
/// </summary>
public class InstallationViewModel : ViewModel
{
    #region Backing Fields

    private string _title;
    private string _subtitle;
    private int _progress;
    private ICommand _cancelCommand;

    #endregion Backing Fields

    #region Constructors

    /// <summary>
    /// InstallationViewModel
    /// </summary>
    /// <param name="mainViewModel">MainWindowViewModel</param>
    public InstallationViewModel(MainWindowViewModel mainViewModel)
        : base(mainViewModel)
    {
        // Titles are computed once here, so they have values before any mode change is announced.
        UpdateTitles();
        MainWindowViewModel.PropertyChanged += MainWindowViewModel_OnPropertyChanged;
        InitializeEvents();
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Task title
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
            {
                return;
            }

            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Subtitle
    /// </summary>
    public string Subtitle
    {
        get => _subtitle;
        set
        {
            if (_subtitle == value)
            {
                return;
            }

            _subtitle = value;
            OnPropertyChanged(nameof(Subtitle));
        }
    }

    /// <summary>
    /// The progress value
    /// </summary>
    public int Progress
    {
        get => _progress;
        set
        {
            // Unlike Title and Subtitle, this setter has no equality check, so every progress
            // callback raises a notification even if the percentage is unchanged.
            _progress = value;
            OnPropertyChanged(nameof(Progress));
        }
    }

    /// <summary>
    /// Cancel command
    /// </summary>
    public ICommand CancelCommand =>
        _cancelCommand ?? (_cancelCommand = new RelayCommand(o =>
        {
            lock (this)
            {
                // The flag takes the dialog's answer. Declining sets it back to false, even if it
                // was true before; a confirmed cancel reaches the engine at its next callback
                // below.
                MainWindowViewModel.IsCanceled = ConfirmationDialogWindow.ShowWindow(Model.MainWindow, Localizer.Instance["CancelSetupConfirmationDialogWindowTitle"], Localizer.Instance["CancelSetupConfirmationDialogWindowMessage"]);
            }
        }, o => true));

    #endregion Properties

    #region Private Methods

    /// <summary>
    /// Initialize events
    /// </summary>
    private void InitializeEvents()
    {
        // Every handler below that receives a cancellable callback reads the same
        // MainWindowViewModel.IsCanceled flag.
        Bootstrapper.ApplyBegin += OnApplyBegin;
        Bootstrapper.ApplyComplete += OnApplyComplete;
        Bootstrapper.ExecutePackageBegin += OnExecutePackageBegin;
        Bootstrapper.ExecuteMsiMessage += OnExecuteMsiMessage;
        Bootstrapper.ExecuteProgress += OnExecuteProgress;
        Bootstrapper.Progress += OnProgress;
        Bootstrapper.Error += OnExecuteError;
    }

    #endregion Private Methods

    #region Event Listners

    /// <summary>
    /// OnApplyBegin
    /// </summary>
    private void OnApplyBegin(object sender, ApplyBeginEventArgs e)
    {
        lock (this)
        {
            InstallationState = InstallationState.Applying;
        }
    }

    /// <summary>
    /// OnApplyComplete
    /// </summary>
    private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
    {
        lock (this)
        {
            // The status is stored before the view change is queued, so it is already set when the
            // result view is created.
            Model.InstallationResult = e.Status;
            Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                MainWindowViewModel.CurrentView = new ResultView(MainWindowViewModel.ResultViewModel);
            }));
        }
    }

    /// <summary>
    /// OnExecutePackageBegin
    /// </summary>
    private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
    {
        lock (this)
        {
            if (MainWindowViewModel.IsCanceled)
            {
                // After a confirmed cancel, this stops the next package from starting.
                e.Cancel = true;
            }
        }
    }

    /// <remarks>
    /// Called when the Windows Installer sends an installation message
    /// of some kind during MSI package installation. (Not during
    /// custom action processing.) Note that sometimes this will be
    /// called with 0 progress, 0 buffered actions and the "don't know"
    /// action, which appears to be an ICE process that was triggered by
    /// the MSI (ICE3, etc).
    /// </remarks>
    private void OnExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
    {
        lock (this)
        {
            // Each MSI message gets Cancel once the flag is set and Ok otherwise, so cancellation
            // also reaches a package already being installed.
            e.Result = MainWindowViewModel.IsCanceled ? Result.Cancel : Result.Ok;
        }
    }

    /// <summary>
    /// OnExecuteProgress
    /// </summary>
    private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
    {
        lock (this)
        {
            // Progress is updated before the cancel check, so the bar still moves on the callback
            // that cancels.
            Progress = e.OverallPercentage;
            if (MainWindowViewModel.IsCanceled)
            {
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// OnProgress
    /// </summary>
    private void OnProgress(object sender, ProgressEventArgs e)
    {
        lock (this)
        {
            if (MainWindowViewModel.IsCanceled)
            {
                // The same cancel rule as the execute callbacks, applied to the engine's general
                // Progress event.
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// OnExecuteError
    /// </summary>
    private void OnExecuteError(object sender, ErrorEventArgs e)
    {
        lock (this)
        {
            var errorMessage = e.ErrorMessage;
            // BeginInvoke does not wait for the message box, so the thread raising Error carries
            // on; the other two views use the blocking Invoke.
            Model.Bootstrapper.Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(Model.MainWindow, errorMessage);
            }));
        }
    }

    #endregion Event Listners

    #region Methods

    private void MainWindowViewModel_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.InstallationMode))
        {
            UpdateTitles();
        }
    }

    /// <summary>
    /// UpdateTitles
    /// </summary>
    private void UpdateTitles()
    {
        Title = InstallationMode.TitleText();
        // SubtitleText is a format pattern whose {0} receives the bundle display name; for
        // example, a pattern "Installing {0}" with display name "App" gives "Installing App".
        Subtitle = string.Format(InstallationMode.SubtitleText(), Model.BundleInfo.BundleAttributes.DisplayName);
    }

    #endregion Methods
}
