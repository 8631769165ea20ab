/*
 * Base class for the installer's page view models. It keeps the shared MainWindowViewModel and
 * exposes shortcuts to its model, bootstrapper and engine. InstallationState and InstallationMode
 * store nothing here: they read and write straight through to MainWindowViewModel, so every page
 * sees and changes the same values.
 */
using WixToolset.Mba.Core;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Enums;
using TradeApp.Setup.BA.Models;

namespace TradeApp.Setup.BA.ViewModels;

/// <summary>
/// Base view model
/// </summary>
public class ViewModel : NotifyPropertyChanged
{
    #region Constructors

    public ViewModel(MainWindowViewModel mainViewModel)
    {
        MainWindowViewModel = mainViewModel;
    }

    #endregion Constructors

    #region Properties

    public InstallationModel Model => MainWindowViewModel.Model;

    /// <summary>
    /// Each access walks the chain from MainWindowViewModel again; nothing is cached in this class.
    /// </summary>
    public BA Bootstrapper => MainWindowViewModel.Model.Bootstrapper;

    public IEngine Engine => MainWindowViewModel.Model.Bootstrapper.Engine;

    public InstallationState InstallationState
    {
        get => MainWindowViewModel.InstallationState;
        set => MainWindowViewModel.InstallationState = value;
    }

    public InstallationMode InstallationMode
    {
        get => MainWindowViewModel.InstallationMode;
        set => MainWindowViewModel.InstallationMode = value;
    }

    /// <summary>
    /// MainWindowViewModel
    /// </summary>
    public MainWindowViewModel MainWindowViewModel { get; }

    #endregion Properties
}
