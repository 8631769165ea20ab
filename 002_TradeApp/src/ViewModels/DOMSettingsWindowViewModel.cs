/*
 * Backs a DOM settings window by holding the window and a per-user DOM config, and exposes a reset
 * command whose enabled state follows whether that config reports local changes. Running the
 * command goes through the window's settings tabs and asks each tab's view model to restore
 * defaults, with the trading tabs reverting to global settings. It then rechecks the config so the
 * button reflects whether local changes remain.
 */
using ReactiveUI;
using TradeApp.Core;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.Windows.DOM;

namespace TradeApp.ViewModels;

internal sealed class DOMSettingsWindowViewModel : ViewModelBase
{
    private readonly DOMSettingsWindow owner;

    private readonly TradeApp.Models.Configuration.DOM.DOMUserConfig domConfig;

    private bool isInitializeDefaultEnabled;

    internal static bool IsProp => Core.Product.ProductContext.Current.IsProp;
    internal static bool IsCrypto => Core.Product.ProductContext.Current.IsCrypto;

    internal bool IsInitializeDefaultEnabled
    {
        get => isInitializeDefaultEnabled;
        set
        {
            // Skips the change notification when the value is unchanged, so bindings hear only
            // real flips.
            if (isInitializeDefaultEnabled == value)
            {
                return;
            }

            isInitializeDefaultEnabled = value;
            RaisePropertyChanged(nameof(IsInitializeDefaultEnabled));
        }
    }

    private TradeApp.ViewModels.Controls.HeaderPanelViewModel headerViewModel;

    internal TradeApp.ViewModels.Controls.HeaderPanelViewModel HeaderViewModel
    {
        get => headerViewModel;
        private set => headerViewModel = value;
    }

    private ReactiveCommand<Unit, Unit> initializeDefaultCommand;

    internal ReactiveCommand<Unit, Unit> InitializeDefaultCommand
    {
        get => initializeDefaultCommand;
        private set => initializeDefaultCommand = value;
    }

    private string tabHeader = string.Empty;

    internal string TabHeader
    {
        get => tabHeader;
        set => this.RaiseAndSetIfChanged(ref tabHeader, value);
    }

    internal bool IsMacOS => ProgramCore.IsMacOS;

    public DOMSettingsWindowViewModel(
        DOMSettingsWindow owner,
        TradeApp.Models.Configuration.DOM.DOMUserConfig config)
    {
        this.owner = owner;
        domConfig = config;
        HeaderViewModel = new(true, false, false);
        InitializeDefaultCommand = ReactiveCommand.Create(InitializeDefault);
        // Sets the button's initial state from the config at construction; the method is internal
        // so other code can refresh it after settings change.
        UpdateResetToDefaultsButtonState();
    }

    internal void UpdateResetToDefaultsButtonState()
    {
        IsInitializeDefaultEnabled = domConfig.IsLocalChanged();
    }

    private void InitializeDefault()
    {
        // Each tab's DataContext is cast with as, so a tab whose context is null or of another
        // type is skipped by the ?. call.
        var generalControl = owner.GeneralSettingsControl.DataContext as GeneralDOMSettingsViewModel;
        generalControl?.InitializeDefault();

        var dealControl = owner.DealsSettingsControl.DataContext as DealsDOMSettingsViewModel;
        dealControl?.InitializeDefault();

        var clusterControl = owner.ClustersSettingsControl.DataContext as ClustersDOMSettingsViewModel;
        clusterControl?.InitializeDefault();

        var tradingTemplate = owner.TradingSettingsControl.DataContext as TradingDOMSettingsViewModel;
        tradingTemplate?.ResetTradingSettingsToGlobal();

        // The prop trading tab shares the trading view model type, so it gets the same reset to
        // global settings.
        var propTradingTemplate = owner.PropTradingSettingsControl.DataContext as TradingDOMSettingsViewModel;
        propTradingTemplate?.ResetTradingSettingsToGlobal();

        var notificationControl = owner.NotificationSettingsControl.DataContext as NotificationDOMSettingsViewModel;
        notificationControl?.InitializeDefault();

        // Runs after every tab reset so the enabled state reflects the config as those resets left
        // it.
        UpdateResetToDefaultsButtonState();
    }
}
