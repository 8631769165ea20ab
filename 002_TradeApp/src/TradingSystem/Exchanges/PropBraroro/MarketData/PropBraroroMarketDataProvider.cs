/*
 * Serves market data for the exchange through a single Unified by-type provider, and watchlist and
 * listing subscriptions are not supported. Connecting runs that provider's connection under a
 * Polly retry that keeps retrying, raises the symbol-loaded event on success and marks this
 * provider connected. Status follows the inner provider through a status-changed handler that
 * InitInternalProviders attaches and DisposeAsync detaches. The connection states for the market
 * data server and the history server are both read from that same inner provider.
 */
using System.Threading;
using Polly;
using Polly.Retry;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

internal sealed class PropBraroroMarketDataProvider(
    MarketDataProviderType type,
    IExchange exchange,
    ExchangeCredential credential,
    HttpMessageHandler? handler = null)
    : BaseRootMarketDataProvider(type, exchange, credential, handler)
{
    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true,
        bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true,
        bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    public override void SubscribeListing(List<Symbol> symbols)
    {
        throw new NotSupportedException();
    }

    public override void UnsubscribeListing(Symbol symbols)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The requested type is ignored, so every type resolves to the Unified provider.
    /// </summary>
    public override IMarketDataProvider GetMarketDataProvider(SymbolType type)
    {
        return SymbolTypeDataProviders[SymbolType.Unified];
    }

    public override async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var ct = cancellationTokenSource?.Token ?? CancellationToken.None;
        // Retries start near 2 s and grow exponentially with jitter up to 60 s, with no practical
        // limit on attempts; only thrown exceptions trigger a retry, so a false result ends the
        // pipeline.
        var options = new RetryStrategyOptions<bool>
        {
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            Delay = TimeSpan.FromSeconds(2),
            MaxDelay = TimeSpan.FromSeconds(60),
            MaxRetryAttempts = int.MaxValue,
            ShouldHandle = new PredicateBuilder<bool>().Handle<Exception>(),
            OnRetry = args =>
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataReconnecting, Type,
                    $"Reconnecting in {args.RetryDelay.TotalSeconds} sec...");

                return new ValueTask();
            }
        };
        var pipeline = new ResiliencePipelineBuilder<bool>().AddRetry(options).Build();
        return await pipeline.ExecuteAsync(RetryConnectAsync, ct).ConfigureAwait(false);

        async ValueTask<bool> RetryConnectAsync(CancellationToken t)
        {
            // Returning false instead of throwing stops the retries when market data is disabled
            // on the exchange, the source is cancelled or the location is restricted.
            if (!Exchange.MarketDataProvider.IsEnabled) return false;
            if (cancellationTokenSource?.IsCancellationRequested == true || IsDisabledByRestrictedLocation)
                return false;

            var status = Status;
            // A provider that is already connected or disabled is left unchanged, and the call
            // reports false.
            if (status is ConnectionStatus.Connected or ConnectionStatus.Disabled) return false;

            Status = ConnectionStatus.Connecting;

            try
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataConnecting, Type);
                var isConnected = await Task
                    .Run(async () =>
                    {
                        // A linked source is created because the inner ConnectAsync takes a
                        // CancellationTokenSource rather than a token; it is disposed when the
                        // lambda finishes.
                        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(t);
                        var connected = await GetMarketDataProvider(SymbolType.Unified)
                            .ConnectAsync(linkedTokenSource).ConfigureAwait(false);
                        if (connected)
                            TradingCore.SymbolsManager.RaiseSymbolLoaded(Exchange.Type, SymbolType.Unified);
                        return connected;
                    }, t)
                    .ConfigureAwait(false);
                if (isConnected)
                {
                    ProviderConnected();
                    ProgramCore.LogManager.Logging(AppNotification.MarketDataConnected, Type);
                    return true;
                }

                // A false result becomes an exception, so the retry strategy schedules another
                // attempt.
                await DisconnectAsync().ConfigureAwait(false);
                throw new DefaultRestException("Status is not connected");
            }
            catch (Exception ex)
            {
                // Each failed attempt is logged and passed through DisconnectAsync before the
                // exception is rethrown to the retry strategy.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
                await DisconnectAsync().ConfigureAwait(false);
                throw;
            }
        }
    }

    public ExchangeStatus GetMarketDataServerConnectionStatus()
    {
        // The cast relies on the Unified entry always being a PropBraroroMarketDataByTypeProvider,
        // as InitInternalProviders registers it.
        var marketDataByTypeProvider = (PropBraroroMarketDataByTypeProvider)SymbolTypeDataProviders[SymbolType.Unified];
        return marketDataByTypeProvider.ShortMarketDataStatus;
    }

    public ExchangeStatus GetHistoryServerConnectionStatus()
    {
        var marketDataByTypeProvider = (PropBraroroMarketDataByTypeProvider)SymbolTypeDataProviders[SymbolType.Unified];
        return marketDataByTypeProvider.ShortHistoryStatus;
    }

    public override async ValueTask DisposeAsync()
    {
        // Handlers are detached before base disposal, so status changes from the inner provider no
        // longer reach this instance.
        foreach (var dp in SymbolTypeDataProviders) dp.Value.OnStatusChanged -= OnSymbolDataProviderStatusChanged;
        await base.DisposeAsync().ConfigureAwait(false);
    }

    protected override void InitInternalProviders(HttpMessageHandler? handler)
    {
        // Only the Unified key is registered; GetMarketDataProvider and both status getters depend
        // on this entry.
        SymbolTypeDataProviders.Add(SymbolType.Unified,
            new PropBraroroMarketDataByTypeProvider(Type, SymbolType.Unified, Exchange, handler));

        // After this, Status mirrors every status change that the inner provider raises.
        foreach (var dataProvider in SymbolTypeDataProviders)
            dataProvider.Value.OnStatusChanged += OnSymbolDataProviderStatusChanged;

        base.InitInternalProviders(handler);
    }

    private void OnSymbolDataProviderStatusChanged(object? sender, ConnectionStatus e)
    {
        Status = e;
    }
}
