/*
 * Connects the OKX market-data provider in stages: it finds a reachable regional zone, builds a
 * REST service for that zone, loads symbols when they are not loaded yet, checks server time, and
 * only then opens the feed and subscribes listings. Zone search runs through a lazily created
 * region probe that calls OnTestRequestAsync for each zone it tries. Any failed stage before the
 * feed opens sets Status back to Disconnected and returns false. WaitForActionAsync spaces two
 * kinds of requests using one semaphore and two timestamps, and DisconnectSocket tears a socket
 * down.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData
{
  internal sealed partial class OKXMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, IBusSender
  {
    private async Task DisconnectSocket(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
      // Removing the handler first keeps any status change raised by the disconnect from reaching
      // HandleConnectionStatusChanged.
      if (unsubscribeStatusChanged)
        webSocket.StatusChanged -= HandleConnectionStatusChanged;
      await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
      webSocket.Dispose();
    }

    private async Task<bool> LoadAccountLocationAsync()
    {
      // The lock stops two concurrent connects from each building a probe; the same probe is then
      // reused on later connects.
      using (this._lockObj.EnterScope())
        this._regionProbe ??= new OKXRegionProbe(
          probeAsync: new Func<OKXLocationZone, Task>(OnTestRequestAsync),
          logger: ProgramCore.LogManager);
      // No value here means that no zone answered the probe.
      OKXLocationZone? okxLocationZone = await this._regionProbe.FindZoneAsync(this.SymbolType, this.Exchange.ProxyType, this.Proxy != null)
        .ConfigureAwait(false);
      if (!okxLocationZone.HasValue)
        return false;
      this._locationZone = okxLocationZone.Value;
      return true;
    }

    /// <summary>
    /// Each probe builds its own REST service for the zone's URL and asks for server time; a
    /// failure or the 120-second timeout surfaces as an exception to the probe. A preset handler
    /// stays open after the probe, for the REST service that CreateRestService builds on it.
    /// </summary>
    private async Task OnTestRequestAsync(OKXLocationZone zone)
    {
      using OKXRestService restService = new((this._restHandler == null
          ? HttpUtility.SetupSecurityProtocol(this.Proxy?.ConvertToHTTPProxy(), null)
          : new HttpClient(this._restHandler, false)), OKXConsts.GetRestUrl(zone), this.Proxy != null);
      using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(120.0));
      await restService.SendPublicAsync<OKXRestResponse>("/api/v5/public/time", HttpMethod.Get,
          cancellation.Token, null, null)
        .ConfigureAwait(false);
    }

    /// <summary>
    /// Each kind of request keeps its own last-request time, so the two kinds are spaced apart
    /// separately. For example, with delay 200 and the last request 50 ms ago, the call waits 150
    /// ms. The semaphore lets one caller at a time check and stamp, so later callers queue behind
    /// the wait.
    /// </summary>
    private async Task WaitForActionAsync(bool isLatest, int delay)
    {
      await this._concurrencySemaphore.WaitAsync().ConfigureAwait(false);
      try
      {
        TimeSpan timeSpan = DateTime.UtcNow - (isLatest ? this._latestRequestTime : this._defaultRequestTime);
        if (timeSpan.TotalMilliseconds < delay)
          await Task.Delay(delay - (int)timeSpan.TotalMilliseconds).ConfigureAwait(false);
        // The stamp is taken after the wait, so the next caller measures from when this request
        // was released.
        if (isLatest)
          this._latestRequestTime = DateTime.UtcNow;
        else
          this._defaultRequestTime = DateTime.UtcNow;
      }
      finally
      {
        this._concurrencySemaphore.Release();
      }
    }

    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource)
    {
      // A connected provider returns false rather than true.
      if (this.Status == ConnectionStatus.Connected)
        return false;
      this.Status = ConnectionStatus.Connecting;
      try
      {
        // The old REST service is released before the zone is probed, because CreateRestService
        // below builds a new one for the found zone.
        this.RestService?.Dispose();
        if (!await this.LoadAccountLocationAsync().ConfigureAwait(false))
        {
          this.Status = ConnectionStatus.Disconnected;
          return false;
        }

        this.RestService = this.CreateRestService();
        // Symbols are fetched here only once per provider and only when gRPC has not supplied
        // them.
        if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !this._symbolsLoaded)
        {
          if (!await TradingCore.SymbolsManager
                .GetSymbolsByExchangesAsync((IMarketDataProvider)this, cancellationTokenSource).ConfigureAwait(false))
          {
            this.Status = ConnectionStatus.Disconnected;
            return false;
          }

          this._symbolsLoaded = true;
        }
      }
      catch (DefaultRestException ex)
      {
        ex.ProcessException(this.Exchange.Type, this.SymbolType);
        this.Status = ConnectionStatus.Disconnected;
        return false;
      }
      catch (Exception ex)
      {
        ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError,
          new object[] { this.Type, this.SymbolType }, ex);
        this.Status = ConnectionStatus.Disconnected;
        return false;
      }

      // A null server time counts as a failed connect.
      long? nullable = await this.GetServerTimeAsync().ConfigureAwait(false);
      if (!nullable.HasValue)
      {
        this.Status = ConnectionStatus.Disconnected;
        return false;
      }

      // From here the feed is open, and Status is not reset even if the symbol fetch below returns
      // false.
      this.HandleOpen();
      this.StartStatusTask();
      this.SubscribeListing(this.Storage.GetSymbols(this.SymbolType,
        TradeStatus.PreTrading, true));
      // If the symbols manager is already connected this returns true; otherwise the result of a
      // fresh symbol fetch, made without the cancellation source, is returned.
      return TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
             await TradingCore.SymbolsManager
               .GetSymbolsByExchangesAsync((IMarketDataProvider)this).ConfigureAwait(false);
    }
  }
}
