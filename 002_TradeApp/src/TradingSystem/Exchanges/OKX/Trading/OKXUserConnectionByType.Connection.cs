/*
 * Closes futures positions over OKX REST, opens and tears down the user connection, disposes it,
 * and loads trade fee rates, as one part of a partial connection class. PerformOpenConnectionAsync
 * rebuilds the signature and REST services before anything else, so CloseFuturePositionAsync and
 * LoadFeeRatesAsync depend on a successful open and bail out when RestService is missing or
 * disposed. Opening runs time sync, socket setup, account setup and fee loading in that order
 * before callbacks are registered. Closing detaches from Exchange.Lifecycle before streams and
 * REST are torn down. DisposeAsync disconnects first and cancels pending connection work
 * afterwards.
 */
using MessagePack.Internal;
using Newtonsoft.Json;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading
{
  internal partial class OKXUserConnectionByType : Interfaces.IExchangeUserConnectionByType, Interfaces.IRestProvider, IAsyncDisposable, Interfaces.ISecureConnection, TradeApp.Core.Interfaces.IBusSender
  {
    /// <summary>
    /// Posts a close-position request and times it into order.Ping. On success it raises
    /// OnOrderPlaced with the order's own ExchangeOrderID and the client ID echoed by the exchange.
    /// On failure it clears Position.IsClosing and raises OnOrderPlacedError. REST errors then go
    /// to OnRestException together with the request body, and any other exception is logged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public async Task CloseFuturePositionAsync(string senderID, Models.TradingSystem.Order order)
    {
      // With no REST service, or a disposed one, the method returns without raising OnOrderPlacedError,
      // and IsClosing is left unchanged.
      if (RestService?.IsDisposed ?? true)
      {
        ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.CloseFuturePositionAsync", null);
        return;
      }

      Dictionary<string, object> body = new(StringComparer.Ordinal)
      {
          { "instId", order.Symbol.Name },
          { "clOrdId", order.ClientID }
      };

      // The tag is an empty string when there is no signature service or it has no Referer.
      body.Add("tag", SignatureService?.Referer ?? string.Empty);
      // Every margin mode other than Isolated is sent as "cross".
      body.Add("mgnMode", Owner.Settings.MarginMode == global::Braroro.Enums.MarginMode.Isolated ? "isolated" : "cross");
      body.Add("autoCxl", true);

      var sw = Stopwatch.StartNew();

      try
      {
        string bodyJson = JsonConvert.SerializeObject(body);

        using CancellationTokenSource cancellationTokenSource = new(TimeSpan.FromSeconds(15));

        // The 15-second token bounds this call. A cancellation that surfaces as something other
        // than DefaultRestException lands in the general catch below.
        var response = await RestService.SendSignedAsync<OKXRestResponse<OKXClosePosition[]>>("/api/v5/trade/close-position", HttpMethod.Post, SyncDateTime, 45000, cancellationTokenSource.Token, null, bodyJson).ConfigureAwait(false);

        sw.Stop();

        var first = response.Data?.FirstOrDefault();
        // Elapsed milliseconds are cast to uint, so a 230 ms round trip stores 230.
        order.Ping = (uint)sw.ElapsedMilliseconds;

        // A zero error code with an empty or missing data array still counts as a failure, so
        // OnOrderPlaced fires only when the exchange returns a close result.
        if (response.ErrorCode > 0 || first == null)
        {
          string errorMessage = response.ErrorMessage ?? string.Empty;
          throw new DefaultRestException(errorMessage) { ApiException = new DefaultApiException(errorMessage, response.ErrorCode) };
        }

        // Only the client order ID comes from the response. A null value becomes an empty string.
        OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(order.ExchangeOrderID, first.ClientOrderId ?? string.Empty));
      }
      catch (DefaultRestException ex)
      {
        sw.Stop();

        order.Ping = (uint)sw.ElapsedMilliseconds;

        // The closing flag is reset only when the order carries a position. Orders without one
        // just get the error event.
        if (order.Position != null)
          order.Position.IsClosing = false;

        OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

        OnRestException(ex, senderID, order.Symbol, order, body);
      }
      catch (Exception ex)
      {
        sw.Stop();

        order.Ping = (uint)sw.ElapsedMilliseconds;

        if (order.Position != null)
          order.Position.IsClosing = false;

        OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

        ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, new object[] { Exchange.Type, Owner.Settings.Title, order }, ex);
      }
      finally
      {
        // Runs after every path. The stopwatch is already stopped by then, so Ping keeps the same
        // elapsed value.
        sw.Stop();
        order.Ping = (uint)sw.ElapsedMilliseconds;
      }
    }
    
    /// <summary>
    /// Returns true only when every setup step succeeds, or early when a Handler is supplied. All
    /// failures are caught here: each catch records a reason and sets Disconnecting, then
    /// Disconnected, and the method returns false.
    /// </summary>
    private async Task<bool> PerformOpenConnectionAsync(CancellationTokenSource? cancellationTokenSource)
    {
      try
      {
        if (isDisposed)
          return false;

        Status = global::Braroro.Enums.ConnectionStatus.Connecting;

        var token = cancellationTokenSource?.Token;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, new object[] { SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type }, null);

        // The previous REST service is disposed before the signature and REST services are rebuilt
        // from the current credentials and proxy.
        RestService?.Dispose();
        SignatureService = new OKXSignatureService(Owner.Settings.Credential.APISecret);
        var client = HttpUtility.Create(Handler, Exchange.Proxy);

        RestService = new OKXRestService(client, BaseURL, Owner.Settings.Credential, SignatureService, Exchange.Proxy != null);

        // With a custom Handler, setup stops after the REST service is built. Time sync, sockets,
        // account and fees are skipped, and the status stays Connecting.
        if (Handler != null)
          return true;

        // Time sync counts as successful when the returned server time is not empty.
        var timeSyncResult = !(await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false)).IsEmpty();
      
        // The &= operator still awaits the right-hand step after an earlier false result. Only the
        // cancellation check placed between steps can stop the sequence.
        timeSyncResult &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);

        BaseRootUserConnection.ThrowIfCancellationRequested(token, timeSyncResult);

        timeSyncResult &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);

        BaseRootUserConnection.ThrowIfCancellationRequested(token, timeSyncResult);
        timeSyncResult &= await LoadFeeRatio(cancellationTokenSource).ConfigureAwait(false);

        BaseRootUserConnection.ThrowIfCancellationRequested(token, timeSyncResult);

        if (timeSyncResult)
        {
          // Callbacks, lifecycle attachment and the cached-data updater start only after all four
          // steps report success.
          RegisterCallbacks();

          Exchange.Lifecycle.Attach(this);
          isInitialized = true;
          // The sockets may have confirmed first; then this side flips the status.
          SetStatusConnected();

          StartCachedDataUpdater();
        }
        else
        {
          // A failed step is turned into ConnectionLostException, so it is recorded as
          // ConnectionLost rather than AppIssue.
          throw new ConnectionLostException();
        }

        return timeSyncResult;
      }
      catch (OperationCanceledException)
      {
        LastConnectionIssue = global::Braroro.Enums.ConnectionIssueReason.User;
        Status = global::Braroro.Enums.ConnectionStatus.Disconnecting;
        Status = global::Braroro.Enums.ConnectionStatus.Disconnected;
      }
      catch (ConnectionLostException)
      {
        LastConnectionIssue = global::Braroro.Enums.ConnectionIssueReason.ConnectionLost;
        Status = global::Braroro.Enums.ConnectionStatus.Disconnecting;
        Status = global::Braroro.Enums.ConnectionStatus.Disconnected;

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, null);
      }
      catch (Exception ex)
      {
        LastConnectionIssue = global::Braroro.Enums.ConnectionIssueReason.AppIssue;
        Status = global::Braroro.Enums.ConnectionStatus.Disconnecting;
        Status = global::Braroro.Enums.ConnectionStatus.Disconnected;

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
      }

      return false;
    }

    /// <summary>
    /// When the status is not Connected, Reconnecting or Connecting, only the socket user stream is
    /// dropped. Otherwise the connection is detached from the lifecycle, its streams and cached
    /// state are cleaned up, and REST is disposed before the status becomes Disconnected.
    /// </summary>
    private async Task PerformCloseConnectionAsync()
    {
      if (isDisposed)
        return;

      var status = Status;

      if (status != global::Braroro.Enums.ConnectionStatus.Connected
        && status != global::Braroro.Enums.ConnectionStatus.Reconnecting
        && status != global::Braroro.Enums.ConnectionStatus.Connecting)
      {
        await DisconnectSocketUserStreamIfAny().ConfigureAwait(false);
        return;
      }

      LastConnectionIssue = global::Braroro.Enums.ConnectionIssueReason.User;
      Status = global::Braroro.Enums.ConnectionStatus.Disconnecting;
      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, new object[] { SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type }, null);

      // Detaching comes before the streams close, so the lifecycle stops handling this connection
      // before it is torn down.
      Exchange.Lifecycle.Detach(this);

      await DisconnectSocketUserStreamIfAny().ConfigureAwait(false);
      await CleanupAsync().ConfigureAwait(false);

      RestService?.Dispose();

      Status = global::Braroro.Enums.ConnectionStatus.Disconnected;
      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, new object[] { SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type }, null);
    }

    #region ISecureConnection interface

    /// <summary>
    /// Runs once per instance, as guarded by isDisposed. Setting isDisposed last keeps it false
    /// while DisconnectAsync runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
      if (isDisposed == false)
      {
        await DisconnectAsync().ConfigureAwait(false);

        lock (cancellationLock)
        {
          // The connection source is cancelled, disposed and nulled inside cancellationLock, so
          // later readers under the same lock see no source.
          connectionCancellation?.Cancel();
          connectionCancellation?.Dispose();
          connectionCancellation = null;
        }

        cachedDataUpdaterCancellationTokenSource?.Dispose();

        GC.SuppressFinalize(this);

        isDisposed = true;
      }
    }

    #endregion

    /// <summary>
    /// Returns the fee-rate array from the response, or null when REST is unavailable or the
    /// request throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private async Task<OKXFeeRate[]?> LoadFeeRatesAsync(OKXInstrumentType instType, CancellationTokenSource? cancellationTokenSource = null)
    {
      if (RestService?.IsDisposed ?? true)
        return null;

      try
      {
        Dictionary<string, object> queryParams = new(StringComparer.Ordinal)
        {
            { "instType", instType.AsString() }
        };

        // With a caller source, the linked token cancels on the caller's request or after 120
        // seconds, whichever comes first. Without one, only the 120-second limit applies.
        using var linkedCancellationTokenSource = cancellationTokenSource == null ?
          new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
        linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

        var response = await RestService.SendSignedAsync<OKXRestResponse<OKXFeeRate[]>>("/api/v5/account/trade-fee", HttpMethod.Get, SyncDateTime, 45000, linkedCancellationTokenSource.Token, queryParams, null).ConfigureAwait(false);

        return response.Data;
      }
      catch (DefaultRestException ex)
      {
        OnRestException(ex);
      }
      catch (Exception ex)
      {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadFeeRatesFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
      }

      return null;
    }
  }
}
