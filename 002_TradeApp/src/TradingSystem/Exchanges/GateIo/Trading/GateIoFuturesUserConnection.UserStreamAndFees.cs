/*
 * Opens the private futures user streams and loads fee rates and account data over signed REST,
 * keyed by Gate.io settlement asset. ConnectUserStreamAsync builds one websocket per selected
 * settlement asset, wiring handlers, subscriptions and a per-socket state before connecting, and
 * closes every stream if any connection fails. The REST helpers share one pattern: bail out with
 * null when the REST service is absent or disposed, bound the request by the caller's token plus a
 * 120-second limit, and turn listed not-found messages into empty results. Their results feed the
 * shared _feeRates map and the account's HedgeModeAssets set.
 */
using System.Net.Http;

using Avalonia.Threading;

using EnumsNET;

using QRCoder;

using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

using SpanJson;

using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using DynamicData;
using System.Linq;
using Braroro.Enums;
using Grpc.Core;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    #region Methods

    public async Task<bool> ConnectUserStreamAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // Any status other than Disconnected, including InProgress, returns true at once, so a
        // second call while connecting or connected opens no extra sockets.
        if (PrivateSocketStatus.Disconnected != _openOrderSubscriptionStatus)
        {
            return true;
        }

        _openOrderSubscriptionStatus = PrivateSocketStatus.InProgress;
        var allSuccessful = true;

        foreach (var assetType in Enums.GetValues<GateIoFuturesSettleAssetType>())
        {
            // Only the enum's default value and usdt get a socket; every other settlement asset is
            // skipped here, unlike the REST loops below, which visit all of them.
            if (assetType != default && assetType != GateIoFuturesSettleAssetType.usdt)
            {
                continue;
            }

            // The &= keeps false once any asset fails, but the loop still tries the remaining
            // assets; the failure is acted on only after the loop.
            allSuccessful &= await ConnectUserStreamByAssetTypeAsync(assetType, cancellationTokenSource)
                .ConfigureAwait(false);
        }
        
        if (!allSuccessful)
        {
            // A single failed asset tears down every stream, so the caller never keeps a partial
            // set of user streams.
            await CloseStreamsAsync().ConfigureAwait(false);
            return false;
        }
        
        return true;
    }

    private async Task<bool> ConnectUserStreamByAssetTypeAsync(GateIoFuturesSettleAssetType settlementAsset,
        CancellationTokenSource? cancellationTokenSource)
    {
        // An asset that already has a socket counts as connected, which keeps repeated calls from
        // replacing a live socket.
        if (_webSockets.TryGetValue(settlementAsset, out _))
        {
            return true;
        }

        var url = GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, settlementAsset);
        var websocket = new ExchangeWebSocket(_requestTimeout, Exchange.Proxy, url, true,
            headers: GateIoRestService.RequsetHeaders);
        // Handlers, the ping arguments and the subscriptions are attached before ConnectAsync, so
        // the socket has them in place when the connection opens.
        websocket.OnMessageReceived += SocketMessageReceived;
        websocket.OnReconnected += Websocket_Reconnected;
        websocket.OnStatusChanged += SetStates;

        var requests = CreateUserSubscriptionRequests();
        websocket.AttachSubscriptionArgs(null, CreatePingSubscriptionArgs());

        foreach (var request in requests)
        {
            websocket.Subscribe(request);
        }

        // The socket and its state are registered before connecting; the confirmation timer is
        // created with due time and period of -1, so it stays idle until started elsewhere, and it
        // receives this websocket as its callback state.
        _webSockets.Add(settlementAsset, websocket);
        _webSocketStates.Add(websocket,
            new WebSocketState(_privateChannels)
                { IsAuthenticated = true, ConfirmationTimer = new Timer(CheckSubscriptionsCallback, websocket, -1, -1) });

        if (!await websocket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false))
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed,
                [this.SymbolType, this.Owner.Type, null]);
            return false;
        }

        return true;
    }
    
    public async Task<bool> RefreshFeeRatesAsync(CancellationTokenSource? cancellationTokenSource)
    {
        // Clearing first drops stale rates; a failure on any settlement asset clears again and
        // returns false, so _feeRates is either fully rebuilt or empty.
        _feeRates.Clear();
        
        foreach (var settlementAsset in Enums.GetValues<GateIoFuturesSettleAssetType>())
        {
            var settlementAccount = await this.GetFeeRatesBySettlementAssetAsync(settlementAsset, cancellationTokenSource).ConfigureAwait(false);
        
            if (settlementAccount == null)
            {
                _feeRates.Clear();
                return false;
            }
            
            foreach (var kv in settlementAccount)
            {
                // Keys that do not resolve to a known future symbol are dropped; if two settlement
                // assets report the same symbol, the later one wins.
                if (Exchange.SymbolStorage[kv.Key, SymbolType.Future] is { } symbol)
                {
                    _feeRates[symbol] = kv.Value;
                }
            }
        }

        return true;
    }
    
    public async Task<Dictionary<string, GateIoFuturesFeeRate>?> GetFeeRatesBySettlementAssetAsync(
        GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
    {
        // The null-conditional comparison is true both when _restService is null (null != false)
        // and when it is disposed, so both cases return null without a request.
        if (_restService?.IsDisposed != false)
        {
            return null;
        }

        // Without a caller source a private one is created; otherwise a linked source lets the
        // caller's cancellation stop the request, and using disposes it on every exit path.
        using var linkedCancellationTokenSource =
            null == cancellationTokenSource
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        try
        {
            // The 120-second cancellation applies on top of whatever cancellation the caller's
            // source triggers.
            linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
            
            return await _restService.SendSignedAsync<Dictionary<string, GateIoFuturesFeeRate>>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFeeRates, settlementAsset),
                HttpMethod.Get, SyncDateTime, 45000, linkedCancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException e)
        {
            // Error messages listed in _notFoundErrorLabels are treated as "nothing to report" and
            // give an empty ordinal dictionary instead of null, so the refresh carries on.
            if (_notFoundErrorLabels.Any(i => i.Equals(e.Message, StringComparison.OrdinalIgnoreCase)))
            {
                return new Dictionary<string, GateIoFuturesFeeRate>(StringComparer.Ordinal);
            }
            
            // Other REST errors go to HandleRestException and then fall through to return null,
            // the same result as any unexpected exception.
            HandleRestException(e);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadFeeRatesFailed, [this.Owner.Type, this.SymbolType, this.Owner.Settings.Title], e);
        }

        return null;
    }

    public async Task<GateIoFuturesAccount?> GetAccountBySettlementAssetAsync(
        GateIoFuturesSettleAssetType settlementAsset,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService?.IsDisposed != false)
        {
            return null;
        }
        
        using var linkedCancellationTokenSource =
            null == cancellationTokenSource
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        try
        {
            linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
            
            return await _restService.SendSignedAsync<GateIoFuturesAccount>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFuturesAccountUrl, settlementAsset),
                HttpMethod.Get, SyncDateTime, 45000, linkedCancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (DefaultRestException e)
        {
            // Same not-found handling as the fee-rate request, returning an empty account so the
            // caller's loop keeps going.
            if (_notFoundErrorLabels.Any(i => i.Equals(e.Message, StringComparison.OrdinalIgnoreCase)))
            {
                return new GateIoFuturesAccount();
            }
            
            HandleRestException(e);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, [this.Owner.Type, this.SymbolType, this.Owner.Settings.Title], e);
        }

        return null;
    }
    
    public async Task<List<GateIoFuturesAccount>?> GetAccountByAllSettlementAssetsAsync(
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // HedgeModeAssets is cleared up front and refilled from each account's IsHedgeMode flag
        // during the loop.
        var result = new List<GateIoFuturesAccount>();
        ((GateIoExchangeAccount)this.Owner.Account).HedgeModeAssets.Clear();

        foreach (var settlementAsset in Enums.GetValues<GateIoFuturesSettleAssetType>())
        {
            var settlementAccount = await this.GetAccountBySettlementAssetAsync(settlementAsset, cancellationTokenSource).ConfigureAwait(false);
            
            if (settlementAccount == null)
            {
                // One failed settlement asset discards the accounts gathered so far and makes the
                // whole call return null.
                return null;
            }

            if (settlementAccount.IsHedgeMode)
            {
                ((GateIoExchangeAccount)this.Owner.Account).HedgeModeAssets.Add(settlementAsset);
            }
            
            result.Add(settlementAccount);
        }

        return result;
    }

    #endregion
}
