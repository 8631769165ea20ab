/*
 * Keeps the Binance futures user connection's account-side state in step with the exchange: ADL
 * ranks, leverage and the account snapshot. Leverage changes are recorded in WaitedLeverages
 * before the signed REST call and removed again when the call fails. LoadAccountAsync fills
 * Owner.Account from a REST account query and then broadcasts the account over the bus. A newly
 * listed Binance future triggers a reload of risk tiers and assets. DisposeUserSocketAsync
 * detaches the user socket's event handlers before disposing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
    {
        private async Task UpdateAdlRanksAsync(CancellationToken token)
        {
            // Skips the REST request when disconnected or when there is no position to attach
            // ranks to. The position snapshot is taken before the await, so ranks are applied to
            // that list.
            if (Status != ConnectionStatus.Connected) return;
            List<Position> positions = GetFuturesPositionsSnapshot();
            if (positions.Count == 0) return;
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A null result means the quantiles could not be loaded, and the existing ranks are
            // left unchanged.
            BinanceAdlRank[]? adlRank = await LoadAdlQuantiles(cts).ConfigureAwait(false);

            if (adlRank == null)
            {
                return;
            }

            ApplyAdlUpdate(adlRank, positions);
        }

        public virtual async Task<bool> SetLeverageAsync(TradeApp.Models.TradingSystem.Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
        {
            // A missing or disposed REST service fails fast with a log entry instead of throwing
            // inside the request.
            if (_restService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.SetLeverage");
                return false;
            }

            try
            {
                // The pending entry is registered before the request goes out. TryAdd leaves any
                // entry already present for the symbol in place.
                WaitedLeverages.TryAdd(symbol, leverage is LeverageSetupType setupType ? setupType : default);

                // The leverage goes out as a whole-number string with invariant culture, so 20m is
                // sent as "20" whatever the local decimal separator is.
                var dict = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["symbol"] = symbol.Name,
                    ["leverage"] = ((decimal)leverage).ToString("F0", CultureInfo.InvariantCulture)
                };

                // The 15-second token is used only when the caller passes no
                // CancellationTokenSource of its own.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                var response = await _restService.SendSignedAsync<BinanceFuturesLeverageResponse>(
                    "/fapi/v1/leverage", HttpMethod.Post, SyncDateTime, 45000, cancellationTokenSource?.Token ?? cts.Token, dict).ConfigureAwait(false);

                // A null response counts as a failure, so the pending leverage entry is dropped
                // and false is returned. A successful call leaves the entry in place.
                if (response == null)
                {
                    WaitedLeverages.Remove(symbol);
                    return false;
                }

                return true;
            }
            catch (DefaultRestException exception)
            {
                WaitedLeverages.Remove(symbol);
                exception.ProcessException(Exchange.Type, SymbolType.Future);
            }
            catch (Exception exception)
            {
                WaitedLeverages.Remove(symbol);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, exception }, exception);
            }

            return false;
        }

        /// <summary>
        /// Because this is an async void handler, the catch below is the only place its exceptions
        /// are observed. Events for spot symbols, other exchanges, or while disconnected are
        /// ignored.
        /// </summary>
        private async void OnSymbolListed(object? sender, ListingEventArgs e)
        {
            if (e.Symbol.Type != SymbolType.Future || ExchangeTypeUtility.GetBaseExchangeType(e.Symbol.Exchange) != ExchangeType.Binance || Status != ConnectionStatus.Connected) return;
            try
            {
                // Risk tiers are reloaded before assets, so the asset update runs after the tier
                // data has been refreshed.
                await LoadRiskTiersAsync(null).ConfigureAwait(false);
                await UpdateAssetsAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
            }
        }

        private async Task DisposeUserSocketAsync()
        {
            if (_futureUserHandler != null)
            {
                // Handlers are detached before disposal so the closing socket cannot call back
                // into this connection. Nulling the field afterwards makes a second call a no-op.
                _futureUserHandler.OnMessageReceived -= SocketOnMessageReceived;
                _futureUserHandler.OnStatusChanged -= ProcessStreamConnection_ConnectionStateChanged;
                _futureUserHandler.OnReconnected -= ProcessStreamConnection_OnReconnectionHappened;
                await _futureUserHandler.DisposeAsync().ConfigureAwait(false);
                _futureUserHandler = null;
            }
        }

        private async Task<bool> LoadAccountAsync()
        {
            // Returns false when the account query yields nothing, and in that case Owner.Account
            // is left untouched.
            BinanceFuturesAccount? account = await LoadAccountInformationAsync(null).ConfigureAwait(false);
            if (account == null)
            {
                return false;
            }

            Owner.Account.Append(account.Assets.Select(x => x.ToAsset()));

            foreach (BinanceFuturesPosition position in account.Positions)
            {
                // Positions whose symbol is not in the futures symbol storage, or that carry no
                // leverage value, are skipped.
                Symbol? nullableSymbol = Exchange.SymbolStorage[position.Symbol, SymbolType.Future];
                if (nullableSymbol != null)
                {
                    if (position.Leverage.HasValue)
                    {
                        Owner.Account.AddOrUpdateLeverage(nullableSymbol, null, null, position.Leverage.Value, false, LeverageSetupType.User);
                    }
                }
            }

            // The account is published only after assets and leverages have been written.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
                Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

            return true;
        }
    }
}
