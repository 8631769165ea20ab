/*
 * Code-behind for the settings dialog. It keeps one modal window open at a time, sets the header
 * text for the selected tab, and removes empty proxy and connection entries when those tabs are
 * left or the window closes. Closing saves settings. For the crypto product, each save is added to
 * a static PendingSaves chain guarded by saveSync, which WaitForPendingSavesAsync drains. Other
 * products write each settings group on untracked background tasks. ShowInstance builds the window
 * through the private constructor, which relies on the public one having run InitializeComponent
 * and set the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Controls.Settings;
using TradeApp.Controls.Settings.Connections;
using TradeApp.Controls.Settings.DOM;
using TradeApp.Controls.Settings.Hotkeys;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Controls.Settings;
using Braroro.Enums;

namespace TradeApp.Windows;

public partial class SettingsWindow : BaseWindow, INotifiable
{
    /// <summary>
    /// Guards every read and replacement of PendingSaves. The UI thread queues saves, while
    /// WaitForPendingSavesAsync may resume on a thread-pool thread.
    /// </summary>
    private static readonly Lock saveSync = new();

    private readonly SettingsWindowViewModel viewModel;
    /// <summary>
    /// OnClosing tests this field rather than the throwing property, so a window closed before a
    /// manager is assigned still closes cleanly.
    /// </summary>
    private UserNotificationsManager? notificationsManager;

    public SettingsWindow() : base()
    {
        // Required: InitializeComponent call must come first
        InitializeComponent();

        viewModel = new SettingsWindowViewModel();
        DataContext = viewModel;
    }

    /// <summary>
    /// Chains to the public constructor first, so named controls such as TabSettings exist before
    /// the tab index is set.
    /// </summary>
    private SettingsWindow(int activeTabIndex, PixelPoint ownerPosition) : this()
    {
        // Select active tab
        TabSettings.SelectedIndex = activeTabIndex;

        // ownerPosition is the parent's center computed in ShowInstance, so the screen is chosen
        // by where the parent sits.
        var screen = UserControlUtility.GetScreen(this, ownerPosition);

        // Adapt to resolution
        UserControlUtility.SetAdaptiveHeight(this, screen, MinHeight, MaxHeight, 0.8);
    }

    /// <summary>
    /// Set only while ShowInstance's dialog is open. The finally block there resets it.
    /// </summary>
    public static SettingsWindow? Instance { get; set; }
    public static Window? ParentInstance { get; set; }

    public UserNotificationsManager NotificationManager
    {
        // Reading the property before a manager is assigned throws InvalidOperationException
        // instead of returning null.
        get => notificationsManager ?? throw new InvalidOperationException("NotificationManager must be initialized before use. Call OnOpened() first.");
        private set => notificationsManager = value;
    }

    /// <summary>
    /// Starts completed. SaveSettings extends it and WaitForPendingSavesAsync resets it, both under
    /// saveSync.
    /// </summary>
    internal static Task PendingSaves { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// A second call while a dialog is open only activates the existing parent or window. It
    /// returns before the try block, so the open instance's statics are left alone.
    /// </summary>
    internal static async void ShowInstance(UserControl? sender, Window parent, int index, ExchangeType? type = null)
    {
        if (Instance != null)
        {
            if (ParentInstance != null)
                ParentInstance.Activate();
            else
                Instance.Activate();
            return;
        }

        try
        {
            // Example: a parent at (100,200) with bounds 800x600 gives (500,500).
            var ownerPosition = new PixelPoint(parent.Position.X + (int)(parent.Bounds.Width / 2),
                parent.Position.Y + (int)(parent.Bounds.Height / 2));
            Instance = new(index, ownerPosition);
            ParentInstance = parent;

            if (type != null)
                Instance.AttachNewConnection((ExchangeType)type);

            // The window list is captured once, so the same windows disabled before the dialog are
            // re-enabled after it.
            var windows = ProgramCore.IsMacOS ? ProgramCore.DockingManager.GetMainWindows() : [];
            if (ProgramCore.IsMacOS)
            {
                foreach (var window in windows)
                    window.IsEnabled = false;
            }

            // Resumes only after the dialog closes, by which point OnClosing has already queued
            // the save.
            await Instance.ShowDialog(parent);

            if (ProgramCore.IsMacOS)
            {
                foreach (var window in windows)
                    window.IsEnabled = true;
            }
        }
        finally
        {
            // Clearing these lets the next ShowInstance call build a fresh window, even if
            // construction threw.
            Instance = null;
            ParentInstance = null;
            if (sender != null)
                DockingManager.ClearFocus(sender);
        }
    }

    /// <summary>
    /// Loops until PendingSaves is seen completed successfully, so saves queued during an await are
    /// also waited for. Failures from every round are collected and thrown together.
    /// </summary>
    internal static async Task WaitForPendingSavesAsync()
    {
        List<Exception>? failures = null;

        while (true)
        {
            Task saveCompletion;
            lock (saveSync)
            {
                saveCompletion = PendingSaves;
            }

            try
            {
                await saveCompletion.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                (failures ??= []).Add(ex);
            }
            finally
            {
                lock (saveSync)
                {
                    // The snapshot is reset only if no newer save replaced it. Without the reset,
                    // a faulted chain would never become IsCompletedSuccessfully and the loop
                    // would never end. Trace: snapshot A faults, its error is recorded,
                    // PendingSaves is still A so it becomes CompletedTask, the loop exits and
                    // throws an AggregateException holding A's error.
                    if (ReferenceEquals(saveCompletion, PendingSaves))
                        PendingSaves = Task.CompletedTask;
                }
            }

            lock (saveSync)
            {
                if (PendingSaves.IsCompletedSuccessfully)
                    break;
            }
        }

        if (failures != null)
            throw new AggregateException("Crypto settings saves failed.", failures);
    }

    /// <summary>
    /// Does nothing without a desktop lifetime. Otherwise it clears empty entries in every open
    /// settings window, as OnClosing does before its own save.
    /// </summary>
    internal static void PrepareCryptoProfileSave()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;

        foreach (var window in lifetime.Windows)
        {
            if (window is SettingsWindow settingsWindow)
                settingsWindow.ClearEmptyItems();
        }
    }

    internal static void SaveCryptoSettingsToDB() => SaveCryptoSettingsToDB(false);

    internal static void SaveCryptoSettingsToDB(bool forAccountSwitch)
    {
        // All six writes run synchronously under SaveLocker, so other holders of that lock cannot
        // interleave with them. Each step is timed under its own label.
        lock (ConfigurationFile.SaveLocker)
        {
            ProgramCore.MeasureCryptoSave("settings/global-and-tables",
                static () => ProgramCore.ConfigManager.SaveToDB());
            ProgramCore.MeasureCryptoSave("settings/proxies",
                static () => ProgramCore.ConfigManager.SaveProxiesToDB());
            ProgramCore.MeasureCryptoSave("settings/credentials",
                static () => SavingManager.SaveCredentials());
            ProgramCore.MeasureCryptoSave("settings/connections",
                static () => ExchangeStorage.SaveConnectionsToDB());
            ProgramCore.MeasureCryptoSave("settings/exchanges",
                static () => ExchangeStorage.SaveToDB());
            ProgramCore.MeasureCryptoSave("settings/hotkeys",
                static () => ProgramCore.HotKeysManager.SaveToDB());
        }
    }

    /// <summary>
    /// If the connection settings content has not been presented yet, the chain yields null and no
    /// connection is added.
    /// </summary>
    internal void AttachNewConnection(ExchangeType type)
    {
        var connectionSettingsControl =
            this.FindControl<ContentControl>("ConnectionSettingsControl")?.Presenter?.Child as ConnectionSettingsControl;

        var vm = connectionSettingsControl?.DataContext as ConnectionSettingsViewModel;
        vm?.AddNewConnection(type);
    }

    /// <summary>
    /// The notification manager is disposed before any save decision. When the crypto restart save
    /// can be skipped, the method returns without clearing entries or saving.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (notificationsManager != null)
            NotificationManager.Dispose();
        if (ProductContext.Current.IsCrypto && ProgramCore.SavingManager.CanSkipCryptoRestartSave)
            return;
        // Empty entries are removed before saving, so the removal is what gets persisted.
        ClearEmptyItems();
        SaveSettings();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
    }

    private void SaveSettings()
    {
        if (ProductContext.Current.IsCrypto)
        {
            // The profile is captured on the UI thread. The task throws if the current profile has
            // changed by the time it runs, so settings are not written under a different profile.
            var profile = ProgramCore.SavingManager.CryptoProfile.Current;
            lock (saveSync)
            {
                // The task starts immediately and may overlap earlier saves.
                // SaveCryptoSettingsToDB's lock on SaveLocker keeps their writes from
                // interleaving.
                var save = Task.Run(() =>
                {
                    if (!ReferenceEquals(profile, ProgramCore.SavingManager.CryptoProfile.Current))
                        throw new InvalidOperationException("The settings save belongs to another Crypto profile.");

                    SaveCryptoSettingsToDB();
                });

                // A pending or faulted chain is joined with WhenAll, so its outcome stays visible
                // to WaitForPendingSavesAsync. A successfully completed chain is simply replaced.
                PendingSaves = PendingSaves.IsCompletedSuccessfully
                    ? save
                    : Task.WhenAll(PendingSaves, save);
                // Attached to the whole chain, so the logged exception can include failures from
                // earlier saves still in the chain.
                PendingSaves.ContinueWith(
                    task => ProgramCore.LogManager.Logging(AppNotification.DBSavingConfigError, task.Exception),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            return;
        }
        // Non-crypto saves run as four independent tasks that are never awaited or tracked.
        // Credentials, connections and exchanges keep their order by sharing one task.
        Task.Run(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        Task.Run(ProgramCore.ConfigManager.SaveProxiesToDB);
        Task.Run(() =>
        {
            SavingManager.SaveCredentials();
            ExchangeStorage.SaveConnectionsToDB();
            ExchangeStorage.SaveToDB();
        });
        Task.Run(() => ProgramCore.HotKeysManager.SaveToDB());
    }

    private void WindowHeader_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private void TabSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first added item drives the header.
        if (e.AddedItems.Count > 0)
            OnTabSelectionChanged(e.AddedItems[0] as TabItem);

        // Only one branch runs per change, chosen by which tab was left.
        if (e.RemovedItems.Contains(ProxyTabItem))
        {
            ((this.FindControl<ContentControl>("ProxySettingsControl")?.Presenter?.Child as ProxySettingsControl)?
                .DataContext as ProxiesSettingsViewModel)?.ClearEmptyProxies();
        }
        else if (e.RemovedItems.Contains(ConnectionsTabItem))
        {
            ((this.FindControl<ContentControl>("ConnectionSettingsControl")?.Presenter?.Child as ConnectionSettingsControl)?
                .DataContext as ConnectionSettingsViewModel)?.ClearEmptyConnections();
        }
    }

    private void OnTabSelectionChanged(TabItem? tab)
    {
        // A tab that matches none of these leaves the header unchanged. The DOM and prop DOM tabs
        // share one caption.
        if (tab == GeneralTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["GeneralSettingsCaption"];
        else if (tab == ConnectionsTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["ExchangeConnectionCaption"];
        else if (tab == TradingTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["GlobalVolumesTitle"];
        else if (tab == PropTradingTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["TradeSettingsCaption"];
        else if (tab == DOMTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["AppDOMSettingsCaption"];
        else if (tab == PropDOMTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["AppDOMSettingsCaption"];
        else if (tab == ChartTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["ChartSettingsCaption"];
        else if (tab == HotkeysTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["HotkeysSettingsCaption"];
        else if (tab == NotificationsTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["NotificationManagerTitle"];
        else if (tab == ConfigTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["ConfigSettingsCaption"];
        else if (tab == ProxyTabItem)
            viewModel.TabHeader = ProgramCore.Localizer["ProxyCaption"];
    }

    private void OnKeyDown_Handler(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Close is posted rather than called, so it runs after the current key event finishes.
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }
    }

    /// <summary>
    /// Each list is reached through its ContentControl presenter. A tab whose content was never
    /// presented yields null and is skipped.
    /// </summary>
    private void ClearEmptyItems()
    {
        ((this.FindControl<ContentControl>("ProxySettingsControl")?.Presenter?.Child as ProxySettingsControl)?
            .DataContext as ProxiesSettingsViewModel)?.ClearEmptyProxies();

        ((this.FindControl<ContentControl>("ConnectionSettingsControl")?.Presenter?.Child as ConnectionSettingsControl)?
            .DataContext as ConnectionSettingsViewModel)?.ClearEmptyConnections();
    }
}
