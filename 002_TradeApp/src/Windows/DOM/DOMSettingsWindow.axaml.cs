/*
 * Lets the user edit a DOM window's user settings across tabs for general, deals, clusters,
 * trading and notifications. The internal constructor takes the owning DOM window, refreshes lot
 * and USD values for its symbol, hides the trading tabs in connection preview mode, hands the
 * owner to each settings control, and creates the window view model only when user settings were
 * obtained. It subscribes to global-change events on the config sections and local-change events
 * on the trading view models, and each of these posts a refresh of the reset-to-defaults button
 * state to the UI thread. OnClosing removes the same handlers, and selecting a tab rewrites the
 * view model's header text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Commands;
using TradeApp.ViewModels;
using Avalonia;
using TradeApp.Models.Configuration.DOM;
using Avalonia.Markup.Xaml;
using System;
using TradeApp.Core.Product;
using Avalonia.Layout;
using TradeApp.Controls.DOM.Settings;
using TradeApp.ViewModels.Controls.DOM.Settings;
using Avalonia.VisualTree;
using TradeApp.Controls;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Controls.DOM.Settings;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp.Windows.DOM;

public partial class DOMSettingsWindow : BaseWindow
{
    /// <summary>
    /// Stays null when the owner's view model or its symbol is missing, so every later use checks
    /// for null first.
    /// </summary>
    private readonly DOMUserConfig userSettings;
    private readonly DomViewModel domViewModel;

    /// <summary>
    /// Only builds the XAML tree: no owner, settings or DataContext are set, so UpdateTitle returns
    /// early and no handlers are attached.
    /// </summary>
    public DOMSettingsWindow()
    {
        InitializeComponent();
    }

    internal DOMSettingsWindow(DOMWindow domOwner, PixelPoint ownerPosition)
    {
        InitializeComponent();
        domViewModel = domOwner.ViewModel;

        // The pattern requires both the view model and its Symbol to be non-null before the
        // settings are read.
        if (domViewModel is not null and { Symbol: not null })
        {
            userSettings = domViewModel.UserSettings;
            // Lot and USD values are recomputed for the current symbol before the window's
            // controls bind to the settings.
            userSettings.UpdateLotsAndUSDValues(domViewModel.Symbol);
            
            // В режиме предпросмотра подключения скрываем торговые табы
            if (domViewModel.IsConnectionPreviewMode)
            {
                TradingTabItem.IsVisible = false;
                PropTradingTabItem.IsVisible = false;
            }
        }
        
        // Инициализируем торговые контролы с владельцем
        if (ProductContext.Current.IsProp)
        {
            // Only one of the two trading controls receives the owner, chosen by whether the
            // product context is prop.
            PropTradingSettingsControl.Owner = domOwner;
        }
        else
        {
            TradingSettingsControl.Owner = domOwner;
        }
        
        GeneralSettingsControl.Owner = domOwner;
        DealsSettingsControl.Owner = domOwner;
        ClustersSettingsControl.Owner = domOwner;
        // The notification control needs this window as its parent in addition to the DOM owner.
        NotificationSettingsControl.ParentWindow = this;
        NotificationSettingsControl.Owner = domOwner;

        if (userSettings != null)
        {
            // Setting DataContext raises OnDataContextChanged, which sets the initial header from
            // the selected tab.
            DataContext = new DOMSettingsWindowViewModel(this, userSettings);
            
            // Подписываемся на события для обновления состояния кнопки
            userSettings.GeneralConfig.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
            // All six config sections share one handler, so a change in any of them refreshes the
            // same button state.
            userSettings.DealsConfig.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
            userSettings.ClustersByBidAskConfig.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
            userSettings.ClustersByDeltaConfig.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
            userSettings.ClustersByVolumeConfig.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
            userSettings.NotificationConfig.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
        }

        // Подписываемся на изменения в торговых контролах
        if ((TradingSettingsControl.DataContext as TradingDOMSettingsViewModel) is { } tradingViewModel)
        {
            // Both trading controls are checked independently of which one received the owner; a
            // handler is attached whenever the DataContext is a TradingDOMSettingsViewModel.
            tradingViewModel.LocalSettingsChanged += OnTradingLocalSettingsChanged;
        }

        if ((PropTradingSettingsControl.DataContext as TradingDOMSettingsViewModel) is { } propTradingViewModel)
        {
            propTradingViewModel.LocalSettingsChanged += OnTradingLocalSettingsChanged;
        }

        // The screen is found from the owner's position, and the window height is fitted to it
        // within MinHeight and MaxHeight.
        Screen screen = UserControlUtility.GetScreen(this, ownerPosition);
        UserControlUtility.SetAdaptiveHeight(this, screen, MinHeight, MaxHeight);
    }

    private DOMSettingsWindowViewModel ViewModel => DataContext as DOMSettingsWindowViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        UpdateTitle(TabSettings.SelectedItem as TabItem);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // Mirrors the constructor's subscriptions so the config sections and trading view models
        // no longer reference this closed window.
        if (userSettings != null)
        {
            userSettings.GeneralConfig.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
            userSettings.DealsConfig.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
            userSettings.ClustersByBidAskConfig.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
            userSettings.ClustersByDeltaConfig.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
            userSettings.ClustersByVolumeConfig.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
            userSettings.NotificationConfig.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
        }

        if ((TradingSettingsControl.DataContext as TradingDOMSettingsViewModel) is { } tradingViewModel)
        {
            tradingViewModel.LocalSettingsChanged -= OnTradingLocalSettingsChanged;
        }

        if ((PropTradingSettingsControl.DataContext as TradingDOMSettingsViewModel) is { } propTradingViewModel)
        {
            propTradingViewModel.LocalSettingsChanged -= OnTradingLocalSettingsChanged;
        }
    }

    #region EVENTS

    private void OnStartMove(object sender, PointerPressedEventArgs a) => BeginMoveDrag(a);

    /// <summary>
    /// Enter closes the window; the hotkey bound to OpenDOMSettingsCommand also closes it and
    /// records the closing time in UTC. When that command has no binding, Value is null, the key
    /// comparison is false and the modifier check is skipped by short-circuiting. Close is posted
    /// rather than called so the key event finishes first.
    /// </summary>
    private void DataBox_KeyDown(object sender, KeyEventArgs a)
    {
        if (a.Key == Key.Enter)
        {
            a.Handled = true;
            Dispatcher.UIThread.Post(Close);
        }
        else if (a.Key == ProgramCore.HotKeysManager[typeof(OpenDOMSettingsCommand)].Value?.Key
                 && a.KeyModifiers == ProgramCore.HotKeysManager[typeof(OpenDOMSettingsCommand)].Value.Modifiers)
        {
            a.Handled = true;
            if (domViewModel is not null)
                domViewModel.LastSettingsClosingTime = DateTime.UtcNow;
            Dispatcher.UIThread.Post(Close);
        }
    }

    private void OnGlobalSettingsChanged(object sender, EventArgs a)
    {
        // Posting runs the refresh on the UI thread, whatever thread raised the event.
        Dispatcher.UIThread.Post(UpdateResetToDefaultsButtonState);
    }

    private void OnTradingLocalSettingsChanged(object sender, EventArgs a)
    {
        Dispatcher.UIThread.Post(UpdateResetToDefaultsButtonState);
    }

    private void TabSettings_OnSelectionChanged(object sender, SelectionChangedEventArgs a)
    {
        // Only the first added item is used; a change that only removes items leaves the header as
        // it is.
        if (a.AddedItems.Count > 0)
            UpdateTitle(a.AddedItems[0] as TabItem);
    }

    #endregion

    #region METHODS

    /// <summary>
    /// Maps the tab to a localization key; a null or unrecognized tab leaves the header unchanged.
    /// </summary>
    private void UpdateTitle(TabItem a)
    {
        if (ViewModel == null)
            return;

        if (a == GeneralTabItem)
            ViewModel.TabHeader = $@"{ProgramCore.Localizer["GeneralDOMSettingsCaption"]}";
        else if (a == DealsTabItem)
            ViewModel.TabHeader = $@"{ProgramCore.Localizer["DealsDOMSettingsCaption"]}";
        else if (a == ClusterTabItem)
            ViewModel.TabHeader = $@"{ProgramCore.Localizer["ClustersDOMSettingsCaption"]}";
        else if (a == TradingTabItem || a == PropTradingTabItem)
            ViewModel.TabHeader = $@"{ProgramCore.Localizer["TradingDOMSettingsCaption"]}";
        else if (a == NotificationTabItem)
            ViewModel.TabHeader = $@"{ProgramCore.Localizer["NotificationManagerTitle"]}";
    }

    /// <summary>
    /// Does nothing when DataContext is not the window view model.
    /// </summary>
    private void UpdateResetToDefaultsButtonState()
    {
        (DataContext as DOMSettingsWindowViewModel)?.UpdateResetToDefaultsButtonState();
    }

    #endregion
}
