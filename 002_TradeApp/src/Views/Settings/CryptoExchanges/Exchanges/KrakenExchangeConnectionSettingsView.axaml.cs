/*
 * Code-behind for the Kraken connection settings view. Pressing Enter in the key fields, or
 * pressing the validate button, runs one validation flow. That flow disconnects the connections
 * shown in the tabs, replaces the stored user connection with one built from the
 * KrakenUserConnectionSettings data context, and saves storage.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dock.Avalonia.Controls;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Views.Settings.CryptoExchanges.Exchanges;

public partial class KrakenExchangeConnectionSettingsView : UserControl
{
    private IExchange _exchange;
    private CancellationTokenSource? _connectCts;

    public KrakenExchangeConnectionSettingsView()
    {
        InitializeComponent();

        // A null DataContext is replaced by a new UserConnection titled "Unknown". First throws if
        // the connection has no Kraken exchange.
        UserConnection connection = ((UserConnection)DataContext! ?? new ()
        {
            Title = "Unknown"
        });
        _exchange = connection.Exchanges.First(e => e.Type == ExchangeType.Kraken);
        // The validate button's Click handler is attached when SettingsAddedEvent reaches this
        // control.
        AddHandler(TabbedSubTabControl.SettingsAddedEvent, (o, _) =>
        {
            SettingContent.ValidateButton.Click += OnValidatePressed;
        });
    }
    private void OnApiKeyKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Return)
            ValidateButton_Click(e);
    }

    private void OnSecretKeyKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Return)
            ValidateButton_Click(e);
    }

    private void OnValidatePressed(object? sender, RoutedEventArgs e)
    {
        ValidateButton_Click(e);
    }
    /// <summary>
    /// async void, and does nothing unless the DataContext is a KrakenUserConnectionSettings.
    /// </summary>
    private async void ValidateButton_Click(RoutedEventArgs e)
    {
        if (DataContext is not KrakenUserConnectionSettings vm)
            return;

        _connectCts?.Cancel();
        _connectCts?.Dispose();
        // Linked to the app-wide token, so either app shutdown or a later press cancels this run.
        _connectCts = CancellationTokenSource.CreateLinkedTokenSource(App.CancellationTokenSource.Token);
        var cancellationToken = _connectCts.Token;

        // Disconnects run one at a time. ConfigureAwait(true) keeps each continuation on the UI
        // context, which the later steps rely on.
        foreach (var tab in SettingContent.ConnectionTabs.ToArray())
            if (tab.Content is UserConnection con)
                await UserConnection.DisconnectAsync(con, cancellationToken).ConfigureAwait(true);
        // Checked only after all disconnects; a cancelled run stops before the stored connection
        // is removed.
        if (cancellationToken.IsCancellationRequested)
            return;

        // The old entry is removed by ID and a new one is created from the same settings.
        // SaveUserConnectionState is skipped when creation returns null or null content.
        ProgramCore.ExchangeStorage.TryRemoveUserConnection(vm.ID);

        var userConnection = ProgramCore.ExchangeStorage.TryCreateUserConnection(vm);

        ((UserConnection?)userConnection?.Content)?.Exchanges.First(e => e.Type == ExchangeType.Kraken)
            .SaveUserConnectionState();

        ProgramCore.ExchangeStorage.Save();
    }
}
