/*
 * Serves an Aster futures user connection: it answers leverage and buying-power queries, builds
 * REST order parameters, keeps each open position's ADL risk level current, and routes user-data
 * socket events. Socket frames enter HandleUserData, which reads the event type from the raw bytes
 * and sends each event to its account, leverage, order, listen-key or reject handler. The ADL path
 * fetches ranks, picks active futures positions, rebuilds the shared adlRanks cache under
 * positionsLock, then publishes a PositionChangedMessage for each position whose level changed.
 * WaitedLeverages and _restartInitialization are shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core.Utils;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : 
    IExchangeUserConnectionByType, 
    IRestProvider,
    IAsyncDisposable,
    IAuthorizable,
    IBusSender
{
    /// <summary>
    /// Passes this connection's own SymbolType, so the leverage is set only for the market type
    /// this connection handles.
    /// </summary>
    public virtual Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
        => SetLeverage(SymbolType, symbol, leverage, cancellationTokenSource);

    public virtual decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
    {
        // Uses the futures wallet's available balance in the quote asset. A missing asset counts
        // as zero, and the calculation still runs with that zero.
        var availableBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.AvailableBalance ?? decimal.Zero;

        // The dollars flag comes from the DOM OrdersInDollars setting, so the result follows the
        // user's current order unit.
        return CalculateMaximumOrderValue(symbol, targetLeverage, availableBalance, ProgramCore.ConfigManager.DOM.OrdersInDollars);
    }

    /// <summary>
    /// Returns true right away and loads nothing for the symbol. The protected overload without a
    /// symbol reloads the account instead.
    /// </summary>
    public virtual Task<bool> LoadRiskTiersAsync(
        Symbol symbol,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Also returns true right away without any request.
    /// </summary>
    public Task<bool> LoadCurrentLeverageAsync(
        Symbol symbol,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        return Task.FromResult(true);
    }

    public bool IsSupportType(SymbolType type) => SymbolType == type;
    /// <summary>
    /// Client IDs are the generated order ID with the prefix "x--".
    /// </summary>
    public string GenerateClientOrderID() => $"x--{GuidUtility.GenerateOrderID()}";

    /// <summary>
    /// Unlike GetMaxPositionByLeverage, this uses the total balance rather than the available
    /// balance, and always asks for a value in dollars. A null leverage returns null before the
    /// balance is read.
    /// </summary>
    public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
    {
        if (!leverage.HasValue)
            return null;

        var totalBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.TotalBalance ?? decimal.Zero;

        return CalculateMaximumOrderValue(symbol, leverage.Value, totalBalance, true);
    }

    #region RequestHandler

    /// <summary>
    /// True only when all of these hold: the error code is in ReduceCodes, a position exists, the
    /// order points against the position, and the order is not already reduce-only. Example:
    /// quantity -2 with a Buy order passes both side checks and returns true. A zero quantity
    /// matches both pQty &gt;= 0 and pQty &lt;= 0, so it always returns false.
    /// </summary>
    internal static bool CheckIfNeedReduceRequest(Order order, ExchangeAccount account, int apiExceptionCode)
    {
        if (!AsterConsts.ReduceCodes.Contains(apiExceptionCode))
            return false;

        var position = account.GetPosition(order.Symbol);
        if (position is null)
            return false;

        var pQty = position.Quantity;

        if ((pQty >= 0 && order.Side == OrderSide.Buy) || (pQty <= 0 && order.Side == OrderSide.Sell))
            return false;

        return !order.ReduceOnly;
    }

    /// <summary>
    /// For batch requests every value is turned into a string: enums through ToString or AsString,
    /// decimals through the default culture. Single requests keep typed values. Wallet-type
    /// accounts send builder and feeRate in place of apiKey, and both branches send
    /// newClientOrderId.
    /// </summary>
    internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order, string apiKey, bool isBatch, bool isWalletType)
    {
        var futuresType = AsterEnumConverters.ConvertOrderTypeToFutures(order.Type);

        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "type", isBatch ? futuresType.ToString() : futuresType }
        };

        if (isWalletType)
        {
            query.Add("builder", AsterWalletAuthService.BuilderAddress);
            query.Add("feeRate", AsterWalletAuthService.CurrentFeeRate);
            query.Add("newClientOrderId", order.ClientID);
        }
        else
        {
            query.Add("newClientOrderId", order.ClientID);
            query.Add("apiKey", apiKey);
        }
        
        if (isBatch)
            query.Add("side", AsterEnumConverters.ConvertOrderSide(order.Side).AsString());
        else
            query.Add("side", AsterEnumConverters.ConvertOrderSide(order.Side));

        // Records whether closePosition was sent, so that reduceOnly is not added to the same
        // request as well.
        var isClosePosition = false;
        switch (futuresType)
        {
            case AsterFuturesOrderType.LIMIT:
                query.Add("timeInForce", AsterEnumConverters.ConvertTimeInForce(order.TimeInForce));
                // Prices are passed through GetRealPrice first. LIMIT and STOP read Price.Value,
                // so a null Price throws InvalidOperationException, which this method does not
                // catch.
                query.Add("price", isBatch ? order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo) : order.Symbol.GetRealPrice(order.Price!.Value));
                query.Add("quantity", isBatch ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo) : order.Quantity);
                break;
            case AsterFuturesOrderType.MARKET:
                query.Add("quantity", isBatch ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo) : order.Quantity);
                break;
            case AsterFuturesOrderType.STOP:
                query.Add("quantity", isBatch ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo) : order.Quantity);
                // STOP sends both stopPrice and price, so StopPrice and Price must both be set.
                query.Add("stopPrice", isBatch ? order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo) : order.Symbol.GetRealPrice(order.StopPrice!.Value));
                query.Add("price", isBatch ? order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo) : order.Symbol.GetRealPrice(order.Price!.Value));
                break;
            case AsterFuturesOrderType.STOP_MARKET:
            case AsterFuturesOrderType.TAKE_PROFIT_MARKET:
                // A positive quantity is sent as quantity. A zero or negative quantity sends
                // closePosition only when IsPositionClose is true; otherwise neither field is
                // sent. stopPrice is added in every case.
                if (order.Quantity > decimal.Zero)
                {
                    query.Add("quantity", isBatch ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo) : order.Quantity);
                }
                else if (order.IsPositionClose)
                {
                    query.Add("closePosition", order.IsPositionClose);
                    isClosePosition = true;
                }
                query.Add("stopPrice", isBatch ? order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo) : order.Symbol.GetRealPrice(order.StopPrice!.Value));
                break;
            // These types get no fields of their own. The query keeps only symbol, type, side,
            // client and auth fields, plus reduceOnly when it applies.
            case AsterFuturesOrderType.UNKNOWN:
            case AsterFuturesOrderType.TRAILING_STOP_MARKET:
            case AsterFuturesOrderType.LIQUIDATION:
            default:
                break;
        }

        // reduceOnly is sent as the string "true" in both the batch and the single format.
        if (order.ReduceOnly && !isClosePosition)
            query.Add("reduceOnly", "true");

        return query;
    }
    #endregion

    #region System

    /// <summary>
    /// This overload takes no symbol and reloads the whole account via LoadAccount, returning its
    /// success flag.
    /// </summary>
    protected virtual async Task<bool> LoadRiskTiersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        return await LoadAccount(cancellationTokenSource).ConfigureAwait(false);
    }
    #endregion

    #region Jobs Regions
    private static PeriodicSocketSubscriptionArgs GetKeepUserSocketAliveParams()
    {
        // The keep-alive frame is a GET_PROPERTY request with PingParams and request id 1,
        // serialized as UTF-16 JSON and paired with the value 5.
        const string method = "GET_PROPERTY";
        var parameters = AsterConsts.PingParams;

        return new PeriodicSocketSubscriptionArgs(
            JsonSerializer.Generic.Utf16.Serialize(new AsterSocketRequest(method, parameters, 1)),
            5);
    }

    #endregion

    #region Private Methods

    private void RefreshAdlRankCache(AsterAdlRank[] adlQuantilesBySymbol)
    {
        // Rebuilds the cache in full, so symbols missing from the new array lose their entry. A
        // symbol repeated in the array makes Dictionary.Add throw.
        adlRanks.Clear();

        foreach (var adlPercentile in adlQuantilesBySymbol)
            adlRanks.Add(adlPercentile.Symbol, adlPercentile);
    }

    private void RequestAdlRiskUpdate()
    {
        // Only asks the polling object for an update; the fetch itself runs through that object.
        adlRiskPolling.RequestUpdate();
    }

    private async Task<Models.TradingSystem.Exchanges.Aster.REST.Futures.AsterFuturesAccount?> GetUserAccountDataAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        return await LoadAccountAsync(cancellationTokenSource).ConfigureAwait(false);
    }

    private async Task<AsterAdlRank[]?> GetAdlRankAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        return await LoadAdlQuantiles(cancellationTokenSource).ConfigureAwait(false);
    }

    private void RefreshPositionsRiskWithAdlRank(AsterAdlRank[] adlRanks, IReadOnlyCollection<Position> positions)
    {
        List<Position>? changedPositions = null;
        // The cache rebuild and the level comparisons share one lock scope, so readers never see a
        // half-filled adlRanks. Bus messages go out after the lock is released.
        using (positionsLock.EnterScope())
        {
            RefreshAdlRankCache(adlRanks);
            foreach (var position in positions)
            {
                //apply new adl rank
                var newAdlRiskLevel = GetAdlRiskLevel(this.adlRanks, position);
                if (position.AdlRiskLevel == newAdlRiskLevel) 
                    continue;
                
                position.AdlRiskLevel = newAdlRiskLevel;
                // The list is created only when the first change is found, so an unchanged pass
                // allocates nothing and returns early.
                changedPositions ??= [];
                changedPositions.Add(position);
            }
        }

        if (changedPositions is null) 
            return;

        foreach (var changed in changedPositions)
        {
            // Each message is keyed by the symbol's hash code and goes to IPositionListener
            // receivers.
            ProgramCore.BusService.SendMessage(this, typeof(IPositionListener),
                new PositionChangedMessage(changed), changed.Symbol.GetHashCode(), null);
        }
    }

    private static byte? GetAdlRiskLevel(Dictionary<string, AsterAdlRank>? adlQuantilesBySymbol, Position position)
    {
        // A null cache or a symbol with no entry gives null, which clears the position's level if
        // it had one.
        if (adlQuantilesBySymbol is null || !adlQuantilesBySymbol.TryGetValue(position.Symbol.Name, out var perSymbol))
            return null;

        var values = perSymbol.AdlRank;
        var bySide = position.Quantity >= 0 ? values.Long : values.Short;
        // With Hedge null, Both is used, and bySide only when Both is also null. With Hedge set,
        // the side value is used. Example: Hedge null, Both 2, then raw is 2 and the level is 3.
        // Quantity 0 counts as long.
        var raw = (values.Hedge is null ? values.Both : bySide) ?? bySide;
        if (!raw.HasValue)
            return null;

        return ToAdlRiskLevel(raw.Value);
    }

    private static byte ToAdlRiskLevel(byte adlQuantile)
    {
        // Shifts the quantile up by one and caps it at 5: 0 becomes 1, 4 becomes 5, 7 becomes 5.
        // The result is therefore between 1 and 5.
        return (byte)Math.Min(adlQuantile + 1, 5);
    }

    private List<Position> GetActivePosition()
    {
        var positions = new List<Position>();
        
        foreach (var position in Owner.Account.GetPositions())
        {
            // Only open futures positions with a non-zero quantity take part in ADL updates.
            if (position.Symbol.Type != SymbolType.Future || position.IsClosed || position.Quantity == 0)
                continue;

            positions.Add(position);
        }

        return positions;
    }

    private async Task<AsterFuturesOrder[]?> GetAllOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        return await LoadOpenOrders(cancellationTokenSource).ConfigureAwait(false);
    }

    private void OnListenKeyChangeHandler(IListenKey oldListenKey, IListenKey newListenKey)
    {
        // Moves the expiry subscription from the old key to the new one, so a later expiry of the
        // new key runs this handler again.
        oldListenKey.OnExpired -= OnListenKeyChangeHandler;
        listenKey = newListenKey;
        listenKey.OnExpired += OnListenKeyChangeHandler;

        // Blocks on the reconnect with Wait. The new URL joins the default futures socket URL,
        // "/ws/" and the new key. With no socket, only the key is swapped.
        socket?.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, AsterConsts.DefaultFuturesSocketUrl + "/ws/" + listenKey.Key).Wait();
    }

    private async Task<bool> LoadAdlRiskRankAsync(CancellationTokenSource? cancellationTokenSource)
    {
        var ranks = await GetAdlRankAsync(cancellationTokenSource);

        // A failed fetch returns false and leaves the cache and the positions as they were.
        if (ranks == null)
            return false;
        
        var positions = this.GetActivePosition();
        this.RefreshPositionsRiskWithAdlRank(ranks, positions);
        return true;
    }

    #endregion

    #region Socket Regions

    private void HandleUserData(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            // Reads only the event-type value from the raw bytes, so the full payload is
            // deserialized just once, into the type that matches. An empty event type drops the
            // frame.
            var eventType = BinaryPrimitivesUtility.ExtractKeyValueString(AsterConsts.EventKey, data);
            if (eventType.Length == 0)
                return;

            if (eventType.StartsWith(AsterConsts.AccountUpdateEventBytes))
            {
                // Each account-related event records the current value in _restartInitialization.
                // Listen-key expiry is the only branch that skips this.
                this._restartInitialization = this._isInitializing;
                // Each account-related event records the current value in _restartInitialization;
                // listen-key expiry is the only branch that skips this.
                var update = JsonSerializer.Generic.Utf8.Deserialize<AsterFuturesAccountMessage>(ref data);
                this.UpdateUserAccountData(update);
            }
            else if (eventType.StartsWith(AsterConsts.AccountConfigUpdateEventBytes))
            {
                this._restartInitialization = this._isInitializing;
                var update = JsonSerializer.Generic.Utf8.Deserialize<AsterAccountConfigMessage>(ref data);
                this.UpdateSymbolLeverage([(update.AccountConfig.Symbol, update.AccountConfig.Leverage)]);
            }
            else if (eventType.StartsWith(AsterConsts.OrderTradeUpdateEventBytes))
            {
                this._restartInitialization = this._isInitializing;

                var update = JsonSerializer.Generic.Utf8.Deserialize<AsterFuturesOrderMessage>(ref data);
                this.CB_AuthorizedEventHandler(update);
            }
            else if (eventType.StartsWith(AsterConsts.ListenKeyExpiredEventBytes) || eventType.StartsWith(AsterConsts.LISTENKEYEXPIREDEventBytes))
            {
                var result = JsonSerializer.Generic.Utf8.Deserialize<AsterListenKey>(ref data);
                TradingCore.ExchangeStorage[this.ExchangeType].Lifecycle.RefreshExpiredListenKey(result.ListenKey);
            }
            else if (eventType.StartsWith(AsterConsts.ConditionalOrderTriggerEventBytes))
            {
                this._restartInitialization = this._isInitializing;
                var result = JsonSerializer.Generic.Utf8.Deserialize<AsterFuturesOrderRejectMessage>(ref data);
                var rej = result.RejectData;

                // Reasons are compared case-insensitively. An insufficient margin reason maps to
                // error code 2018, a maximum-position prefix maps to 2027, and any other reason
                // raises a toast that quotes the reason.
                if (string.Equals(rej.Reason, "Margin is insufficient.", StringComparison.OrdinalIgnoreCase))
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedInsufficientBalanceForStopNotification, rej.OrderId, rej.Symbol);
                    ProgramCore.Notifier.Publish(AppNotification.ExchangeBalanceNotSufficient, new NotificationSettings(NotificationType.Both).WithExchange(this.ExchangeType).WithErrorCode(2018), rej.Symbol);
                }
                else if (rej.Reason.StartsWith("Exceeded the maximum allowable position", StringComparison.OrdinalIgnoreCase))
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedForMaxLeverageRatio, rej.OrderId, rej.Symbol);
                    ProgramCore.Notifier.Publish(AppNotification.ExchangeMaxLeverageRatio, new NotificationSettings(NotificationType.Both).WithExchange(this.ExchangeType).WithErrorCode(2027), rej.Symbol);
                }
                else
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedForStopNotification, rej.OrderId, rej.Symbol, rej.Reason);
                    ProgramCore.Notifier.Publish(AppNotification.ExtendedOrderRejectedForStopNotification, new NotificationSettings(NotificationType.Toast).WithExchange(this.ExchangeType), rej.Symbol, rej.Reason);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in parsing or handling is logged with the raw frame decoded as UTF-8 and
            // is not rethrown, so one bad message does not stop the socket handler.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    /// <summary>
    /// Balances are applied first, then leverages from the position entries. After that the account
    /// is sent to the trading system with a new non-cryptographic GUID.
    /// </summary>
    private void UpdateUserAccountData(AsterFuturesAccountMessage update)
    {
        foreach (var asset in update.UpdateData.Balances)
        {
            var assetUpdate = AsterAccountMapper.ToAssetUpdate(asset);

            this.Owner.Account.Append(assetUpdate);
        }

        this.UpdateSymbolLeverage(update.UpdateData.Positions.Select(p => (Symbol: p.Symbol, Leverage: p.Leverage)));

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, this.Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Entries with a null leverage and symbols not found in storage are skipped. A symbol waiting
    /// in WaitedLeverages is force-replaced with its waited setup type, and its entry is removed,
    /// so only the first update after the wait uses it. Any other update is stored as User without
    /// forcing.
    /// </summary>
    private void UpdateSymbolLeverage(IEnumerable<(string Symbol, int? Leverage)> updates)
    {
        foreach (var (symbolName, leverage) in updates)
        {
            if (!leverage.HasValue)
                continue;

            var symbol = Exchange.SymbolStorage[symbolName, SymbolType.Future];
            if (symbol is null)
                continue;

            var forceReplace = false;
            var leverageType = LeverageSetupType.User;
            if (WaitedLeverages.TryGetValue(symbol, out var waitedType))
            {
                forceReplace = true;
                leverageType = waitedType;
                WaitedLeverages.Remove(symbol);
            }

            this.Owner.Account.AddOrUpdateLeverage(symbol, null, null, leverage.Value, forceReplace, leverageType);
        }
    }

    #endregion
}
