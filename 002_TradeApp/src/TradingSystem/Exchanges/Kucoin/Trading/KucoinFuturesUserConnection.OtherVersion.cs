/*
 * Keeps a futures account's leverage, positions, ADL risk levels, trades, open and stop orders and
 * notional limits in step with the exchange, using both REST polling loops and handlers for stream
 * messages. Results are written into Owner.Account, and position changes are published on the bus
 * as PositionChangedMessage, keyed by the symbol's hash code. The polling loop and the
 * position-info topic handler share the _savedPositions map, and both rebuild and read it only
 * while holding _savedPositionsLock. Leverage is not read from the exchange:
 * GetCrossPositionLeverageAsync computes it locally through CalculateMaxLeverage, which can also
 * cap the result with risk tiers held in s_riskLimitCache. Account refreshes run in the
 * background, and an interlocked flag lets only one refresh start.
 */
#nullable enable
using System.Buffers;
using System.Collections.Concurrent;
using JetBrains.Annotations;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;

internal sealed partial class KucoinFuturesUserConnection :
    KucoinBaseUserConnection
{
    #region static

    /// <summary>
    /// Sets the shared polling settings once for the type. AccountPositionsPollingInterval is the
    /// pause that both UpdateUserPositionAsync and UpdateUserTradeAsync take before each round, and
    /// s_riskLimitCache is the risk-tier store that CalculateMaxLeverage consults.
    /// </summary>
    static KucoinFuturesUserConnection()
    {
        LeveragePollingInterval = TimeSpan.FromSeconds(30.0);
        AccountPositionsPollingInterval = TimeSpan.FromMilliseconds(500.0);
        s_riskLimitCache = new();
    }

    #endregion

    #region private async methods

    private async Task<bool> SetupPositionLeverageAsync(
        Position position,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // Returns true only when a leverage value could be computed. A null result returns false
        // and leaves the source as it is, while an exception is logged, cancels the shared source
        // so other work tied to it stops, and also returns false.
        try
        {
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();
            var leverageResult = await GetCrossPositionLeverageAsync(position.Symbol, cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();
            // The margin-mode setting decides whether the cross or the isolated field of the
            // response is stored, and the stored value is copied back onto the position.
            if (leverageResult != null)
                position.Leverage = Owner.Account.AddOrUpdateLeverage(
                    position.Symbol,
                    leverage: Owner.Settings.MarginMode == MarginMode.Cross
                        ? leverageResult.OrThrow().CrossLeverage
                        : leverageResult.OrThrow().IsolatedLeverage
                );

            return leverageResult != null;
        }
        catch (Exception e)
        {
            ProgramCore.LoggingService.Error(
                classType: GetType(),
                msg: $"[{Owner.Exchange.ToString()}] Failed to setup leverage for position" +
                     $"\n position: {position}",
                e: e
            );

            cancellationTokenSource?.Cancel();
            return false;
        }
    }
    
    private async Task<KucoinRestDataList<KucoinFuturesUserTrade>> GetUserTradesDataAsync(
        Symbol symbol,
        int? currentPage = default,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // Every failure, including the missing-Data case below, goes through the catch: it is
        // logged, the given source is cancelled and the exception is rethrown, so callers see an
        // exception after the source has already been cancelled.
        try
        {
            var token = cancellationTokenSource?.Token ?? CancellationToken.None;
            token.ThrowIfCancellationRequested();
            var requestInfo = GetCommonRequestInfo(SocketArea.Rest);
            var request = KucoinOrderMapper.CreateGetUserTradesRequest(symbol, currentPage);
            var queryWebParams = request.ToQueryWebParams();
            var response = await GetFuturesUserTradesAsync(requestInfo, queryWebParams, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            return response.Data
                         ?? throw new NullReferenceException($"Null reference for {nameof(response)}.{nameof(response.Data)}");
        }
        catch (Exception e)
        {
            ProgramCore.LoggingService.Error(
                classType: GetType(),
                msg: $"[{Owner.Exchange.ToString()}] Exception when executing {nameof(GetUserTradesDataAsync)}" +
                     $"\n {nameof(symbol)}: {symbol?.ToString()}" +
                     $"\n {nameof(currentPage)}: {currentPage}" +
                     $"\n {nameof(cancellationTokenSource.IsCancellationRequested)}: {cancellationTokenSource?.IsCancellationRequested}" +
                     $"\n Message: {e.Message}" +
                     $"\n LineNumber: {e.GetLineNumber()}",
                e: e
            );

            cancellationTokenSource?.Cancel();
            throw;
        }
    }

    private async Task UpdateExchangeInfoAsync(
        List<Order> orders,
        string senderID)
    {
        // Orders are refreshed one after another. The first failure stops the remaining orders and
        // is only logged, so the caller never sees it.
        try
        {
            foreach (var order in orders)
                await UpdateOrderAsync(order.Symbol, order.ExchangeOrderID, senderID).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            ProgramCore.LoggingService.Error(
                classType: GetType(),
                msg: $"[{Owner.Exchange.ToString()}] Failed to UpdateExchangeInfoAsync" +
                     $"\n orders.Count: {orders.Count}" +
                     $"\n senderID: {senderID}",
                e: e
            );
        }
    }

    private async Task UpdateUserPositionAsync(CancellationToken token)
    {
        try
        {
            // Polls roughly every 500 ms until disposal or cancellation. A cancelled delay throws,
            // and that exception also reaches the catch below and is published as a connection
            // error.
            while (!_disposed && !token.IsCancellationRequested)
            {
                await Task.Delay(AccountPositionsPollingInterval, token).ConfigureAwait(false);

                // Only open futures positions with a non-zero quantity are checked, using the same
                // filter as GetOpenedPositions. When there are none, the REST call is skipped for
                // that round.
                List<Position> targetPositions = [];
                foreach (var position in Owner.Account.GetPositions())
                {
                    if (position.Symbol.Type != SymbolType.Future)
                        continue;

                    if (position.IsClosed || position.Quantity == 0)
                        continue;

                    targetPositions.Add(position);
                }

                if (targetPositions.Count == 0)
                    continue;

                var response = await GetPositionInfoAsync(
                    new KucoinRestRequestInfo(ServerTimestamp, ApiAccountName, KucoinBuildInfo.SocketNames)
                ).ConfigureAwait(false);

                // A failed response or one with no data skips only this round, and polling goes
                // on.
                if (!response.IsSuccess)
                    continue;

                var positions = response.Data;
                if (positions == null)
                    continue;

                List<Position>? changedPositions = null;
                // The map is rebuilt and compared under one lock, so the topic handler cannot swap
                // the map in the middle of a comparison. Messages go out only after the lock is
                // released.
                using (_savedPositionsLock.EnterScope())
                {
                    UpdateLastUsPartPositions(positions);
                    foreach (var position in targetPositions)
                    {
                        if (!_savedPositions.TryGetValue(position.Symbol.Name, out var futuresPosition))
                            continue;

                        var adlRiskLevel = KucoinOrderMapper.ToAdlRiskLevel(futuresPosition.AdlPercentage);

                        if (position.AdlRiskLevel == adlRiskLevel)
                            continue;

                        position.AdlRiskLevel = adlRiskLevel;
                        changedPositions ??= [];
                        changedPositions.Add(position);
                    }
                }

                if (changedPositions == null)
                    continue;

                foreach (var position in changedPositions)
                    ProgramCore.BusService.SendMessage(
                        this,
                        typeof(IPositionListener),
                        new PositionChangedMessage(position),
                        position.Symbol.GetHashCode()
                    );
            }
        }
        catch (Exception e)
        {
            PublishConnectionError(
                $"[{Owner.Exchange.ToString()}] Exception when running {nameof(UpdateUserPositionAsync)}" +
                $"\n ExchangeConnectionID: {Owner.ID.ToString()}" +
                $"\n ConnectorUserMessageType: {Owner.Account.ToString()}" +
                $"\n Message: {e.Message}" +
                $"\n Line: {e.GetLineNumber()}",
                e);
        }
    }

    [MustUseObject]
    private async Task<IKucoinFuturesRiskTier[]?> GetMaxLeverageForSymbol(
        Symbol symbol,
        string currency,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // On failure the error is logged, the given source is cancelled and null is returned, so a
        // null result can mean either no tiers or an error.
        try
        {
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();

            var requestInfo = GetCommonRequestInfo();
            List<KeyValuePair<string, object?>> queryParams = [
                new("symbol", symbol.Name),
            ];

            var response = await GetFuturesRiskTierAsync(requestInfo, queryParams).ConfigureAwait(false);
            return response.Data;
        }
        catch (Exception e)
        {
            ProgramCore.LoggingService.Error(
                classType: GetType(),
                msg: $"[{Owner.Exchange.ToString()}] Exception when executing {nameof(GetMaxLeverageForSymbol)}" +
                     $"\n symbol: {symbol}",
                e: e
            );

            cancellationTokenSource?.Cancel();
            return null;
        }
    }

    private async Task UpdateUserTradeAsync(CancellationToken token)
    {
        try
        {
            // For each cached futures symbol, up to 10 pages of user trades are fetched, and each
            // trade is applied with UpdateTrade.
            while (!_disposed && !token.IsCancellationRequested)
            {
                await Task.Delay(AccountPositionsPollingInterval, token).ConfigureAwait(false);

                List<KucoinFuturesUserTrade> trades = [];
                foreach (var (key, symbol) in Exchange.SymbolStorage.GetCachedSymbols())
                {
                    if (key.SymbolType != SymbolType.Future)
                        continue;

                    // The linked source lets GetUserTradesDataAsync cancel the paging for this
                    // symbol on failure without cancelling the outer token that drives the loop.
                    using var pageCts = CancellationTokenSource.CreateLinkedTokenSource(token);

                    const int MAX_PAGE_ITERATIONS = 10;
                    for (var iteration = 0; iteration < MAX_PAGE_ITERATIONS; iteration++)
                    {
                        if (token.IsCancellationRequested)
                            break;

                        KucoinRestDataList<KucoinFuturesUserTrade> result;
                        try
                        {
                            // The iteration count is passed as the page index, starting at 0. An
                            // exception from the fetch ends the paging for this symbol only.
                            result = await GetUserTradesDataAsync(symbol, iteration, pageCts).ConfigureAwait(false);
                        }
                        catch
                        {
                            break;
                        }

                        var items = result.Items;

                        if (items.Length == 0)
                            break;

                        trades.EnsureCapacity(trades.Count + items.Length);
                        trades.AddRange(items);

                        // A full page means more may follow, so the next page is requested. A
                        // short page is the last one. For example, with a page size of 50, getting
                        // 50 items fetches page 1, and getting 30 items stops.
                        if (items.Length == result.PageSize)
                            continue;

                        break;
                    }

                    if (trades.Count == 0)
                        continue;

                    // i is never incremented: each pass handles the first trade and removes it, so
                    // the list ends up empty for the next symbol. A trade whose symbol cannot be
                    // resolved is dropped without being applied.
                    for (var i = 0; i < trades.Count;)
                    {
                        if (Exchange.SymbolStorage.TryGetValue(
                                trades[i].Symbol,
                                Owner.SymbolType,
                                out var tradeSymbol
                            ))
                            UpdateTrade(trades[i], tradeSymbol);

                        trades.RemoveAt(i);
                    }
                }
            }
        }
        catch (Exception e)
        {
            PublishConnectionError(
                $"[{Owner.Exchange.ToString()}] Exception when running {nameof(UpdateUserTradeAsync)}" +
                $"\n ExchangeConnectionID: {Owner.ID.ToString()}" +
                $"\n ConnectorUserMessageType: {Owner.Account.ToString()}" +
                $"\n Message: {e.Message}" +
                $"\n Line: {e.GetLineNumber()}",
                e);
        }
    }

    [MustUseObject]
    private async Task<KucoinFuturesCrossLeverageResponse?> GetCrossPositionLeverageAsync(
        Symbol symbol,
        CancellationToken cancellationToken = default)
    {
        // Only a LastPrice of exactly zero waits, checking once a second. A null LastPrice fails
        // the comparison and passes through, and Price0 then becomes 0.
        while (symbol.LastPrice == 0)
        {
            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }

        var settings = await GetPositionLeverageSettingsAsync(symbol).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();

        var balance = Owner.Account.Equity;
        var priceStep = settings.Model.Opening.PriceStep;
        var marginLosePer = settings.Model.Opening.MarginLosePer;
        // Only PriceStep and MarginLosePer are taken from the exchange settings. The leverage
        // itself comes from CalculateMaxLeverage with environment false, so it is the
        // contract-count branch of that method.
        var leverage = CalculateMaxLeverage(symbol, balance, marginLosePer, false);
        // Values below 1 give null, which SetupPositionLeverageAsync reports as failure.
        if (leverage == null || leverage < 1M)
            return null;

        // Rounds down to two decimals: 1.787 becomes floor(178.7) × 0.01 = 1.78. That single value
        // then fills every leverage field below, so default, best, min and max all match.
        var result = new KucoinFuturesCrossLeverageResponse
        {
            CrossLeverage = Math.Floor((leverage ?? 0) * 100) * 0.01M,
            IsFixedModel = false,
            IsModelError = false,
            IsModelIncomplete = false,
            IsPriceLevelError = false,
            IsSymbolOrAccountError = false
        };

        result.Model.Fixed.DefaultLeverage = result.CrossLeverage;
        result.Model.Fixed.MaxLeverage = result.CrossLeverage;
        result.Model.Fixed.MinLeverage = result.CrossLeverage;
        result.Model.Fixed.Volume = balance;

        result.Model.Opening.DefaultLeverage = result.CrossLeverage;
        result.Model.Opening.Amount = result.CrossLeverage;
        result.Model.Opening.BestLeverage = result.CrossLeverage;
        result.Model.Opening.MarginLosePer = marginLosePer;
        result.Model.Opening.MarginMode = CalculateMarginMode(Owner.Settings);
        result.Model.Opening.MaxLeverage = result.CrossLeverage;
        result.Model.Opening.MinLeverage = result.CrossLeverage;
        result.Model.Opening.MinValue = 5;
        result.Model.Opening.Price0 = symbol.LastPrice ?? 0M;
        result.Model.Opening.PriceStep = priceStep;

        return result;
    }
    #endregion

    #region private methods

    private void HandlePositionStreamMessage(KucoinFuturesPositionMessage data)
    {
        // Messages for contracts that are not in the symbol storage are ignored.
        var symbol = Exchange.SymbolStorage[data.Contract, SymbolType.Future];
        if (symbol == null)
            return;

        // The ADL level is handled before the margin-mode check, so isolated positions still get
        // ADL updates. Leverage is stored only for cross mode, and only when the message carries a
        // value.
        HandleAdlRiskLevelChange(symbol, data);

        if (data.MarginMode == KucoinMarginMode.Isolated)
            return;

        if (data.CrossLeverage.HasValue)
            Owner.Account.AddOrUpdateLeverage(symbol, leverage: data.CrossLeverage.Value);
    }

    private void HandleAdlRiskLevelChange(
        Symbol symbol,
        KucoinFuturesPositionMessage message)
    {
        // A blank percentage leaves the current level in place instead of mapping it. Nothing is
        // published unless the mapped level actually differs from the stored one.
        if (string.IsNullOrWhiteSpace(message.AdlPercentage))
            return;

        var position = Owner.Account.GetPosition(symbol);
        if (position == null)
            return;

        var adlRiskLevel = KucoinOrderMapper.ToAdlRiskLevel(message.AdlPercentage);

        if (position.AdlRiskLevel == adlRiskLevel)
            return;

        position.AdlRiskLevel = adlRiskLevel;

        ProgramCore.BusService.SendMessage(
            this,
            typeof(IPositionListener),
            new PositionChangedMessage(position),
            symbol.GetHashCode()
        );
    }

    /// <summary>
    /// Rebuilds the ADL map from scratch, so symbols missing from the latest response drop out.
    /// Entries without an AdlPercentage are skipped, and when a symbol repeats, its first entry is
    /// kept. The caller must hold _savedPositionsLock.
    /// </summary>
    private void UpdateLastUsPartPositions(List<KucoinFuturesPosition> positions)
    {
        _savedPositions.Clear();
        foreach (var position in positions)
        {
            if (!position.AdlPercentage.HasValue)
                continue;

            _savedPositions.TryAdd(position.Symbol, position);
        }
    }

    /// <summary>
    /// Does the same rebuild-and-compare step as the polling loop, but for positions pushed through
    /// the topic. Both paths share _savedPositions, so whichever runs last decides its contents.
    /// </summary>
    private void DoPositionInfoUpdatedTopic(List<KucoinFuturesPosition> positions, IReadOnlyCollection<Position> currentPositions)
    {
        List<Position>? changedPositions = null;

        using (_savedPositionsLock.EnterScope())
        {
            UpdateLastUsPartPositions(positions);
            foreach (var position in currentPositions)
            {
                if (!_savedPositions.TryGetValue(position.Symbol.Name, out var futuresPosition))
                    continue;

                var adlRiskLevel = KucoinOrderMapper.ToAdlRiskLevel(futuresPosition.AdlPercentage);

                if (position.AdlRiskLevel == adlRiskLevel)
                    continue;

                position.AdlRiskLevel = adlRiskLevel;
                changedPositions ??= [];
                changedPositions.Add(position);
            }
        }

        if (changedPositions == null)
            return;

        foreach (var position in changedPositions)
            ProgramCore.BusService.SendMessage(
                this,
                typeof(IPositionListener),
                new PositionChangedMessage(position),
                position.Symbol.GetHashCode()
            );
    }

    [MustUseObject]
    private List<Position> GetOpenedPositions()
    {
        List<Position> currentPositions = [];
        foreach (var cachedPosition in Owner.Account.GetPositions())
        {
            if (cachedPosition.Symbol.Type != SymbolType.Future)
                continue;

            if (cachedPosition.IsClosed || cachedPosition.Quantity == 0)
                continue;

            currentPositions.Add(cachedPosition);
        }

        return currentPositions;
    }

    private void ReceivedPositionModeTopic()
    {
        // The balance flag is raised on every call, even when a refresh is already running.
        Interlocked.Exchange(ref _needToUpdateBalance, 1);

        // Only the caller that moves the flag from 0 to 1 starts a refresh. Any later call returns
        // while the flag is non-zero.
        if (Interlocked.CompareExchange(
                ref _isAccountsPositionsReadingInProgress,
                1,
                0) != 0)
            return;

        CancellationToken cancellationToken;
        // The current polling token is read under the polling lock, so the refresh is tied to
        // whichever source is active at that moment, or to None if there is no source.
        using (_accountPositionsPollingLock.EnterScope())
            cancellationToken = _positionsPollingCts?.Token ?? CancellationToken.None;

        Task.Run(() => UpdateAccountAsync(cancellationToken), cancellationToken);
    }

    [MustUseObject]
    private async Task UpdateAccountAsync(CancellationToken token)
    {
        // The refresh runs in a fixed order: assets, then positions with leverage, then open
        // orders, then stop orders. Restart checks sit between the stages, and any exception is
        // only logged, which ends the refresh at that point.
        try
        {
            var requestInfo = GetCommonRequestInfo();
            token.ThrowIfCancellationRequested();

            var accounts = await GetFuturesAccountAsync(requestInfo).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            Owner.Account.Append(accounts.Data.Select(KucoinAccountMapper.ToAsset));

            var positions = await GetPositionInfoAsync(requestInfo).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            List<Position> positionsToAppend = [];
            foreach (var position in positions.Data)
            {
                var symbol = Exchange.SymbolStorage[position.Symbol, SymbolType.Future];
                if (symbol == null)
                    continue;

                Position? cachedPosition = KucoinOrderMapper.ToPoisition(position, symbol);
                if (cachedPosition == null)
                    continue;

                // Leverage from the REST record is stored first. SetupPositionLeverageAsync then
                // replaces it with the locally computed value.
                Owner.Account.AddOrUpdateLeverage(symbol, leverage: Owner.Settings.MarginMode == MarginMode.Cross
                    ? position.CrossLeverage
                    : position.IsolatedLeverage);

                var positionFlag = await SetupPositionLeverageAsync(cachedPosition, _positionsPollingCts).ConfigureAwait(false);
                // A failed leverage setup aborts the whole refresh. Positions gathered so far are
                // not appended, because the append comes after the loop.
                if (!positionFlag)
                    throw new InitializeException();

                ThrowIfNeedRestartInitialize();
                positionsToAppend.Add(cachedPosition);
            }

            // Positions are appended in one batch, and only after every position has passed
            // leverage setup and the restart check.
            Owner.Account.Append(positionsToAppend);

            var allOpenOrders = await GetAllOpenOrdersAsync(requestInfo: requestInfo, token: token)
                .ConfigureAwait(false);
            foreach (var order in allOpenOrders)
            {
                var cOrder = KucoinOrderMapper.ToOrder(order, Exchange);
                if (cOrder == null)
                    continue;

                cOrder.ExchangeConnectionID = Owner.ID;
                Owner.Account.Append(cOrder);
            }

            ThrowIfNeedRestartInitialize();

            var allStopOrders = await GetAllStopOrdersAsync(requestInfo: requestInfo, token: token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            foreach (var order in allStopOrders)
            {
                var cOrder = KucoinOrderMapper.ToOrder(order, Exchange);
                if (cOrder == null)
                    continue;

                cOrder.ExchangeConnectionID = Owner.ID;
                Owner.Account.Append(cOrder);
            }

            ThrowIfNeedRestartInitialize();
        }
        catch (Exception e)
        {
            ProgramCore.LoggingService.Error(
                classType: GetType(),
                msg: $"[{Owner.Exchange.ToString()}] Error in {nameof(UpdateAccountAsync)}: {e.Message}",
                e: e
            );
        }
    }

    private async Task UpdateAllTargetMaxNotionalValueAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            SpinWait spinWait = new();
            // Waits for the connection, sleeping 50 ms while the state is Inactive and spinning
            // otherwise. Disposal ends the wait, and the method then returns without computing
            // anything.
            while (!IsConnected && !_disposed)
            {
                if (_connectionState == KucoinConnectionState.Inactive)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    continue;
                }

                spinWait.SpinOnce();
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (_disposed)
                return;

            using var watcher = Watcher.Acquire();
            watcher.Start();

            // The set joins the symbols of held positions with every cached symbol. The hash set
            // keeps each symbol's target computed only once.
            var symbols = Owner.Account.GetPositions().Select(static o => o.Symbol).Union(Exchange.SymbolStorage.GetCachedSymbols().Select(static i => i.Value)).ToHashSet();

            foreach (var symbol in symbols)
            {
                var targetMax = Owner.Account.CalculateTargetMaxNotionalValue(symbol);
                Owner.Account.UpdateTargetMaxNotionalValue(symbol, targetMax);
            }

            watcher.Stop();

            var elapsedMs = watcher.Elapsed.TotalMilliseconds;
            // Pads the work to at least one second: if the computation took 300 ms, it waits
            // another 700 ms. If it took a second or longer, there is no wait.
            var delayMs = 1000d - elapsedMs;
            if (delayMs > 0d)
                await Task.Delay(TimeSpan.FromMilliseconds(delayMs), cancellationToken).ConfigureAwait(false);

            spinWait = new();
            while (!_disposed)
            {
                if (_connectionState == KucoinConnectionState.Inactive)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    continue;
                }

                spinWait.SpinOnce();
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        catch (Exception e)
        {
            ProgramCore.LoggingService.Error(
                classType: GetType(),
                msg: $"[{Owner.Exchange.ToString()}] Error in {nameof(UpdateAllTargetMaxNotionalValueAsync)}.",
                e: e
            );
        }
    }

    private decimal? CalculateMaxLeverage(
        Symbol symbol,
        decimal balance,
        decimal marginLosePer,
        bool environment)
    {
        // The last tick price is preferred, with the ticker's last price as fallback. Having
        // neither, or a real price of zero or below, gives null.
        var lastValue = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (lastValue == null)
            return null;

        marginLosePer = marginLosePer < 0 ? 0 : marginLosePer;
        var price0 = symbol.GetRealPrice(lastValue.Value);
        if (price0 <= 0)
            return null;

        // Computes kCoef × ln(marginLosePer × balance / (kCoef × price0) + 1) in double. For
        // example, marginLosePer 0.5, balance 1000, kCoef 1 and price0 100 give x = 6 and a
        // maximum of about 1.7918.
        var kCoef = symbol.KCoef <= 0 ? 1 : symbol.KCoef;
        var x = (double)(marginLosePer * balance / (kCoef * price0) + 1);
        var maxLeverage = (decimal)Math.Max(
            0,
            (double)kCoef * Math.Log(Math.Max(1, x))
        );

        // A second value 0.2% lower is rounded to the contract size along with the original. The
        // two rounded results are then compared to decide how much to step back.
        var maxLeverage50 = maxLeverage * 0.998M;

        var contractValue = symbol.ContractValue;
        var safeContractSize = contractValue <= 0 ? 1 : contractValue ?? 1;
        // With contract size 0.01, 1.7918 rounds down to 1.79 and 1.7882 rounds down to 1.78. They
        // differ, so 1.78 is kept. When both round to the same non-zero value, one contract value
        // is subtracted instead: with size 1, both give 1, and the result is 0.
        var contractsFloat = Math.Floor(maxLeverage / safeContractSize) * safeContractSize;
        var contractsFloat50 = Math.Floor(maxLeverage50 / safeContractSize) * safeContractSize;
        decimal safeContractsFloat;
        if (contractsFloat == contractsFloat50)
        {
            if (contractsFloat == 0)
                safeContractsFloat = 0;
            else
                safeContractsFloat = contractsFloat - (contractValue ?? 0);
        }
        else
            safeContractsFloat = contractsFloat50;

        var contracts = safeContractsFloat;
        if (contracts < 0)
            contracts = 0;

        var calculatedSize = contracts * price0;

        // When risk tiers are cached, the notional is capped at the chosen tier's RiskLimitValue.
        // The first tier whose MaxLeverage is at least the balance is used, or the last tier if
        // none qualifies. With environment false, the capped notional is converted back by
        // dividing by price0.
        if (s_riskLimitCache.TryGetValue(symbol, out var riskTier) && riskTier.Tiers.Values.Count > 0)
        {
            var currentRiskTier = riskTier.Tiers.Values.FirstOrDefault(x => x.MaxLeverage >= balance)
                                  ?? riskTier.Tiers.Values.Last();

            var maxNotional = Math.Min(calculatedSize, currentRiskTier.RiskLimitValue);

            return environment ? maxNotional : maxNotional / price0;
        }

        return environment ? calculatedSize : contracts;
    }

    private void HandleAccountStreamMessage(KucoinFuturesAccountMessage data)
    {
        // The single asset is appended before the account is sent to the trading system, so
        // listeners receive the updated account. Each message gets a fresh guid as its key.
        Owner.Account.Append(new[] { KucoinAccountMapper.ToAsset(data) });

        ProgramCore.BusService.SendMessage(
            this,
            TradingCore.TradingSystem,
            Owner.Account,
            GuidUtility.GenerateNotCryptoQualityGuid()
        );
    }

    #endregion
}
