/*
 * Handles the perpetual-futures side of a user's Hyperliquid connection: setting cross leverage
 * with a signed "/exchange" request, sizing orders from the quote asset's futures balance, and
 * loading account state. Initialization clears the futures account, loads clearinghouse state for
 * each name from GetDexNames plus the open orders, then appends assets, orders, leverages and
 * positions in that order. Each position is rebuilt by netting the symbol's trades until its
 * quantity reaches zero. The NeedRestartInitialize flag is checked between stages, and while it is
 * set the whole load runs again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using ProgramCore = TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;

internal sealed class HyperliquidFuturesUserConnection : HyperliquidBaseUserConnection {
    public HyperliquidFuturesUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
        : base(owner, handler) { }

    public override SymbolType SymbolType => SymbolType.Future;

    /// <summary>
    /// Uses AvailableBalance rather than TotalBalance, and returns null when the account has no
    /// futures asset for the quote currency. The result is a notional when OrdersInDollars is set,
    /// otherwise a quantity in units.
    /// </summary>
    public override decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) {
        var available = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.AvailableBalance;
        if (available == null) {
            return null;
        }
        return GetMaxPurchasing(symbol, targetLeverage, available.Value, ProgramCore.ConfigManager.DOM.OrdersInDollars);
    }

    public override async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null) {
        try {
            // Marks the symbol as pending while the request is outstanding; both catch blocks
            // remove it too, so a failure does not leave it marked.
            WaitedLeverages.Add(symbol);
            // The leverage arrives as an object and is turned into an invariant-culture string
            // before parsing, so 10 and "10" both give 10; a fractional value such as 2.5 throws
            // FormatException, which the general catch logs.
            int value = int.Parse(Convert.ToString(leverage, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
            // Always asks for cross margin, addressing the asset by symbol.Index.
            var action = new Dictionary<string, object> {
                ["type"] = "updateLeverage",
                ["asset"] = symbol.Index,
                ["isCross"] = true,
                ["leverage"] = value,
            };
            var request = new Dictionary<string, object> {
                ["action"] = action,
            };
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The 15-second timeout applies only when the caller passes no token; a caller token
            // replaces it entirely.
            var token = cancellationTokenSource?.Token ?? timeoutCts.Token;
            var response = await RestService!
                .SendSignedAsync<HyperliquidRestResponse<object>>("/exchange", HttpMethod.Post, SyncDateTime, 45_000, token, request)
                .ConfigureAwait(false);
            // Remove's result, whether the symbol was still pending, is passed on to
            // AddOrUpdateLeverage.
            var result = WaitedLeverages.Remove(symbol);
            var message = response.Message?.ToString();
            // Any status other than "ok" becomes a DefaultRestException with code -1, so API
            // rejections go through the same handling as REST failures in the first catch.
            if (string.Equals(response.Status, "ok", StringComparison.Ordinal)) {
                Owner.Account.AddOrUpdateLeverage(symbol, null, null, value, result, LeverageSetupType.User);
            } else {
                throw new DefaultRestException(message) { ApiException = new DefaultApiException(message!, -1) };
            }
            return true;
        } catch (DefaultRestException ex) {
            WaitedLeverages.Remove(symbol);
            ex.ProcessException(ExchangeType, SymbolType, this, string.Empty, symbol);
            return false;
        } catch (Exception ex) {
            WaitedLeverages.Remove(symbol);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, ex }, ex);
            return false;
        }
    }

    /// <summary>
    /// Unlike GetMaxPositionByLeverage, this uses TotalBalance and forces withoutLeverage, so the
    /// result is always balance × leverage, never units. A null leverage, a missing asset or no
    /// price gives null.
    /// </summary>
    public override decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage) {
        if (leverage is null) {
            return null;
        }
        var available = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.TotalBalance;
        if (available == null) {
            return null;
        }
        return GetMaxPurchasing(symbol, leverage.Value, available.Value, true);
    }

    /// <summary>
    /// Refreshes assets only, not orders or positions, then publishes the account on the bus. It
    /// returns false when states could not be loaded, for example when the REST service is missing
    /// or disposed.
    /// </summary>
    public override async Task<bool> UpdateAssetsAsync() {
        var states = await LoadAccountStatesAsync().ConfigureAwait(false);
        if (states == null) {
            return false;
        }
        var assets = new List<Asset>();
        foreach (var state in states) {
            var asset = HyperliquidAccountMapper.ToAsset(state);
            // Mid prices become ValueInUsd only when known; otherwise the mapped value is kept.
            if (AssetsMidsPrices.TryGetValue(asset.Name, out var price)) {
                asset.ValueInUsd = price;
            }
            assets.Add(asset);
        }
        Owner.Account.Append(assets);
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        return true;
    }

    protected override async Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null) {
        IsInitializing = true;
        var result = true;
        try {
            // Each pass clears the flag and the futures account first. RestartInitializeException
            // is swallowed so the while condition alone decides whether another full pass runs.
            do {
                NeedRestartInitialize = false;
                Owner.Account.ClearAccount(SymbolType);
                try {
                    var perpStates = await LoadSafeAsync(LoadAccountStatesAsync, cancellationTokenSource).ConfigureAwait(false);
                    var orders = await LoadSafeAsync(LoadOpenOrdersAsync, cancellationTokenSource).ConfigureAwait(false);
                    await UpdateFuturesDataAsync(perpStates!, orders!, cancellationTokenSource).ConfigureAwait(false);
                } catch (RestartInitializeException) {
                    // Ignore it
                }
            } while (NeedRestartInitialize);
        } catch (InitializeException) {
            // An InitializeException, such as the one thrown when a position's trades cannot be
            // loaded, ends the loop and reports failure.
            result = false;
        } finally {
            // Runs even when an unexpected exception escapes, so IsInitializing is never left set.
            IsInitializing = false;
        }
        return result;
    }

    private async Task UpdateFuturesDataAsync(IEnumerable<HyperliquidAccountInfo> accounts,
        IEnumerable<HyperliquidOrder> openOrders, CancellationTokenSource? cancellationTokenSource = null) {
        var positions = new List<HyperliuqidPositionsInfo>();
        var assets = new List<Asset>();
        foreach (var account in accounts) {
            var asset = HyperliquidAccountMapper.ToAsset(account);
            if (AssetsMidsPrices.TryGetValue(asset.Name, out var price)) {
                asset.ValueInUsd = price;
            }
            assets.Add(asset);
            positions.AddRange(account.Positions);
        }
        // Assets are appended before orders and positions. The restart checks between stages stop
        // an outdated pass before it writes more.
        Owner.Account.Append(assets);
        ThrowIfNeedRestartInitialize();
        foreach (var item in openOrders) {
            var order = HyperliquidOrderMapper.ToOrder(item, Exchange, SymbolType);
            // Orders the mapper cannot convert are skipped.
            if (order != null) {
                order.ExchangeConnectionID = Owner.ID;
                Owner.Account.Append(order);
            }
        }
        ThrowIfNeedRestartInitialize();
        var parsedPositions = new List<Position>();
        foreach (var item in positions) {
            if (item.PositionData == null) {
                continue;
            }
            // A position whose symbol is missing from futures storage is skipped entirely, not
            // only its leverage. Positions without leverage data still go on to mapping.
            if (item.PositionData.Leverage != null) {
                var sym = Exchange.SymbolStorage[item.PositionData.Symbol, SymbolType.Future];
                if (sym == null) {
                    continue;
                }
                Owner.Account.AddOrUpdateLeverage(sym, null, null, item.PositionData.Leverage.CurrentLeverage, false, LeverageSetupType.User);
            }
            var pos = HyperliquidOrderMapper.ToPosition(item.PositionData, Exchange);
            if (pos != null) {
                // A false result means the trade history could not be loaded, which aborts the
                // whole initialization.
                if (!await RestorePositionTradesAsync(pos).ConfigureAwait(false)) {
                    throw new InitializeException();
                }
                ThrowIfNeedRestartInitialize();
                parsedPositions.Add(pos);
            }
        }
        Owner.Account.Append(parsedPositions);
    }

    /// <summary>
    /// Walks the loaded trades, subtracting buys and adding sells, until the quantity nets to zero.
    /// For example, a long of 3 with buys of 1 and 2 gives 3 − 1 − 2 = 0, and a short of −2 with a
    /// sell of 2 gives −2 + 2 = 0.
    /// </summary>
    private async Task<bool> RestorePositionTradesAsync(Position position) {
        var symbol = position.Symbol;
        var quantity = position.Quantity;
        var trades = new List<Trade>();
        var userTrades = await LoadSymbolTradesAsync(symbol).ConfigureAwait(false);
        if (userTrades == null) {
            return false;
        }
        foreach (var userTrade in userTrades) {
            var trade = HyperliquidTradeMapper.ToTrade(userTrade, Exchange);
            if (trade == null) {
                // The first trade that cannot be mapped ends the scan instead of being skipped.
                break;
            }
            if (Equals(trade.Symbol, position.Symbol)) {
                trades.Add(trade);
                var sign = trade.Side == OrderSide.Sell ? -1 : 1;
                quantity -= trade.Quantity * sign;
                if (quantity == 0) {
                    break;
                }
            }
        }
        if (quantity == 0) {
            // The matched trades are replayed in reverse of their loaded order onto a position
            // reset to zero quantity and PnL, so AddTrade rebuilds it.
            trades.Reverse();
            position.Quantity = 0;
            position.UnrealizedPnl = 0m;
            foreach (var trade in trades) {
                position.AddTrade(trade);
            }
            return true;
        }
        // When the trades never net to zero, the position is restored manually and the failure is
        // logged, but the method still returns true; false comes only from a failed trade load.
        position.RestorePositionManually();
        ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, new object[] { symbol.Name }, null);
        return true;
    }

    private async Task<List<HyperliquidAccountInfo>?> LoadAccountStatesAsync(CancellationTokenSource? cancellationTokenSource = null) {
        // Returns null without any request when the REST service is missing or disposed.
        if (RestService?.IsDisposed ?? true) {
            return null;
        }
        try {
            var states = new List<HyperliquidAccountInfo>();
            // Sends one clearinghouseState request per dex in parallel. Each request catches its
            // own errors and yields null, so one failing dex is dropped and the rest are still
            // returned.
            var results = await Task.WhenAll(GetDexNames()!
                    .Select(dex => GetDexAccountStateAsync(dex, cancellationTokenSource))
                    .ToArray()).ConfigureAwait(false);
            foreach (var state in results) {
                if (state != null) {
                    states.Add(state);
                }
            }
            return states;
        } catch (DefaultRestException ex) {
            ex.ProcessException(ExchangeType, SymbolType, this);
        } catch (Exception ex) {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
        return null;
    }

    private async Task<HyperliquidAccountInfo?> GetDexAccountStateAsync(string dexName, CancellationTokenSource? cancellationTokenSource = null) {
        if (RestService?.IsDisposed ?? true) {
            return null;
        }
        try {
            var request = new Dictionary<string, object?> {
                ["type"] = "clearinghouseState",
                ["dex"] = string.IsNullOrWhiteSpace(dexName) ? null : dexName,
            };
            // With no caller token, default is used, so this request has no local timeout.
            return await RestService.SendAddressedAsync<HyperliquidAccountInfo>("/info", HttpMethod.Post, SyncDateTime, 45_000, cancellationTokenSource?.Token ?? default, request!).ConfigureAwait(false);
        } catch (DefaultRestException ex) {
            ex.ProcessException(ExchangeType, SymbolType, this);
        } catch (Exception ex) {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
        return null;
    }

    /// <summary>
    /// Returns the notional (balance × leverage) when OrdersInDollars or withoutLeverage is set, otherwise a quantity
    /// in units. For example, balance 100 at leverage 5 gives 500. At price 25 that is 20 units.
    /// </summary>
    private static decimal? GetMaxPurchasing(Symbol symbol, decimal leverage, decimal balance, bool withoutLeverage = false) {
        // Prefers the last tick's price and falls back to the ticker's last price; with neither,
        // there is nothing to size against.
        var tickTick = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (tickTick == null) {
            return null;
        }
        var price = symbol.GetRealPrice(tickTick.Value);
        var number = balance * leverage;
        var value = number / price;
        // The global OrdersInDollars setting gives the notional even when the caller passes
        // withoutLeverage false.
        return withoutLeverage || ProgramCore.ConfigManager.DOM.OrdersInDollars ? number : value;
    }
}
