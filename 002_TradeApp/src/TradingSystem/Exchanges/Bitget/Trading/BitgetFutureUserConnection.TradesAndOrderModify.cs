/*
 * Loads Bitget futures positions, the account for one symbol, risk tiers and trade fills over
 * signed REST calls, and sends order modifications. Each loader checks the REST service, bounds
 * the request with a token cancelled after 120 seconds, and returns the response data or null,
 * routing errors to exception handling or logging. Risk tiers are cached per symbol in
 * RiskLimitBySymbol and reloaded once stale, after which DOM view models are notified.
 * LoadRequiredAsync turns a null loader result into an InitializeException. ModifyOpenOrderAsync
 * posts the new price and quantity, records the round-trip time in Ping and clears the order's
 * modifying state.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Bitget;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Controls.Templates;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;
/// <summary>
/// Futures
/// </summary>
internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
{
    private async Task<BitgetPosition[]?> LoadOpenPositions(BitgetSymbolType productType, CancellationTokenSource? cancellationTokenSource = null)
    {
        // A null RestService also reaches this branch through the null-conditional and ?? true, so
        // a missing or disposed service logs and yields null instead of throwing.
        if (RestService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.LoadOpenPositions");
            return null;
        }
        else
        {
            try
            {
                var queryString = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    { "productType", productType.GetEnumMemberValue() }
                };

                // Without a caller source a fresh one is used; with one, linking makes caller
                // cancellation stop this request too. CancelAfter then caps the call at 120
                // seconds either way, and the using disposes the source after the await.
                using var cts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(120));

                var result = await RestService.SendSignedAsync<BitgetRestResponse<BitgetPosition[]>>("/api/v2/mix/position/all-position", HttpMethod.Get, SyncDateTime, 45000, cts.Token, query: queryString).ConfigureAwait(false);
                // A response whose Data is null is returned as null, the same value callers get on
                // failure.
                return result.Data;
            }
            catch (DefaultRestException e)
            {
                // REST errors go to ProcessException with the exchange and symbol type; any other
                // exception is logged as an account load failure, and both fall through to return
                // null.
                e.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception e)
            {
                LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, e);
            }

            return null;
        }
    }

    private async Task<bool> EnsureRiskTiersLoadedAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource)
    {
        // A cached entry still within the 300000 limit passed to IsExpired ends the call early;
        // otherwise the old entry is removed first, so a failed reload leaves no stale tiers in
        // the cache.
        if (RiskLimitBySymbol.TryGetValue(symbol, out var cachedItem) && !cachedItem.IsExpired(300000))
            return true;

        RiskLimitBySymbol.TryRemove(symbol, out _);

        var tiers = await LoadRiskTiers(symbol, cancellationTokenSource).ConfigureAwait(false);
        if (tiers == null)
            return false;

        // An existing entry is reused if one is present; otherwise a new one is created and added.
        if (!RiskLimitBySymbol.TryGetValue(symbol, out var riskLimit))
        {
            riskLimit = new BitgetRiskLimitCacheItem();
            RiskLimitBySymbol.TryAdd(symbol, riskLimit);
        }

        // The timestamp is set from the current Unix milliseconds before the tiers are added,
        // which restarts the expiry window.
        riskLimit.LastUpdatedMs = TradingCore.GetFastUnixTimeMs();
        foreach (var tier in tiers)
        {
            if (tier != null)
                riskLimit.Tiers.TryAdd(tier.MaxLeverage, tier);
        }

        // The symbol's hash code is passed with the message to DomViewModel recipients; true is
        // returned even when the loaded tier list was empty.
        BusService.SendMessage(this, typeof(DomViewModel), new RiskTiersLoadedMessage(symbol, Owner), symbol.GetHashCode());
        return true;
    }

    /// <summary>
    /// Treats a null result from a required loader as an initialization failure;
    /// CheckRestartInitialization runs only after a non-null result.
    /// </summary>
    private async Task<T> LoadRequiredAsync<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource cancellationTokenSource)
    {
        // Exceptions thrown by loadFunc propagate unchanged; only a null result becomes an
        // InitializeException.
        var result = await loadFunc(cancellationTokenSource).ConfigureAwait(false);
        if (result is null)
            throw new InitializeException();

        CheckRestartInitialization();
        return result;
    }

    private async Task<BitgetFuturesAccountBySymbol?> LoadSingleAccount(Symbol symbol, CancellationToken cancellationToken)
    {
        if (RestService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.LoadSingleAccount");
            return null;
        }
        else
        {
            try
            {
                // Both productType and marginCoin are derived from the symbol's type and quote
                // asset.
                var queryString = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    { "symbol", symbol.Name },
                    { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) },
                    { "marginCoin", BitgetEnumConverters.ConvertToMarginCoin(symbol.Type, symbol.QuoteAsset) }
                };

                // This loader takes a plain token rather than a source, so it always links and
                // never creates an unlinked source.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(120));

                var result = await RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesAccountBySymbol>>("/api/v2/mix/account/account", HttpMethod.Get, SyncDateTime, 45000, cts.Token, query: queryString).ConfigureAwait(false);
                return result.Data;
            }
            catch (DefaultRestException e)
            {
                e.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception e)
            {
                LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, e);
            }

            return null;
        }
    }

    /// <summary>
    /// Bitget: /api/v2/mix/order/fills
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="lastTradeId"></param>
    /// <param name="cancellationTokenSource"></param>
    private async Task<BitgetFuturesFillMessage[]?> LoadTrades(Symbol symbol, string? lastTradeId, CancellationTokenSource? cancellationTokenSource)
    {
        if (RestService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.LoadTrades");
            return null;
        }
        else
        {
            try
            {
                var queryString = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    { "symbol", symbol.Name },
                    { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) }
                };

                // When lastTradeId has text, idLessThan limits the request to fills with ids less
                // than it; null, empty or whitespace omits the filter.
                if (string.IsNullOrWhiteSpace(lastTradeId) == false)
                    queryString.Add("idLessThan", lastTradeId);

                using var cts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(120));

                var result = await RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesFillHistory>>("/api/v2/mix/order/fills", HttpMethod.Get, SyncDateTime, 45000, cts.Token, query: queryString).ConfigureAwait(false);
                // FillList is read through a null-conditional, so a response without Data returns
                // null.
                return result.Data?.FillList;
            }
            catch (DefaultRestException e)
            {
                e.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception e)
            {
                LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, e);
            }

            return null;
        }
    }

    public async Task LoadDailyTradeAsync(Symbol symbol)
    {
        // Only a single request without an id filter is made, so just the first page of fills is
        // used.
        var result = await LoadTrades(symbol, lastTradeId: null, cancellationTokenSource: null).ConfigureAwait(false);
        if (result != null)
        {
            var tradesResult = new List<Trade>(result.Length);
            foreach (var trade in result)
            {
                // Fills for which the mapper returns null are dropped; UpdateDailyTrades receives
                // the rest, possibly an empty list, while a null load result leaves the account
                // unchanged.
                var mappedTrade = BitgetTradeMapper.ToTrade(trade, Exchange);
                if (mappedTrade != null)
                    tradesResult.Add(mappedTrade);
            }

            Owner.Account.UpdateDailyTrades(symbol, tradesResult);
        }
    }

    /// <summary>
    /// There is no disposed check and no try/catch here, so an exception from SendSignedAsync
    /// reaches the caller and the ModifyingStatus reset at the end does not run.
    /// </summary>
    public async Task ModifyOpenOrderAsync(string senderID, Order originalOrder, Order modifiedOrder, CancellationTokenSource? cancellationTokenSource)
    {
        // The modified order's symbol decides the symbol, product type and quote asset sent to the
        // exchange.
        Symbol instrument = modifiedOrder.Symbol;

        var queryString = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            { "symbol", instrument.Name },
            { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(instrument.Type, instrument.QuoteAsset) },
            { "orderId", modifiedOrder.ExchangeOrderID },
            { "newPrice", originalOrder.Symbol.GetRealPrice(originalOrder.Price.Value).ToString(CultureInfo.InvariantCulture) },
            { "newQuantity", originalOrder.Quantity.ToString(CultureInfo.InvariantCulture) }
        };

        // The stopwatch starts before the token source is created and the request is sent, so Ping
        // covers the whole REST round trip.
        var sw = Stopwatch.StartNew();

        using var cts = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
        cts.CancelAfter(TimeSpan.FromSeconds(120));

        // This is a POST, but the parameters are still passed through the query argument.
        var result = await RestService.SendSignedAsync<BitgetRestResponse<BitgetOrderResponse>>("/api/v2/mix/order/modify-order", HttpMethod.Post, SyncDateTime, 45000, cts.Token, query: queryString).ConfigureAwait(false);

        if (result.Data is not null)
        {
            sw.Stop();
            // The elapsed milliseconds are cast to uint; for example, a 312 ms round trip stores
            // Ping = 312.
            modifiedOrder.Ping = (uint)sw.ElapsedMilliseconds;

            // The order takes the ids the exchange returned, and the same ids are passed to
            // RaiseOnOrderPlaced so listeners can match them to this order.
            modifiedOrder.ExchangeOrderID = result.Data.OrderId;
            modifiedOrder.ClientID = result.Data.ClientOrderId;

            RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(result.Data.OrderId, result.Data.ClientOrderId));
        }

        // The modifying state is reset once per call, whether or not the exchange returned order
        // data.
        modifiedOrder.ModifyingStatus = global::Braroro.Enums.OrderModifyingStatus.None;
    }
}
