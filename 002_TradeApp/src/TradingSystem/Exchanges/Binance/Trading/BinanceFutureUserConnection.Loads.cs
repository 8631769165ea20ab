/*
 * Loads Binance futures account state over signed REST calls for this user connection: open algo
 * orders, open orders, API key permissions, leverage brackets and trade history. Each loader first
 * checks that the shared _restService exists and is not disposed, then bounds its request with a
 * 120-second cancellation, linked to the caller's token source when one is given. Failures do not
 * propagate: REST errors go to ProcessException, others are logged, and the method returns null,
 * false or Unknown. LoadRequired wraps a loader during initialization, turning a null result into
 * InitializeException and otherwise advancing progress. LoadLeverageBracket rebuilds the shared
 * _riskTiers map under _riskTiersLock.
 */
#region --- Using ---

using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using TradeAsset = TradeApp.Models.TradingSystem.Asset;
using IntEnums = Braroro.Enums;
using Order = TradeApp.Models.TradingSystem.Order;

// ReSharper disable InconsistentNaming

#endregion

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading {
    internal partial class BinanceFutureUserConnection {
        // ----------------------------------------------------------------------------------------------------
        #region REST API

        // ---------------

        private async Task<Models.TradingSystem.Exchanges.Binance.REST.Futures.BinanceFuturesAlgoOrder[]> LoadOpenAlgoOrders(CancellationTokenSource cancellationTokenSource) {
            try {
                // The condition is true both when _restService is null (null != false) and when it
                // is disposed, so only a live service reaches the request.
                if (_restService?.IsDisposed != false) {
                    ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.LoadOpenAlgoOrders");
                    return null;
                }

                if (cancellationTokenSource != null) {
                    // The linked source cancels when either the caller's token fires or 120
                    // seconds pass; the using disposes it after the awaited request completes.
                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                    linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
                    return await _restService.SendSignedAsync<Models.TradingSystem.Exchanges.Binance.REST.Futures.BinanceFuturesAlgoOrder[]>("/fapi/v1/openAlgoOrders", HttpMethod.Get, SyncDateTime, 45_000, linkedTokenSource.Token).ConfigureAwait(false);
                }

                // With no caller source, a private source still caps the request at 120 seconds.
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(120));
                return await _restService.SendSignedAsync<Models.TradingSystem.Exchanges.Binance.REST.Futures.BinanceFuturesAlgoOrder[]>("/fapi/v1/openAlgoOrders", HttpMethod.Get, SyncDateTime, 45_000, cts.Token).ConfigureAwait(false);
            }
            catch (DefaultRestException ex) {
                // REST-level errors are handed to ProcessException together with this connection;
                // execution then falls through to return null.
                ex.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception exception) {
                // Any other exception is logged with the owner type, symbol type and settings
                // title rather than rethrown.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }

            // Null is the failure signal that LoadRequired converts into InitializeException.
            return null;
        }

        // ---------------

        private async Task<BinanceFuturesOrder[]> LoadOpenOrders(CancellationTokenSource cancellationTokenSource) {
            // Uses the same guard, timeout and error handling as LoadOpenAlgoOrders, but against
            // the regular open orders endpoint.
            try {
                if (_restService?.IsDisposed != false) {
                    ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.LoadOpenOrders");
                    return null;
                }

                if (cancellationTokenSource != null) {
                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                    linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
                    return await _restService.SendSignedAsync<BinanceFuturesOrder[]>("/fapi/v1/openOrders", HttpMethod.Get, SyncDateTime, 45_000, linkedTokenSource.Token).ConfigureAwait(false);
                }

                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(120));
                return await _restService.SendSignedAsync<BinanceFuturesOrder[]>("/fapi/v1/openOrders", HttpMethod.Get, SyncDateTime, 45_000, cts.Token).ConfigureAwait(false);
            }
            catch (DefaultRestException ex) {
                ex.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception exception) {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }

            return null;
        }

        // ---------------

        private async Task<TradingPermissionType> LoadPermissions(CancellationTokenSource cancellationTokenSource) {
            // This guard sits outside the try, so returning here skips the finally block, which
            // would otherwise dereference a null _restService.
            if (_restService?.IsDisposed != false) return TradingPermissionType.Unknown;

            try {
                // The apiRestrictions endpoint is under /sapi rather than /fapi, so the shared
                // service is switched to Spot for this one call.
                _restService.Type = SymbolType.Spot;

                if (cancellationTokenSource != null) {
                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                    linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
                    var result = await _restService.SendSignedAsync<BinanceAPIKeyPermissions>("/sapi/v1/account/apiRestrictions", HttpMethod.Get, SyncDateTime, 45_000, linkedTokenSource.Token).ConfigureAwait(false);
                    // The two flags from the response are combined into a single
                    // TradingPermissionType.
                    return TradingPermissionExtension.GetPermissions(result.EnableSpotAndMarginTrading, result.EnableFutures);
                }

                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(120));
                var apikeypermissions = await _restService.SendSignedAsync<BinanceAPIKeyPermissions>("/sapi/v1/account/apiRestrictions", HttpMethod.Get, SyncDateTime, 45_000, cts.Token).ConfigureAwait(false);
                return TradingPermissionExtension.GetPermissions(apikeypermissions.EnableSpotAndMarginTrading, apikeypermissions.EnableFutures);
            }
            catch (DefaultRestException ex) {
                // Uses the longer ProcessException overload and discards its out value.
                ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
            }
            catch (Exception exception) {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPermissionsFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }
            finally {
                // Restores Future after success, a caught exception or an early return, so later
                // futures calls on the shared service use the right type.
                _restService.Type = SymbolType.Future;
            }

            // Reached only after an exception was caught.
            return TradingPermissionType.Unknown;
        }

        // ---------------

        private async Task<bool> LoadLeverageBracket(CancellationTokenSource cancellationTokenSource) {
            try {
                if (_restService?.IsDisposed != false) {
                    ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.LoadAccount");
                    return false;
                }

                BinanceFuturesRiskTiers[] data;

                if (cancellationTokenSource != null) {
                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                    linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
                    data = await _restService.SendSignedAsync<BinanceFuturesRiskTiers[]>("/fapi/v1/leverageBracket", HttpMethod.Get, SyncDateTime, 45_000, linkedTokenSource.Token).ConfigureAwait(false);
                }
                else {
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(TimeSpan.FromSeconds(120));
                    data = await _restService.SendSignedAsync<BinanceFuturesRiskTiers[]>("/fapi/v1/leverageBracket", HttpMethod.Get, SyncDateTime, 45_000, cts.Token).ConfigureAwait(false);
                }

                // A null or empty response returns false before the lock, so the previously loaded
                // tiers stay in place.
                if (data == null || data.Length == 0) return false;

                // Clearing and refilling happen under one lock, so code taking the same lock never
                // sees a half-built map.
                using (_riskTiersLock.EnterScope()) {
                    _riskTiers.Clear();

                    foreach (var leverageBracket in data) {
                        // Brackets for symbols not found in the storage as Future symbols are
                        // skipped.
                        var symbol = Exchange.SymbolStorage[leverageBracket.Symbol, SymbolType.Future];
                        if (symbol == null) continue;

                        // Each symbol gets a SortedDictionary keyed by MaxLeverage in ascending
                        // order; a repeated symbol in the response reuses its existing map.
                        if (!_riskTiers.TryGetValue(symbol, out var map)) {
                            map = new SortedDictionary<decimal, BinanceFuturesRiskTier>();
                            _riskTiers.Add(symbol, map);
                        }

                        // A repeated MaxLeverage within one symbol's map makes Add throw; the
                        // general catch then returns false, and the tiers added so far stay in
                        // _riskTiers.
                        foreach (var rt in leverageBracket.Brackets) map.Add(rt.MaxLeverage, rt);

                        // The last key is the highest MaxLeverage; for example, brackets of 20, 50
                        // and 125 give 125 as the maximum. The current leverage defaults to 1 when
                        // none is set. An empty Brackets list for a new symbol makes Last throw,
                        // which ends in false.
                        Owner.Account.AddOrUpdateLeverage(symbol, null, map.Keys.Last(), Owner.Account.GetCurrentLeverage(symbol) ?? 1, false, Models.TradingSystem.Enums.LeverageSetupType.User);
                    }
                }

                return true;
            }
            catch (DefaultRestException ex) {
                ex.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception exception) {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }

            return false;
        }

        // ---------------

        private async Task<TValue> LoadRequired<TValue>(Func<CancellationTokenSource, Task<TValue>> loadFunc, CancellationTokenSource cancellationTokenSource) {
            // The loader receives the same token source, so cancellation and the loader's own
            // 120-second cap both apply.
            var data = await loadFunc(cancellationTokenSource).ConfigureAwait(false);
            if (data == null) throw new InitializeException();

            // Progress advances only after a non-null result.
            UpdateInitializeProgress();
            return data;
        }

        // ---------------

        public async Task<BinanceFuturesUserTrade[]> LoadTrades(Symbol symbol, long? endTime, CancellationTokenSource cancellationTokenSource) {
            // This guard is outside the try, unlike the order loaders, but it behaves the same way
            // by logging and returning null.
            if (_restService?.IsDisposed != false) {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.LoadTrades");
                return null;
            }

            try {
                // Ordinal key comparison keeps parameter names exact; limit 1000 caps how many
                // trades one call returns.
                var requestParams = new Dictionary<string, object>(StringComparer.Ordinal) {
                    { "symbol", symbol.Name }, { "limit", 1000 }
                };

                // Without an endTime, the window ends one hour past the current UTC time in Unix
                // milliseconds, so trades up to now fall inside it.
                endTime ??= new DateTimeOffset(DateTime.UtcNow.AddHours(1)).ToUnixTimeMilliseconds();

                requestParams.Add("endTime", endTime);

                // One using declaration picks either a private source or one linked to the caller,
                // and both get the same 120-second cap.
                using var cts = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(120));
                return await _restService.SendSignedAsync<BinanceFuturesUserTrade[]>("/fapi/v1/userTrades", HttpMethod.Get, SyncDateTime, 45_000, cts.Token, requestParams).ConfigureAwait(false);
            }
            catch (DefaultRestException ex) {
                ex.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception exception) {
                // The symbol name is logged first, ahead of the owner details used by the other
                // loaders.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }

            return null;
        }

        #endregion
        // ===============
    }
}
