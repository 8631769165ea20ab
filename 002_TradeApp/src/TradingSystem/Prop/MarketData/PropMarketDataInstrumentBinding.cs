/*
 * Keeps the instrument registry matched to the instrument source. At construction and on each
 * InstrumentsChanged event, every current instrument is initialized with the Prop provider, and
 * then the registry's whole set is replaced. One lock serializes these applies with disposal, so
 * no event after disposal can refill the registry. Disposal unhooks the event and empties the
 * registry.
 */
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Prop.Instruments;

namespace TradeApp.TradingSystem.Prop.MarketData;

/// <summary>
/// Binds loaded Prop symbols to the Prop market-data provider and keeps the instrument registry in sync.
/// </summary>
internal sealed class PropMarketDataInstrumentBinding : IDisposable
{
    private readonly IPropBraroroInstrumentSource instrumentSource;
    private readonly IPropMarketDataInstrumentRegistry instrumentRegistry;
    private readonly IMarketDataProvider marketDataProvider;
    private readonly object gate = new();
    /// <summary>
    /// 0 while live, 1 after disposal; the exchange lets a second Dispose return early.
    /// </summary>
    private int disposed;

    internal PropMarketDataInstrumentBinding(
        IPropBraroroInstrumentSource instrumentSource,
        IPropMarketDataInstrumentRegistry instrumentRegistry,
        IMarketDataProvider marketDataProvider)
    {
        ArgumentNullException.ThrowIfNull(instrumentSource);
        ArgumentNullException.ThrowIfNull(instrumentRegistry);
        ArgumentNullException.ThrowIfNull(marketDataProvider);
        // The provider and its exchange must both be Prop, or it throws before anything is
        // subscribed.
        if (marketDataProvider.Type != global::Braroro.Enums.MarketDataProviderType.Prop ||
            marketDataProvider.Exchange.Type != global::Braroro.Enums.ExchangeType.Prop)
        {
            throw new ArgumentException("The Prop instrument binding requires a Prop market-data provider.", nameof(marketDataProvider));
        }

        this.instrumentSource = instrumentSource;
        this.instrumentRegistry = instrumentRegistry;
        this.marketDataProvider = marketDataProvider;
        // Subscribing before the first apply means a change raised in between still triggers its
        // own apply.
        this.instrumentSource.InstrumentsChanged += OnInstrumentsChanged;
        ApplyCurrentInstruments();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return;
            }

            instrumentSource.InstrumentsChanged -= OnInstrumentsChanged;
            instrumentRegistry.ReplaceInstruments(Array.Empty<PropBraroroSymbol>());
        }
    }

    private void OnInstrumentsChanged(object? sender, EventArgs e) => ApplyCurrentInstruments();

    private void ApplyCurrentInstruments()
    {
        lock (gate)
        {
            if (Volatile.Read(ref disposed) == 1)
            {
                return;
            }

            // Read once, so the initialized instruments and the set handed to the registry are the
            // same collection.
            var instruments = instrumentSource.Instruments;
            foreach (var instrument in instruments)
            {
                instrument.Initialize(marketDataProvider);
            }

            // Replacement comes after initialization, so the registry only receives instruments
            // already initialized with the provider.
            instrumentRegistry.ReplaceInstruments(instruments);
        }
    }
}
