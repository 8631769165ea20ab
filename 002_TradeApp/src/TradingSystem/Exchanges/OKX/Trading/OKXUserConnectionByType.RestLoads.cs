/*
 * Fetches OKX account data over signed REST GET calls: fee rates per instrument type, leverage
 * info for a symbol set, pending algo and plain orders, and open positions. Each fetch first bails
 * out with null when RestService is missing or disposed. It then bounds the request with a
 * 120-second cancellation source, linked to the caller's token when one is given. A positive API
 * ErrorCode is turned into DefaultRestException so it reaches OnRestException; any other exception
 * is logged, and the method returns null. CatchGetData wraps such a loader, turning a null result
 * into InitializeException and calling ResetAttemptTime on success.
 */
using TradeApp.TradingSystem.Interfaces;
using System.Collections.Frozen;
using Microsoft.EntityFrameworkCore;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Extensions;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType
{
    /// <summary>
    /// Loads the FUTURES and SWAP fee rates into instrumentFeeRates. Returns false as soon as either
    /// request yields null, leaving only the types already loaded.
    /// </summary>
    public async Task<bool> LoadFeeRatio(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Emptied first so the map ends up holding only what this call loaded, even when a later
        // request fails.
        instrumentFeeRates.Clear();
        OKXInstrumentType[] instrumentTypes = new OKXInstrumentType[2]
        {
            OKXInstrumentType.FUTURES,
            OKXInstrumentType.SWAP
        };
        foreach (OKXInstrumentType instType in instrumentTypes)
        {
            // The two types are requested one after another, FUTURES first, so a null for FUTURES
            // means SWAP is never requested.
            OKXFeeRate[]? feeRates = await LoadFeeRatesAsync(instType, cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
            if (feeRates == null)
            {
                return false;
            }
            // Only the first rate of each type is kept. An empty array adds nothing, but the loop
            // still continues and the method can still return true.
            OKXFeeRate? feeRate = feeRates.FirstOrDefault();
            if (feeRate != null)
            {
                instrumentFeeRates.Add(instType, feeRate);
            }
            // Checked after each type, using the caller's token when there is one.
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationTokenSource?.Token, feeRates != null);
        }
        return true;
    }

    /// <summary>
    /// Requests leverage info for all symbols in one call. instId joins the cleared symbol names
    /// with commas, so cleared names X, Y and Z give "X,Y,Z". mgnMode is "isolated" only for
    /// MarginMode.Isolated; every other mode sends "cross".
    /// </summary>
    private async Task<OKXLeverageResponse[]?> GetLeverageResponse(Symbol[] symbols, CancellationToken token)
    {
        Dictionary<string, object> _queryParameters;
        // A null RestService and a disposed one are handled alike: the failure is logged and null
        // is returned.
        if (RestService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, "OKX.Futures.LoadLeverage");
            return null;
        }
        try
        {
            _queryParameters = new Dictionary<string, object>(3, StringComparer.Ordinal)
            {
                { "instId", string.Join(',', symbols.Select(GetClearSymbol)) },
                {
                    "mgnMode",
                    (Owner.Settings.MarginMode == MarginMode.Isolated) ? "isolated" : "cross"
                }
            };
            // Linking keeps the caller's cancellation in force while adding a 120-second cap. The
            // using block disposes the linked source once the response arrives or the call throws.
            using (CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120.0));
                OKXRestResponse<OKXLeverageResponse[]> okxRestResponse = await RestService.SendSignedAsync<OKXRestResponse<OKXLeverageResponse[]>>("/api/v5/account/leverage-info", HttpMethod.Get, SyncDateTime, 45000, cancellationTokenSource.Token, _queryParameters).ConfigureAwait(continueOnCapturedContext: false);
                return okxRestResponse.Data;
            }
        }
        catch (DefaultRestException ex)
        {
            DefaultRestException restException = ex;
            // REST failures go to the shared OnRestException handler instead of the general log.
            // Both catch paths fall through to the null return.
            OnRestException(restException);
        }
        catch (Exception ex2)
        {
            Exception exception = ex2;
            // Any non-REST failure is logged under the leverage notification.
            LogManager.Logging(AppNotification.ExchangeLeverageException, exception);
        }
        return null;
    }

    /// <summary>
    /// Lists pending algo orders, using the algoPendingParameters field as the query. An API error
    /// is reported through OnRestException and gives null.
    /// </summary>
    private async Task<OKXOrder[]?> GetOpenAlgoOrders(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.LoadOpenAlgoOrders");
            return null;
        }
        try
        {
            using CancellationTokenSource tokenSource = (cancellationTokenSource == null) ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            // With no caller source a fresh one is created, so the 120-second limit applies either
            // way.
            tokenSource.CancelAfter(TimeSpan.FromSeconds(120.0));
            OKXRestResponse<OKXOrder[]> response = await RestService.SendSignedAsync<OKXRestResponse<OKXOrder[]>>("/api/v5/trade/orders-algo-pending", HttpMethod.Get, SyncDateTime, 45000, tokenSource.Token, algoPendingParameters).ConfigureAwait(continueOnCapturedContext: false);
            // A positive ErrorCode means the API reported a failure; it is rethrown as
            // DefaultRestException so OnRestException treats it like a transport error.
            if (response.ErrorCode > 0)
            {
                string message = response.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, response.ErrorCode)
                };
            }
            return response.Data;
        }
        catch (DefaultRestException restException)
        {
            OnRestException(restException);
        }
        catch (Exception exception)
        {
            // The log entry carries the owner type, the symbol type and the settings title, so a
            // failure can be traced to one account and market.
            LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[3] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        }
        return null;
    }

    /// <summary>
    /// Same flow as GetOpenAlgoOrders, but for ordinary pending orders and with no query
    /// parameters.
    /// </summary>
    private async Task<OKXOrder[]?> GetOpenOrders(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.LoadOpenOrders");
            return null;
        }
        try
        {
            using CancellationTokenSource tokenSource = (cancellationTokenSource == null) ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            tokenSource.CancelAfter(TimeSpan.FromSeconds(120.0));
            OKXRestResponse<OKXOrder[]> response = await RestService.SendSignedAsync<OKXRestResponse<OKXOrder[]>>("/api/v5/trade/orders-pending", HttpMethod.Get, SyncDateTime, 45000, tokenSource.Token, null).ConfigureAwait(continueOnCapturedContext: false);
            if (response.ErrorCode > 0)
            {
                string message = response.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, response.ErrorCode)
                };
            }
            return response.Data;
        }
        catch (DefaultRestException restException)
        {
            OnRestException(restException);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[3] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        }
        return null;
    }

    /// <summary>
    /// Unlike the order loaders, a missing or disposed RestService returns null here without
    /// logging.
    /// </summary>
    private async Task<OKXPosition[]?> GetPositions(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }
        try
        {
            using CancellationTokenSource tokenSource = (cancellationTokenSource == null) ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            tokenSource.CancelAfter(TimeSpan.FromSeconds(120.0));
            // Positions are requested with no query parameters.
            OKXRestResponse<OKXPosition[]> response = await RestService.SendSignedAsync<OKXRestResponse<OKXPosition[]>>("/api/v5/account/positions", HttpMethod.Get, SyncDateTime, 45000, tokenSource.Token, null).ConfigureAwait(continueOnCapturedContext: false);
            if (response.ErrorCode > 0)
            {
                string message = response.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, response.ErrorCode)
                };
            }
            return response.Data;
        }
        catch (DefaultRestException restException)
        {
            OnRestException(restException);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[3] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        }
        return null;
    }

    /// <summary>
    /// Adapts a nullable loader for initialization. A null result, which is how the loaders above
    /// report every failure, becomes InitializeException, so the caller's initialization sees a
    /// failed load as an error instead of empty data.
    /// </summary>
    private async Task<T> CatchGetData<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource) where T : class
    {
        T val = await loadFunc(cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
        if (val == null)
        {
            throw new InitializeException();
        }
        T result = val;
        // The attempt time is reset only after a non-null result; a throw leaves it untouched.
        ResetAttemptTime();
        return result;
    }
}
