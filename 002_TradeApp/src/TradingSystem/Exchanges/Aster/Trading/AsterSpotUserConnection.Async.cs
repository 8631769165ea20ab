/*
 * Loads the spot account, its open orders and its trade history over signed REST calls. It also
 * applies user-stream socket messages to Owner.Account. Socket frames are routed by their event
 * key to handlers that either append data and broadcast the account on the bus, or apply a balance
 * delta directly to the stored asset. While an initialization is running, each account, order or
 * balance event sets _needToReInitialize. TryInitialize, ApplyInitializeData and
 * ThrowIfCanRestartInitialize then raise RestartInitializeException, and InitializeAsync reloads a
 * snapshot that may be stale. The request helpers never throw: they process or log the error and
 * return null.
 */
using System.Globalization;
using System.Net.Http;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterSpotUserConnection
{
  /// <summary>
  /// Returns null when the REST service is missing or disposed, and after any failure. Exchange
  /// errors go to ProcessException and other errors are logged as a failed account load.
  /// CheckAccountAsync and TryInitialize treat null as failure.
  /// </summary>
  private async Task<AsterSpotAccount?> RequestAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    if (_rest?.IsDisposed ?? true)
      return null;

    // A caller's source is linked rather than used directly, so the 120-second limit set below
    // cancels only this request. Disposing the linked source leaves the caller's source alive.
    using var cts = cancellationTokenSource == null
      ? new CancellationTokenSource()
      : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

    try
    {
      cts.CancelAfter(TimeSpan.FromSeconds(120));
      return await _rest.SendSignedAsync<AsterSpotAccount>("/api/v3/account",
        HttpMethod.Get, SyncDateTime, 45000, token: cts.Token).ConfigureAwait(false);
    }
    catch (DefaultRestException ex)
    {
      ex.ProcessException(ExchangeType, SymbolType, this);
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
    }

    return null;
  }

  /// <summary>
  /// Follows the same pattern as RequestAccountAsync for open orders. Null means the request was
  /// skipped or failed, while an empty array means there are no open orders.
  /// </summary>
  private async Task<AsterSpotOrder[]?> RequestOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    if (_rest?.IsDisposed ?? true)
      return null;

    using var cts = cancellationTokenSource == null
      ? new CancellationTokenSource()
      : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

    try
    {
      cts.CancelAfter(TimeSpan.FromSeconds(120));
      return await _rest.SendSignedAsync<AsterSpotOrder[]>("/api/v3/openOrders", HttpMethod.Get,
        SyncDateTime, 45000, token: cts.Token).ConfigureAwait(false);
    }
    catch (DefaultRestException ex)
    {
      ex.ProcessException(ExchangeType, SymbolType, this);
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
    }

    return null;
  }

  /// <summary>
  /// Takes no caller token, so the request is bounded only by its own 120-second source. The symbol
  /// name is the only query parameter.
  /// </summary>
  private async Task<AsterUserTrade[]?> RequestTradesAsync(Symbol symbol)
  {
    if (_rest?.IsDisposed ?? true)
      return null;

    var query = new Dictionary<string, object>(StringComparer.Ordinal)
    {
      {"symbol", symbol.Name}
    };

    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

    try
    {
      return await _rest.SendSignedAsync<AsterUserTrade[]>("/api/v3/userTrades", HttpMethod.Get,
        SyncDateTime, 45000, token: cts.Token, query: query).ConfigureAwait(false);
    }
    catch (DefaultRestException ex)
    {
      ex.ProcessException(ExchangeType, SymbolType, this);
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed,
        [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title], ex);
    }

    return null;
  }

  /// <summary>
  /// Runs for every socket frame. Only the event key is read from the raw bytes at first; frames
  /// without one are dropped, and only the matching message type is then deserialized. Any
  /// exception, including from a malformed frame, is logged with the frame decoded as UTF-8 and
  /// does not reach the socket.
  /// </summary>
  private void OnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> span, long num)
  {
    try
    {
      var eventKey = BinaryPrimitivesUtility.ExtractKeyValueString(AsterConsts.EventKey, span);

      if (eventKey.Length == 0)
        return;

      if (eventKey.SequenceEqual(AsterConsts.OutboundAccountPositionEventBytes))
      {
        // When an initialization is running, the REST snapshot being loaded may predate this
        // update, so the flag makes InitializeAsync run another pass. Outside initialization this
        // assignment resets the flag to false.
        _needToReInitialize = _isInitializingNow;

        var account =
          JsonSerializer.Generic.Utf8.Deserialize<AsterSpotAccountMessage>(span);
        HandleAccount(account);
      }
      else if (eventKey.SequenceEqual(AsterConsts.ExecutionReportEventBytes))
      {
        _needToReInitialize = _isInitializingNow;
        var order = JsonSerializer.Generic.Utf8
          .Deserialize<AsterSpotOrderMessage>(span);
        HandleOrder(order);
      }
      else if (eventKey.SequenceEqual(AsterConsts.BalanceUpdateEventBytes))
      {
        _needToReInitialize = _isInitializingNow;
        var balance = JsonSerializer.Generic.Utf8.Deserialize<AsterSpotBalanceMessage>(span);
        HandleBalance(balance);
      }
      else if (eventKey.SequenceEqual(AsterConsts.ListenKeyExpiredEventBytes) ||
               eventKey.SequenceEqual(AsterConsts.LISTENKEYEXPIREDEventBytes))
      {
        // Expiry leaves _needToReInitialize alone because it carries no account data.
        var key =
          JsonSerializer.Generic.Utf8.Deserialize<AsterListenKey>(
            span);
        Exchange.Lifecycle.RefreshExpiredListenKey(key.ListenKey);
      }
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
        System.Text.Encoding.UTF8.GetString(span), ex);
    }
  }

  /// <summary>
  /// Merges the pushed asset list into the owner's account, then publishes the whole account on the
  /// bus under a fresh message id.
  /// </summary>
  private void HandleAccount(AsterSpotAccountMessage account)
  {
    Owner.Account.Append(account.Assets.Select(AsterAccountMapper.ToAsset));

    // генерируем события об изменении
    ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
      Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
  }

  /// <summary>
  /// A null mapping result is ignored and nothing is published. Otherwise both the order and its
  /// trade part are appended, with the trade keyed by the exchange id (invariant culture) and the
  /// client id.
  /// </summary>
  private void HandleOrder(AsterSpotOrderMessage asterOrder)
  {
    var orderUpdate = AsterOrderMapper.ToOrderUpdate(asterOrder, Exchange);

    if (orderUpdate != null)
    {
      Owner.Account.Append(orderUpdate.Value.Order);
      Owner.Account.Append(orderUpdate.Value.Trade, asterOrder.Id.ToString(CultureInfo.InvariantCulture),
        asterOrder.ClientOrderId);

      ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
        Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }
  }

  /// <summary>
  /// Adds the delta to both total and available balance, so a stored 100/80 with a delta of -5
  /// becomes 95/75. An unknown asset is skipped, and unlike the other handlers no bus message is
  /// sent.
  /// </summary>
  private void HandleBalance(AsterSpotBalanceMessage balance)
  {
    // обновляем прямым образом
    var asset = Owner.Account.GetAsset(balance.Asset, AssetType.Spot);

    if (asset != null)
    {
      asset.TotalBalance += balance.Delta;
      asset.AvailableBalance += balance.Delta;
    }
  }

  /// <summary>
  /// Copies the socket's status and last issue onto this connection. While this connection is
  /// Connecting or Disconnecting, ConnectAsync and DisconnectAsync own the status, so the socket's
  /// changes are ignored. Assigning Status here can start a reinitialization through the setter.
  /// </summary>
  private void OnSocketStatusChanged(object? sender, EventArgs e)
  {
    switch (Status)
    {
      case ConnectionStatus.Connecting or ConnectionStatus.Disconnecting:
        return;
      default:
        if (_accountSocket == null)
          return;

        LastConnectionIssue = _accountSocket.LastConnectionIssue;

        Status = _accountSocket.Status;
        break;
    }
  }

  private void OnSocketReconnected(ExchangeWebSocket socket)
  {
    // Only the issue reason is copied on reconnect, because status changes arrive through
    // OnSocketStatusChanged.
    LastConnectionIssue = socket.LastConnectionIssue;
  }

  /// <summary>
  /// Checks the credentials with a temporary REST service, leaving the connection's own _rest
  /// untouched. It first stores SyncDateTime from the public time endpoint. It then calls the
  /// signed account endpoint up to five times, retrying only on API code -1021. Any other error, or
  /// -1021 on the fifth attempt, propagates to IsValidAsync.
  /// </summary>
  protected async Task IsValidAPIKeyByExchange()
  {
    var httpClient = global::Braroro.Utils.HttpUtility.Create(Handler, Exchange.Proxy);
    var signature = new AsterSignatureService(Owner.Settings.Credential.APISecret);

    // Always uses the API-key signing service; IsValidAsync returns before reaching this for
    // wallet connections.
    using var rest = new AsterApiRestService(httpClient, Owner.Settings.Credential.APIKey, SymbolType.Spot, signature,
      Exchange.Proxy != null || Handler != null);

    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
    {
      var serverTime = await rest.SendPublicAsync<AsterServerTime>("/api/v3/time", HttpMethod.Get,
        token: cts.Token).ConfigureAwait(false);

      SyncDateTime = new SyncDateTime(serverTime.ServerTime, DateTime.UtcNow, 0);
    }

    var attempts = 0;

    while (attempts < 5)
    {
      try
      {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

        await rest.SendSignedAsync<AsterSpotAccount>("/api/v3/account", HttpMethod.Get,
          SyncDateTime, 45000, token: cts.Token).ConfigureAwait(false);

        // Setting the counter to 5 ends the loop after a successful call.
        attempts = 5;
      }
      catch (DefaultRestException ex)
      {
        attempts++;

        // For example, -1021 on attempts 1 to 4 loops again, but on attempt 5 attempts equals 5
        // and the exception is rethrown.
        if (ex.ApiException == null || ex.ApiException.Code != -1021 || attempts == 5)
          throw;
      }
    }
  }

  /// <summary>
  /// Writes the loaded snapshot into Owner.Account, which InitializeAsync has just cleared. Orders
  /// the mapper cannot convert are dropped, and stop-limit and take-profit orders are marked
  /// Loading. The final check discards the pass if a socket event arrived meanwhile.
  /// </summary>
  private void
    ApplyInitializeData(AsterSpotAccount account, AsterSpotOrder[] orders)
  {
    // обновляем баланс
    Owner.Account.Append(account.Assets.Select(AsterAccountMapper.ToAsset));

    // обрабатываем ордера
    foreach (var o in orders)
    {
      var convert = AsterOrderMapper.ToOrder(o, Exchange);
      if (convert != null)
      {
        convert.ExchangeConnectionID = Owner.ID;
        if (convert.Type is OrderType.StopLimit or OrderType.TakeProfit)
        {
          convert.ModifyingStatus = OrderModifyingStatus.Loading;
        }
        
        Owner.Account.Append(convert);
      }
    }

    ThrowIfCanRestartInitialize();
  }

  /// <summary>
  /// Turns a loader's null into InitializeException, which ends InitializeAsync with a failed
  /// result. It checks the restart flag after each await, so a stale response is abandoned before
  /// the next loader runs.
  /// </summary>
  private async Task<T> TryInitialize<T>(Func<CancellationTokenSource?, Task<T?>> loadFunc,
    CancellationTokenSource? cancellationTokenSource = null)
  {
    var result = await loadFunc(cancellationTokenSource).ConfigureAwait(false);

    if (result == null)
      throw new InitializeException();

    var responseResult = result;

    ThrowIfCanRestartInitialize();

    return responseResult;
  }

  // both could be executed if socket catches changes while data loading
  private void ThrowIfCanRestartInitialize()
  {
    if (_needToReInitialize)
      throw new RestartInitializeException();
  }
}
