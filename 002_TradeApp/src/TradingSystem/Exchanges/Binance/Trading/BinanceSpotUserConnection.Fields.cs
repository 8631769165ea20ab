using System.Threading;
using TradeApp.Core;
using TradeApp.Core.Net;
using TradeApp.Models.Notification;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

/// <summary>
/// State and helpers the pieces of this class share.
/// </summary>
internal partial class BinanceSpotUserConnection
{
    private readonly Lock monitoringLock = new();
    private CancellationTokenSource? monitoringCancellationTokenSource;
    private bool isDisposed;

    /// <summary>
    /// The channels the private stream must confirm before it counts as ready.
    /// </summary>
    private static readonly List<string> PrivateStreamChannels = ["userDataStream"];

    /// <summary>
    /// Id of the user-data subscription the exchange confirmed; -1 while none is confirmed.
    /// </summary>
    private int _confirmedSubscriptionId = -1;

    /// <summary>
    /// Marks the connection Connected once every connect step has passed.
    /// </summary>
    private void OnConnected()
    {
        LastConnectionIssue = null;
        Status = ConnectionStatus.Connected;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, [SymbolType, Owner.Settings.Title, Owner.Type]);
    }

    /// <summary>
    /// Reads the account; a readable account is a usable one, and its trade flag becomes
    /// <see cref="AccountCanTrade"/>.
    /// </summary>
    private async Task<bool> CheckAccountStatusAsync(CancellationTokenSource? cancellationTokenSource)
    {
        var account = await GetRestAccountInformationAsync(cancellationTokenSource).ConfigureAwait(false);
        if (account is null)
            return false;

        AccountCanTrade = account.CanTrade;
        return true;
    }

    /// <summary>
    /// After a reconnect the account is read again, since events may have been missed meanwhile.
    /// </summary>
    private Task StatusChangedAsync() => InitializeAccountAsync(null);
}
