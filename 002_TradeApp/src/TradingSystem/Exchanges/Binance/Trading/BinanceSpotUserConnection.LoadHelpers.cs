/*
 * Maps Binance spot account and open-order REST data into the owner's account model and wraps REST
 * loads in a retry loop. The wrapper waits out request-weight limits, refreshes server time on
 * certain errors and returns default for other failures. Loading ends with a reload check, which
 * aborts the pass by throwing.
 */
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Timer = System.Timers.Timer;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    private void LoadAccount(BinanceSpotAccount account, BinanceSpotOrder[] orders)
    {
        Owner.Account.Append(account.Assets.Select(x => x.ToAsset()));

        foreach (var item in orders)
        {
            var order = item.ToOrder(Exchange);
            // Orders the mapper cannot convert come back null and are skipped instead of appended.
            if (order == null) continue;
            order.ExchangeConnectionID = Owner.ID;
            // Stop-limit and take-profit orders are appended with a Loading modifying status;
            // other types keep the status the mapper gave them.
            if (order.Type is OrderType.StopLimit or OrderType.TakeProfit)
            {
                order.ModifyingStatus = OrderModifyingStatus.Loading;
            }

            Owner.Account.Append(order);
        }

        // Runs only after all assets and orders are appended, so a reload flagged meanwhile ends
        // this pass with RestartInitializeException.
        ThrowRestartInitializeExceptionIfReloaded();
    }

    private async Task<T> ExceededWeightRequestWrapperAsync<T>(Func<CancellationTokenSource, Task<T>> loadFunc,
        CancellationTokenSource? cancellationTokenSource = null
    )
    {
        var count = 0;
        while (true)
        {
            try
            {
                // Without a caller-supplied source, each attempt gets a fresh
                // CancellationTokenSource.
                return await loadFunc(cancellationTokenSource ?? new CancellationTokenSource());
            }
            catch (DefaultRestException ex)
            {
                // Code -1021, or a ninth weight-limit error in a row (count already 8), refreshes
                // SyncDateTime before the retry or failure.
                if (ex.ApiException != null && (ex.ApiException.Code == -1021 || count >= 8))
                {
                    SyncDateTime = await GetServerTimeAsync().ConfigureAwait(false);
                }

                var isExceededRequests = ex.ApiException is { Code: -1003 }
                                         || ex.ApiException?.Message != null && ex.ApiException.Message
                                             .Contains("too much request weight", StringComparison.OrdinalIgnoreCase);

                if (isExceededRequests)
                {
                    // The streak grows only while the error is under 59 seconds old; an older one
                    // resets count to 0.
                    count = ex.ExceptionDateTime.Add(TimeSpan.FromSeconds(59)) > DateTime.UtcNow ? count + 1 : 0;

                    await Task.Delay(TimeSpan.FromSeconds(10));
                    continue;
                }

                // Any other REST error goes to ProcessException and the load yields default.
                ex.ProcessException(Exchange.Type, SymbolType, this);
                return default;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadStartFailed, new object[] { Exchange.Type, '\n' }, ex); // '\n' для разделения на две строки
                return default;
            }
        }
    }

    private bool CheckSubscription(BinanceSubscriptionInfo x)
    {
        // Matches only the subscription whose ID was last confirmed.
        return x.SubscriptionID == _confirmedSubscriptionId;
    }

    private void ThrowRestartInitializeExceptionIfReloaded()
    {
        if (_needUpdate)
        {
            throw new RestartInitializeException();
        }
    }
}
