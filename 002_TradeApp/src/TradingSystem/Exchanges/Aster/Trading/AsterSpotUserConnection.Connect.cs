/*
 * Runs the account initialization loop and the reinitialization that follows a reconnect, plus
 * small socket helpers. InitializeAsync clears the spot account and reloads the account and open
 * orders until a pass completes with no socket event arriving during it. ReInitializeAccountAsync
 * runs that load through a retry pipeline under a cancellation source that a newer
 * reinitialization, a disconnect or disposal can cancel. CloseSocket unhooks the handlers before
 * disposing the socket.
 */
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterSpotUserConnection
{
  /// <summary>
  /// Only refreshes AccountCanTrade. False means the account request failed, not that trading is
  /// disabled.
  /// </summary>
  private async Task<bool> CheckAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    var account = await RequestAccountAsync(cancellationTokenSource).ConfigureAwait(false);

    if (account == null)
      return false;

    AccountCanTrade = account.CanTrade;

    return true;
  }

  private async Task<AsterInitializationResult> InitializeAsync(
    CancellationTokenSource? cancellationTokenSource = null)
  {
    var canTrade = false;
    // Set before the first pass so socket events during every pass are noticed. The finally block
    // resets it even when initialization fails.
    _isInitializingNow = true;

    try
    {
      // RestartInitializeException is swallowed inside the loop. Because it is thrown only when
      // _needToReInitialize is set, the while condition then starts another pass.
      do
      {
        // Cleared at the start of each pass; any socket event during the pass sets it again.
        _needToReInitialize = false;
        Owner.Account.ClearAccount(SymbolType);

        try
        {
          var account = await TryInitialize<AsterSpotAccount>(RequestAccountAsync, cancellationTokenSource)
            .ConfigureAwait(false);
          var orders = await TryInitialize<AsterSpotOrder[]>(RequestOrdersAsync, cancellationTokenSource)
            .ConfigureAwait(false);

          ApplyInitializeData(account, orders);
          canTrade = account.CanTrade;
        }
        catch (RestartInitializeException)
        {
        }
      } while (_needToReInitialize);
    }
    catch (InitializeException)
    {
      // A loader returned null, so the loop stops without retrying and the caller gets a failed
      // result.
      return new AsterInitializationResult(false, false);
    }
    finally
    {
      _isInitializingNow = false;
    }

    return new AsterInitializationResult(true, canTrade);
  }

  private async Task ReInitializeAccountAsync()
  {
    CancellationToken token;

    // Under the lock, cancels any earlier reinitialization still running and installs a fresh
    // source, so only the latest reconnect's load continues. The Status setter cancels this same
    // source on a later disconnect.
    lock (_socketLocker)
    {
      _listenKeyCancellationTokenSource?.Cancel();
      _listenKeyCancellationTokenSource?.Dispose();
      _listenKeyCancellationTokenSource = new CancellationTokenSource();
      token = _listenKeyCancellationTokenSource.Token;
    }

    var result = false;
    using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token);

    try
    {
      // Each pipeline attempt checks the token first and then reruns the full
      // InitializeAccountAsync with the linked source.
      result = await TradeApp.Core.Net.PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(
        async cancellationToken =>
        {
          cancellationToken.ThrowIfCancellationRequested();
          return await InitializeAccountAsync(linkedSource).ConfigureAwait(false);
        }, linkedSource.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      result = false;
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
      result = false;
    }

    // InitializeAccountAsync has already reset _wasConnected, so this assignment publishes
    // Connected rather than starting another reinitialization. On failure the status is left
    // unchanged.
    if (result)
      Status = ConnectionStatus.Connected;
  }

  private static PeriodicSocketSubscriptionArgs CreatePingArgs()
  {
    // The serialized request and the value 5 become the periodic arguments that
    // InitializeSocketAsync attaches to the account socket.
    var request = new AsterSocketRequest("GET_PROPERTY", AsterConsts.PingParams, 1);

    return new PeriodicSocketSubscriptionArgs(JsonSerializer.Generic.Utf16.Serialize(request), 5);
  }

  private async Task CloseSocket()
  {
    if (_accountSocket != null)
    {
      // Handlers are removed before disposal so late frames or status changes cannot reach this
      // connection. Clearing the field lets InitializeSocketAsync build a new socket.
      _accountSocket.OnMessageReceived -= OnMessageReceived;
      _accountSocket.OnStatusChanged -= OnSocketStatusChanged;
      _accountSocket.OnReconnected -= OnSocketReconnected;

      await _accountSocket.DisposeAsync().ConfigureAwait(false);
      _accountSocket = null;
    }
  }
}
