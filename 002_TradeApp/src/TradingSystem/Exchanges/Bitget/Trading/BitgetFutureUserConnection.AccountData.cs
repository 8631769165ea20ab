/*
 * Keeps a Bitget futures account in sync by pulling positions, balances, pending orders, ADL ranks
 * and risk tiers over REST and merging them into Owner.Account. The account-wide reads query the
 * USDT and USDC product types one after the other and join the results. Position loads run as one
 * background task at a time, guarded by _backgroundLoadLock. Balance snapshots use an Interlocked
 * running flag plus a lock-protected token source, so at most one snapshot runs and
 * StopBalanceSnapshot can cancel it. ADL ranks are matched to positions by symbol and side, and
 * changed levels are published to position listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using MessagePack;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
{
    /// <summary>
    /// Serializes swaps of the position-load task and its token source, and of the balance-snapshot
    /// token source; TryRunBalanceSnapshot and StopBalanceSnapshot both take it.
    /// </summary>
    private readonly Lock _backgroundLoadLock = new();
    private Task _positionsLoadTask;
    private CancellationTokenSource _positionsLoadTokenSource;
    /// <summary>
    /// When true, CheckRestartInitialization throws RestartInitializeException.
    /// </summary>
    private bool _needRestartInitialization;
    /// <summary>
    /// Stored as an int so it can be set with Interlocked.Exchange: TryRunBalanceSnapshot sets it
    /// to 1 and StopBalanceSnapshot sets it to 0.
    /// </summary>
    private int _isBalanceSnapshotRequested;
    /// <summary>
    /// 0 means idle and 1 means running. TryRunBalanceSnapshot claims it with CompareExchange, and
    /// the finally block of RunBalanceSnapshot always releases it.
    /// </summary>
    private int _isBalanceSnapshotRunning;
    private CancellationTokenSource _balanceSnapshotTokenSource;

    /// <summary>
    /// Returns null when no map is given, when there is no entry for the position's symbol and
    /// side, or when the entry has no rank. Otherwise the raw rank is passed through
    /// NormalizeAdlRiskLevel.
    /// </summary>
    private static byte? GetAdlRiskLevelOrNull(Dictionary<string, BitgetPositionAdlRank> adlRanksByPosition, Position position)
    {
        if (adlRanksByPosition == null)
        {
            return null;
        }

        // The side comes from the sign of the quantity, so a zero quantity counts as long.
        var positionSide = position.Quantity < 0
            ? BitgetPositionSide.@short
            : BitgetPositionSide.@long;
        var key = GetAdlRankKey(position.Symbol.Name, positionSide);
        if (!adlRanksByPosition.TryGetValue(key, out var adlRank) || !adlRank.Rank.HasValue)
        {
            return null;
        }

        return NormalizeAdlRiskLevel(adlRank.Rank.Value);
    }

    /// <summary>
    /// A BTCUSDT short gives the key "BTCUSDT:short", using the enum member name as the side text.
    /// </summary>
    private static string GetAdlRankKey(string symbol, BitgetPositionSide positionSide)
    {
        return $"{symbol}:{positionSide}";
    }

    /// <summary>
    /// Returns a quote-currency value for buys and a base quantity for sells, or null when the
    /// symbol has neither a tick nor a ticker price. For example, balance 100, leverage 10, taker
    /// fee 0.0006 and price 50000 give feeRate 1.0114 and a raw size of about 0.01977. Flooring to
    /// step 0.001 gives 0.019, which is worth 950. A buy therefore returns 950 and a sell returns
    /// 0.019, unless a risk tier caps the value.
    /// </summary>
    private static decimal? GetMaxMarketOrderSizeCore(Symbol symbol, decimal leverage, decimal availableBalance, bool isBuy)
    {
        var lastPrice = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (lastPrice == null)
        {
            return null;
        }

        //цена без множителя
        var price = symbol.GetRealPrice(lastPrice.Value);

        // A negative available balance is clamped to zero, so the result is zero instead of a
        // negative size.
        availableBalance = availableBalance < 0 ? 0 : availableBalance;
        // Takes the taker fee on both sides of the trade, scaled by leverage, out of the usable
        // balance.
        var feeRate = new decimal(2) * symbol.TakerFeeRate * leverage + (1 - symbol.TakerFeeRate);
        var rawOrderSize = availableBalance * leverage / feeRate / price;
        // The quantity is floored to a whole number of steps and then converted back into a
        // notional value by multiplying by the price.
        var orderSize = Math.Floor(rawOrderSize / symbol.StepSize) * symbol.StepSize * price;

        if (RiskLimitBySymbol.TryGetValue(symbol, out var cacheItem) && cacheItem.Tiers.Values.Count > 0)
        {
            // Uses the first tier in enumeration order whose MaxLeverage covers the requested
            // leverage. If none does, it falls back to the last tier, and that tier's
            // RiskLimitValue caps the notional.
            var tier = cacheItem.Tiers.Values.FirstOrDefault(t => t.MaxLeverage >= leverage) ?? cacheItem.Tiers.Values.Last();
            var riskLimit = Math.Min(orderSize, tier.RiskLimitValue);
            return isBuy ? riskLimit : riskLimit / price;
        }

        return isBuy ? orderSize : orderSize / price;
    }

    /// <summary>
    /// If a load is still running, the call returns without starting another. The task is not
    /// awaited here, so any exception from LoadDataTask stays inside _positionsLoadTask.
    /// </summary>
    private void LoadPositions()
    {
        lock (_backgroundLoadLock)
        {
            // Only a task that exists and has not finished matches this check, because a null task
            // yields null, which is not equal to false.
            if (_positionsLoadTask?.IsCompleted == false)
            {
                return; // Reconnection already pending, wait
            }

            // The old token source can be disposed safely here because its task has already
            // completed.
            _positionsLoadTokenSource?.Dispose();
            _positionsLoadTokenSource = new CancellationTokenSource();
            _positionsLoadTask = LoadDataTask(_positionsLoadTokenSource.Token);
        }
    }

    /// <summary>
    /// USDT positions are loaded first and USDC positions second. If either request throws, the
    /// exception propagates and no partial list is returned.
    /// </summary>
    private async Task<List<BitgetPosition>> GetPositions(CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadDataAsync(async cts =>
        {
            // No-symbol all-position reads across BOTH USDT and USDC margin accounts.
            var usdtPositions = await GetPositions(BitgetSymbolType.USDT_FUTURES, cts);
            var usdcPositions = await GetPositions(BitgetSymbolType.USDC_FUTURES, cts);
            var positions = new List<BitgetPosition>(usdtPositions.Length + usdcPositions.Length);
            positions.AddRange(usdtPositions);
            positions.AddRange(usdcPositions);

            return positions;
        }, cancellationTokenSource);
    }

    /// <summary>
    /// Every product type other than USDC_FUTURES is sent with marginCoin USDT. A null Data field
    /// becomes an empty array.
    /// </summary>
    private async Task<BitgetPosition[]> GetPositions(BitgetSymbolType productType,
        CancellationTokenSource cancellationTokenSource = null)
    {
        var positions = await LoadDataAsync(async cts =>
        {
            var query = new Dictionary<string, object>
            {
                { "productType", productType.GetEnumMemberValue() },
                { "marginCoin", productType == BitgetSymbolType.USDC_FUTURES ? "USDC" : "USDT" }
            };
            // A null token source falls back to CancellationToken.None, so the request cannot be
            // cancelled.
            return (await RestService.SendSignedAsync<BitgetRestResponse<BitgetPosition[]>>("/api/v2/mix/position/all-position", HttpMethod.Get, SyncDateTime, 45000, cts?.Token ?? CancellationToken.None, query: query)).Data;
        }, cancellationTokenSource);

        return positions ?? Array.Empty<BitgetPosition>();
    }

    /// <summary>
    /// Follows the same two-account pattern as GetPositions, but the per-type request sends only
    /// productType.
    /// </summary>
    private async Task<List<BitgetPositionAdlRank>> GetAdlRanks(CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadDataAsync(async cts =>
        {
            var usdtRanks = await GetAdlRanks(BitgetSymbolType.USDT_FUTURES, cts);
            var usdcRanks = await GetAdlRanks(BitgetSymbolType.USDC_FUTURES, cts);
            var ranks = new List<BitgetPositionAdlRank>(usdtRanks.Length + usdcRanks.Length);
            ranks.AddRange(usdtRanks);
            ranks.AddRange(usdcRanks);

            return ranks;
        }, cancellationTokenSource);
    }

    private async Task<BitgetPositionAdlRank[]> GetAdlRanks(BitgetSymbolType productType,
        CancellationTokenSource cancellationTokenSource = null)
    {
        // A null Data field becomes an empty array, so callers never get null.
        var ranks = await LoadDataAsync(async cts =>
        {
            var query = new Dictionary<string, object>
            {
                { "productType", productType.GetEnumMemberValue() }
            };
            return (await RestService.SendSignedAsync<BitgetRestResponse<BitgetPositionAdlRank[]>>("/api/v2/mix/position/adlRank", HttpMethod.Get, SyncDateTime, 45000, cts?.Token ?? CancellationToken.None, query: query)).Data;
        }, cancellationTokenSource);

        return ranks ?? Array.Empty<BitgetPositionAdlRank>();
    }

    /// <summary>
    /// The combined list holds USDT accounts first and then USDC accounts; both requests share the
    /// same token source.
    /// </summary>
    private async Task<List<BitgetFuturesAccount>> GetAccounts(CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadDataAsync(async cts =>
        {
            // Bitget has separate margin accounts: USDT-FUTURES settles in USDT,
            // USDC-FUTURES settles in USDC. GET /api/v2/mix/account/accounts is
            // per-productType, so query both margin accounts.
            var usdtAccounts = await GetAccounts(BitgetSymbolType.USDT_FUTURES, cts);
            var usdcAccounts = await GetAccounts(BitgetSymbolType.USDC_FUTURES, cts);
            var accounts = new List<BitgetFuturesAccount>(usdtAccounts.Length + usdcAccounts.Length);
            accounts.AddRange(usdtAccounts);
            accounts.AddRange(usdcAccounts);

            return accounts;
        }, cancellationTokenSource);
    }

    private async Task<BitgetFuturesAccount[]> GetAccounts(BitgetSymbolType productType,
        CancellationTokenSource cancellationTokenSource = null)
    {
        var accounts = await LoadDataAsync(async cts =>
        {
            var query = new Dictionary<string, object>
            {
                { "productType", productType.GetEnumMemberValue() }
            };
            return (await RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesAccount[]>>("/api/v2/mix/account/accounts", HttpMethod.Get, SyncDateTime, 45000, cts?.Token ?? CancellationToken.None, query: query)).Data;
        }, cancellationTokenSource);

        return accounts ?? Array.Empty<BitgetFuturesAccount>();
    }

    /// <summary>
    /// Reads the account for a single symbol. productType and marginCoin are derived from the
    /// symbol type and quote asset, and Data is returned as received, so it may be null.
    /// </summary>
    private async Task<BitgetFuturesAccountBySymbol> GetAccount(Symbol symbol, CancellationToken cancellationToken)
    {
        var parameters = new Dictionary<string, object>
        {
            { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) },
            { "symbol", symbol.Name },
            { "marginCoin", BitgetEnumConverters.ConvertToMarginCoin(symbol.Type, symbol.QuoteAsset) }
        };

        return (await RestService.SendSignedAsync<BitgetRestResponse<BitgetFuturesAccountBySymbol>>("/api/v2/mix/account/account", HttpMethod.Get, SyncDateTime, 45000, cancellationToken, query: parameters)).Data;
    }

    /// <summary>
    /// The USDT orders come first in the combined list, followed by the USDC orders.
    /// </summary>
    private async Task<List<BitgetFuturesOrder>> GetOpenOrders(CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadDataAsync(async cts =>
        {
            var usdtOrders = await GetOrders(BitgetSymbolType.USDT_FUTURES, cts);
            var usdcOrders = await GetOrders(BitgetSymbolType.USDC_FUTURES, cts);
            var orders = new List<BitgetFuturesOrder>(usdtOrders.Count + usdcOrders.Count);
            orders.AddRange(usdtOrders);
            orders.AddRange(usdcOrders);

            return orders;
        }, cancellationTokenSource);
    }

    private async Task<List<BitgetFuturesOrder>> GetOrders(BitgetSymbolType productType,
        CancellationTokenSource cancellationTokenSource = null)
    {
        var orders = await LoadDataAsync(async cts =>
        {
            var query = new Dictionary<string, object>
            {
                { "productType", productType.GetEnumMemberValue() },
                { "marginCoin", productType == BitgetSymbolType.USDC_FUTURES ? "USDC" : "USDT" }
            };
            return (await RestService.SendSignedAsync<BitgetRestResponse<List<BitgetFuturesOrder>>>("/api/v2/mix/order/orders-pending", HttpMethod.Get, SyncDateTime, 45000, cts?.Token ?? CancellationToken.None, query: query)).Data;
        }, cancellationTokenSource);

        // Each product type's request returns only that margin account's pending orders.
        return orders ?? new List<BitgetFuturesOrder>();
    }

    /// <summary>
    /// Sends the query as a JSON POST body and uses the caller's token source directly; the lambda
    /// argument is ignored. Unlike the other readers, it returns Data unchanged, so the result may
    /// be null.
    /// </summary>
    private async Task<List<BitgetFuturesOrder>> GetHistoryOrders(string url, Dictionary<string, object> query, CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadDataAsync(async _ => (await RestService.SendSignedAsync<BitgetRestResponse<List<BitgetFuturesOrder>>>(url, HttpMethod.Post, SyncDateTime, 45000,
            cancellationTokenSource?.Token ?? CancellationToken.None, content: Newtonsoft.Json.JsonConvert.SerializeObject(query))).Data);
    }

    /// <summary>
    /// Each Bitget position is mapped to a Position and the whole batch is merged with one Append.
    /// Positions the mapper turns into null are dropped as well.
    /// </summary>
    private async Task LoadDataTask(CancellationToken token)
    {
        // The linked source only wraps the incoming token and is disposed when the load finishes.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        var positions = await GetPositions(cancellationTokenSource);
        var list = new List<Position>(positions.Count);
        foreach (var item in positions)
        {
            // Positions on symbols not in the future symbol storage are skipped.
            var symbol = Exchange.SymbolStorage[item.Symbol, SymbolType.Future];
            var position = symbol is null ? null : BitgetOrderMapper.ToPosition(item, symbol);
            if (position is not null)
                list.Add(position);
        }

        Owner.Account.Append(list);
    }

    /// <summary>
    /// Passes the source straight to the loader, so nested Get calls share one token source and one
    /// cancellation.
    /// </summary>
    private async Task<T> LoadDataAsync<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource cancellationTokenSource = null)
    {
        return await loadFunc(cancellationTokenSource);
    }

    private void CheckRestartInitialization()
    {
        if (_needRestartInitialization)
        {
            throw new RestartInitializeException();
        }
    }

    /// <summary>
    /// Messages without a leverage value, or for symbols missing from future storage, are skipped.
    /// The rest are recorded as user-set leverage with no side-specific values.
    /// </summary>
    private void LoadLeveragesFromPositions(BitgetFuturesPositionMessage[] positionMessages)
    {
        foreach (var positionMessage in positionMessages)
        {
            if (positionMessage.Leverage == null)
            {
                continue;
            }

            var symbol = Exchange.SymbolStorage[positionMessage.Symbol, SymbolType.Future];
            if (symbol != null)
            {
                Owner.Account.AddOrUpdateLeverage(symbol, null, null, positionMessage.Leverage.Value, false,
                    LeverageSetupType.User);
            }
        }
    }

    /// <summary>
    /// Sets the requested flag first. Then the CompareExchange lets only one caller start a
    /// snapshot; any later caller returns while one is running.
    /// </summary>
    private void TryRunBalanceSnapshot()
    {
        Interlocked.Exchange(ref _isBalanceSnapshotRequested, 1);
        if (Interlocked.CompareExchange(ref _isBalanceSnapshotRunning, 1, 0) != 0)
        {
            return;
        }

        CancellationToken token;
        using (_backgroundLoadLock.EnterScope())
        {
            var existingTokenSource = _balanceSnapshotTokenSource;
            // A token source that is still live is reused. A new one is created only after a stop
            // or a cancellation.
            if (existingTokenSource == null || existingTokenSource.IsCancellationRequested)
            {
                _balanceSnapshotTokenSource?.Dispose();
                _balanceSnapshotTokenSource = new CancellationTokenSource();
            }

            token = _balanceSnapshotTokenSource.Token;
        }

        // Started without awaiting. RunBalanceSnapshot catches every exception, so nothing escapes
        // this discarded task.
        _ = RunBalanceSnapshot(token);
    }

    /// <summary>
    /// The source is detached under the lock but cancelled and disposed outside it. Setting the
    /// field to null makes the next TryRunBalanceSnapshot create a fresh source.
    /// </summary>
    private void StopBalanceSnapshot()
    {
        CancellationTokenSource cancellationTokenSource;
        using (_backgroundLoadLock.EnterScope())
        {
            cancellationTokenSource = _balanceSnapshotTokenSource;
            _balanceSnapshotTokenSource = null;
        }

        Interlocked.Exchange(ref _isBalanceSnapshotRequested, 0);
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
    }

    /// <summary>
    /// Cancellation caused by its own token is ignored quietly, while other failures are logged.
    /// The running flag is cleared in every case.
    /// </summary>
    private async Task RunBalanceSnapshot(CancellationToken token)
    {
        try
        {
            await TryLoadBalanceSnapshot(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
        finally
        {
            Interlocked.Exchange(ref _isBalanceSnapshotRunning, 0);
        }
    }

    /// <summary>
    /// Returns true once the balances from both margin accounts have been mapped to assets and
    /// merged into the account.
    /// </summary>
    private async Task<bool> TryLoadBalanceSnapshot(CancellationToken token)
    {
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        var accounts = await GetAccounts(cancellationTokenSource);

        if (accounts == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title });
            return false;
        }

        Owner.Account.Append(accounts.Select(item => BitgetAccountMapper.ToAsset(item)));
        return true;
    }

    /// <summary>
    /// Returns true only when every position found an ADL rank, and an empty collection returns
    /// true. A position with no rank has its level cleared to null. A PositionChangedMessage is
    /// sent only when the level actually changes, keyed by the symbol's hash code.
    /// </summary>
    private bool UpdateAdlRiskLevelAndReportResult(IEnumerable<BitgetPositionAdlRank> adlRanks, IReadOnlyCollection<Position> positionsToUpdate)
    {
        var adlRanksByPosition = GetAdlRanksByPosition(adlRanks);
        var needsUpdatedAdlData = false;
        foreach (var position in positionsToUpdate)
        {
            var adlRiskLevel = GetAdlRiskLevelOrNull(adlRanksByPosition, position);
            if (adlRiskLevel == null)
            {
                needsUpdatedAdlData = true;
            }

            if (Nullable.Equals(position.AdlRiskLevel, adlRiskLevel))
            {
                continue;
            }

            position.AdlRiskLevel = adlRiskLevel;
            BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), position.Symbol.GetHashCode());
        }

        return !needsUpdatedAdlData;
    }

    /// <summary>
    /// Takes a snapshot list of the positions that already hold an ADL level, so later changes to
    /// the account do not affect the loop.
    /// </summary>
    private List<Position> GetPositionsWithLoadedAdlData()
    {
        return Owner.Account.GetPositions()
            .Where(position => position.AdlRiskLevel != null)
            .ToList();
    }

    /// <summary>
    /// Reads the leverage tiers for the symbol from a public, unsigned market endpoint. A null Data
    /// field becomes an empty array.
    /// </summary>
    private async Task<BitgetFuturesRiskTier[]> GetRiskLimitsForSymbol(Symbol symbol, string marginCoin, CancellationTokenSource cancellationTokenSource = null)
    {
        var query = new Dictionary<string, object>
        {
            {"symbol", symbol.Name},
            {"productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset)}
        };

        var tiers = (await RestService.SendPublicAsync<BitgetRestResponse<BitgetFuturesRiskTier[]>>("/api/v2/mix/market/query-position-lever", HttpMethod.Get, cancellationTokenSource?.Token ?? CancellationToken.None, query)).Data;
        return tiers ?? Array.Empty<BitgetFuturesRiskTier>();
    }

    /// <summary>
    /// Merges the pushed balances and then sends the whole account to the trading system with a
    /// fresh GUID key.
    /// </summary>
    private void HandleFuturesBalance(BitgetFuturesAccountMessage[] accountMessages)
    {
        // Append merges the pushed balances into the account, as the REST snapshot does.
        Owner.Account.Append(accountMessages.Select(message => BitgetAccountMapper.ToAsset(message)));
        BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// A listing change for a symbol removes it from the leverage-update target set.
    /// </summary>
    private void OnSymbolListUpdated(object sender, ListingEventArgs args)
    {
        _leveragesUpdateTargetSymbols.TryRemove(args.Symbol, out _);
    }
}
