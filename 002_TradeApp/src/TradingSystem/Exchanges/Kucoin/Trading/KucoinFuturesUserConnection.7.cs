#nullable enable
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using Braroro.Enums;

  namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;
  internal sealed partial class KucoinFuturesUserConnection
    : KucoinBaseUserConnection
  {
    private async Task StopUserStreamAsync()
    {
      CancellationTokenSource? cts;
      Task? previousTask;

      // Swap the fields out under the lock so a concurrent start or stop sees null at once and
      // only one caller cancels and disposes this source.
      lock (userStreamLock)
      {
        cts = userStreamCts;
        previousTask = userStreamTask;

        userStreamCts = null;
        userStreamTask = null;
      }

      // Nothing running, or another caller already took ownership of the stream.
      if (cts == null)
        return;

      // Cancel before awaiting, otherwise the await would wait for the stream task to end on its
      // own.
      await cts.CancelAsync().ConfigureAwait(false);

      try
      {
        if (previousTask != null)
          await previousTask.ConfigureAwait(false);
      }
      catch (OperationCanceledException) { }
      finally { cts.Dispose(); }
    }

    public override async Task DisconnectAsync()
    {
      // The user stream is stopped before the position sync, and each step finishes before the
      // next starts.
      await StopUserStreamAsync().ConfigureAwait(false);

      CancellationTokenSource? cts;
      Task? previousTask;

      // Same take-and-clear pattern as the user stream, so only one caller cancels and disposes
      // the sync source.
      lock (positionsSyncLock)
      {
        cts = positionsSyncCts;
        previousTask = positionsSyncTask;

        positionsSyncCts = null;
        positionsSyncTask = null;
      }

      if (cts == null)
        return;

      await cts.CancelAsync().ConfigureAwait(false);

      try
      {
        if (previousTask != null)
          await previousTask.ConfigureAwait(false);
      }
      catch (OperationCanceledException) { }
      finally { cts.Dispose(); }
    }

    private async Task SyncPositionsLoopAsync(CancellationToken token)
    {
      // A single pass, not a loop; it does nothing unless connected and at least one position is
      // open.
      if (Status != ConnectionStatus.Connected) return;

      List<Position> contracts = GetOpenPositions();
      if (contracts.Count == 0) return;

      using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);

      var result = await LoadPositionsAsync(cancellationTokenSource).ConfigureAwait(false);
      if (result != null)
        UpdatePositions(result, contracts);
    }

    internal async Task<bool> SwitchMarginMode(CancellationTokenSource? cancellationTokenSource = null)
    {
      if (RestService?.IsDisposed ?? true)
      {
        ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.SwitchMarginMode");
        return false;
      }

      // The cache is cleared before the request, so it stays empty even if the call below fails.
      MarginModeCache.Clear();

      // One batch request covers every futures symbol returned by storage, all set to the
      // account's configured mode.
      List<Symbol> symbols = Exchange.SymbolStorage.GetSymbols(SymbolType.Future, true);
      KucoinMarginMode marginMode = Owner.Settings.MarginMode.ConvertMarginMode();

      int symbolsCount = symbols.Count;
      var symbolNames = new List<string>(symbolsCount);

      for (int i = 0; i < symbolsCount; i++)
        symbolNames.Add(symbols[i].Name);

      var body = new Dictionary<string, object>(StringComparer.Ordinal)
      {
        { "marginMode", marginMode.ToString() },
        { "symbols", symbolNames }
      };

      try
      {
        string requestBody = JsonConvert.SerializeObject(body);
        // A private source is always created so disposal stays here, never with the caller's
        // source.
        using var source = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        KucoinRestResponse<KucoinMarginModeData> response = await RestService
          .SendSignedAsync<KucoinRestResponse<KucoinMarginModeData>>("/api/v2/position/batchChangeMarginMode", HttpMethod.Post, SyncDateTime, 45000, source.Token, null, requestBody)
          .ConfigureAwait(false);

        // Per-symbol failures come back in the data, not as an exception; each is reported but the
        // method still returns true.
        if (response.Data?.Errors != null &&
            response.Data.Errors.Count > 0)
        {
          foreach (KucoinMarginModeErrorData item in response.Data.Errors)
          {
            new DefaultRestException(item.Message).ProcessException(ExchangeType, SymbolType, this);
          }
        }
      }
      catch (DefaultRestException exception)
      {
        exception.ProcessException(ExchangeType, SymbolType, this);
        return false;
      }
      catch (Exception exception)
      {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        return false;
      }

      return true;
    }
  }
