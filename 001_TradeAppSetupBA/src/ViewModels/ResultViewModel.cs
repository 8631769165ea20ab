/*
 * Holds the final screen's title and error flag, both derived from the shared InstallationMode and
 * rebuilt whenever MainWindowViewModel announces a change to that mode. The close command shuts
 * down the bootstrapper dispatcher, which ends the UI. CheckLaunchUnistall runs that command at
 * once when the model says the bundle was launched to uninstall, so the result screen is skipped.
 */
using System.Windows.Input;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Enums;

namespace TradeApp.Setup.BA.ViewModels;

/// <summary>
/// ResultViewModel
/// </summary>
public class ResultViewModel : ViewModel
{
    #region Backing Fields

    private bool _isError;
    private string _title;
    private ICommand _closeCommand;

    #endregion Backing Fields

    #region Constructors

    /// <summary>
    /// ResultViewModel
    /// </summary>
    /// <param name="mainViewModel">MainWindowViewModel</param>
    public ResultViewModel(MainWindowViewModel mainViewModel)
        : base(mainViewModel)
    {
        // Initial values are computed here, so the view has them even if the mode never changes
        // afterwards.
        UpdateTitles();
        MainWindowViewModel.PropertyChanged += MainWindowViewModel_OnPropertyChanged;
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Show error icon
    /// </summary>
    public bool IsError
    {
        get => _isError;
        set
        {
            if (_isError == value)
            {
                return;
            }

            _isError = value;
            OnPropertyChanged(nameof(IsError));
        }
    }

    /// <summary>
    /// Result title text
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

    public ICommand CloseCommand =>
        _closeCommand ?? (_closeCommand = new RelayCommand(o =>
        {
            // Shutting down the dispatcher stops the UI message loop, so this is the exit path
            // from the result screen.
            Model.Bootstrapper.Dispatcher.InvokeShutdown();
        }, o => true));

    #endregion Properties

    #region Methods

    /// <summary>
    /// Update Title text
    /// </summary>
    private void UpdateTitles()
    {
        // Show warning icon
        IsError = InstallationMode == InstallationMode.Downgrade;
        // Only a Downgrade result sets IsError; every other mode shows the normal icon with its
        // own title text.
        Title = InstallationMode.ResultViewTitleText();
    }

    private void MainWindowViewModel_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.InstallationMode))
        {
            UpdateTitles();
        }
    }
    /// <summary>
    /// Closes at once with no user input, and only when the model's flag is exactly true.
    /// </summary>
    public void CheckLaunchUnistall()
    {
        if (Model.IsLaunchedToUnistall == true)
        {
            CloseCommand.Execute(null);
        }
    }

    #endregion Methods
}
