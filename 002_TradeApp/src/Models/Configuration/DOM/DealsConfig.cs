/*
 * Holds one order-book view's trade-filter thresholds (hide deals, hide volumes, remove deals),
 * each kept in lots and in USD, plus time-aggregation settings. Every decimal threshold is
 * mirrored as a long produced by Symbol.GetLong at a scale held in stepSizeCount or priceAccuracy.
 * UpdateLongValue takes those scales from a symbol, rescales every mirror and then reconciles lots
 * with USD at the best ask. The per-field "set locally" flags decide which values
 * ApplyGlobalSettings may overwrite and which side of each lots/USD pair is derived from the
 * other. Every setter except the three USD threshold setters raises OnGlobalSettingsChanged, and
 * only when the value actually changes.
 */
using System;
using System.Threading;

namespace TradeApp.Models.Configuration.DOM;

internal sealed class DealsConfig
{
    private decimal minVolumeToHideDeals;  // Минимальный объем фильтра Сделки
    private decimal minVolumeToHideVolumes; // Минимальный объем фильтра Объемы сделок
    private decimal minVolumeToRemoveDeals; // Минимальный объем для перемещения сделки в объемы (удалить из сделок)

    private decimal minVolumeToHideDealsInUSD;  // Минимальный объем фильтра Сделки в USD
    private decimal minVolumeToHideVolumesInUSD; // Минимальный объем фильтра Объемы сделок в USD
    private decimal minVolumeToRemoveDealsInUSD; // Минимальный объем для перемещения сделки в объемы (удалить из сделок) в USD

    internal const bool DefaultAggregateDeals = false; // Флаг объединения сделок в одну градацию по времени
    internal const int DefaultAggregateDealsRange = 0; // Интервал объединения сделок в одну градацию по времени, в МС
    internal const bool DefaultShowDealsLine = true; // Флаг отображения линии последней сделки

    internal const decimal DefaultMinVolumeToHideDeals = 0;
    internal const decimal DefaultMinVolumeToHideVolumes = 0;
    internal const decimal DefaultMinVolumeToRemoveDeals = 0;

    private bool aggregateDeals;
    private int aggregateDealsRange;

    /// <summary>
    /// Per-instance override markers: ApplyGlobalSettings skips any threshold whose lots or USD
    /// flag is set, and UpdateLotsAndUSDValues reads them to decide which side of a pair is the
    /// source.
    /// </summary>
    private bool isMinVolumeToHideDealsSetLocally;
    private bool isMinVolumeToHideDealsInUSDSetLocally;
    private bool isMinVolumeToHideVolumesSetLocally;
    private bool isMinVolumeToHideVolumesInUSDSetLocally;
    private bool isMinVolumeToRemoveDealsSetLocally;
    private bool isMinVolumeToRemoveDealsInUSDSetLocally;
    
    private bool isAggregateDealsSetLocally;
    private bool isAggregateDealsRangeSetLocally;
    
    /// <summary>
    /// Backing delegate for OnGlobalSettingsChanged. The event accessors update it with
    /// compare-and-swap loops rather than a lock.
    /// </summary>
    private EventHandler onGlobalSettingsChanged;

    /// <summary>
    /// Both scales start at 8 and keep that value until UpdateLongValue replaces them with the
    /// symbol's own counts. Clone copies them so the clone's long mirrors use the same scale.
    /// </summary>
    private byte stepSizeCount = 8; // Количество знаков массы (по умолчанию 8)
    private byte priceAccuracy = 8; // Количество знаков цены (по умолчанию 8)
    
    /// <summary>
    /// Prefix used by GetLogText.
    /// </summary>
    private const string RootText = nameof(DealsConfig);

    public event EventHandler OnGlobalSettingsChanged
    {
        add
        {
            // Lock-free add: build the combined list from a snapshot, then publish it only if the
            // field still holds that snapshot. If another thread changed the field in between,
            // CompareExchange returns the newer list and the loop retries with it, so no
            // subscription is lost.
            EventHandler current = onGlobalSettingsChanged;
            EventHandler expected;
            do
            {
                expected = current;
                var combined = (EventHandler)Delegate.Combine(expected, value);
                current = Interlocked.CompareExchange(ref onGlobalSettingsChanged, combined, expected);
            }
            while (current != expected);
        }
        remove
        {
            // Same retry loop for removal. Removing a handler that is not subscribed yields an
            // equal list, so the swap succeeds on the first pass and nothing changes.
            EventHandler current = onGlobalSettingsChanged;
            EventHandler expected;
            do
            {
                expected = current;
                var reduced = (EventHandler)Delegate.Remove(expected, value);
                current = Interlocked.CompareExchange(ref onGlobalSettingsChanged, reduced, expected);
            }
            while (current != expected);
        }
    }

    /// <summary>
    /// The fields already start at zero, so every setter here hits its equality guard and returns
    /// early. The long mirrors, including AggregateDealsRangeInTicks, therefore stay at their
    /// default of 0, and no event fires.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public DealsConfig()
    {
        MinVolumeToHideDeals = decimal.Zero;
        MinVolumeToHideVolumes = decimal.Zero;
        MinVolumeToRemoveDeals = decimal.Zero;
        AggregateDeals = false;
        AggregateDealsRange = 0;
    }

    public decimal MinVolumeToHideDeals
    {
        get => minVolumeToHideDeals;
        set
        {
            // This guard skips both the rescaling and the notification when the value is
            // unchanged. The same pattern appears in every setter below.
            if (minVolumeToHideDeals == value)
                return;

            minVolumeToHideDeals = value;
            // Lot thresholds are scaled with the quantity digit count. A later UpdateLongValue
            // call rescales this mirror if the symbol's counts differ from the current ones.
            MinVolumeToHideDealsLong = Models.TradingSystem.Symbol.GetLong(value, stepSizeCount);
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long MinVolumeToHideDealsLong { get; private set; }

    public decimal MinVolumeToHideDealsInUSD
    {
        get => minVolumeToHideDealsInUSD;
        set
        {
            if (minVolumeToHideDealsInUSD == value)
                return;

            // The USD setters refresh only their long mirror and raise no event. Their scale is
            // priceAccuracy, which UpdateLongValue sets to the sum of the step and tick digit
            // counts, matching a quantity multiplied by a price.
            minVolumeToHideDealsInUSD = value;
            MinVolumeToHideDealsInUSDLong = Models.TradingSystem.Symbol.GetLong(value, priceAccuracy);
        }
    }

    public long MinVolumeToHideDealsInUSDLong { get; private set; }

    public bool IsMinVolumeToHideDealsSetLocally
    {
        get => isMinVolumeToHideDealsSetLocally;
        set
        {
            if (isMinVolumeToHideDealsSetLocally == value)
                return;

            isMinVolumeToHideDealsSetLocally = value; 
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsMinVolumeToHideDealsInUSDSetLocally
    {
        get => isMinVolumeToHideDealsInUSDSetLocally;
        set
        {
            if (isMinVolumeToHideDealsInUSDSetLocally == value)
                return;

            isMinVolumeToHideDealsInUSDSetLocally = value; 
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal MinVolumeToHideVolumes
    {
        get => minVolumeToHideVolumes;
        set
        {
            if (minVolumeToHideVolumes == value)
                return;

            minVolumeToHideVolumes = value;
            MinVolumeToHideVolumesLong = Models.TradingSystem.Symbol.GetLong(value, stepSizeCount);
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long MinVolumeToHideVolumesLong { get; private set; }

    public decimal MinVolumeToHideVolumesInUSD
    {
        get => minVolumeToHideVolumesInUSD;
        set
        {
            if (minVolumeToHideVolumesInUSD == value)
                return;

            minVolumeToHideVolumesInUSD = value;
            MinVolumeToHideVolumesInUSDLong = Models.TradingSystem.Symbol.GetLong(value, priceAccuracy);
        }
    }

    public decimal MinVolumeToHideVolumesInUSDLong { get; private set; }

    public bool IsMinVolumeToHideVolumesSetLocally
    {
        get => isMinVolumeToHideVolumesSetLocally;
        set
        {
            if (isMinVolumeToHideVolumesSetLocally == value)
                return;

            isMinVolumeToHideVolumesSetLocally = value;
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsMinVolumeToHideVolumesInUSDSetLocally
    {
        get => isMinVolumeToHideVolumesInUSDSetLocally;
        set
        {
            if (isMinVolumeToHideVolumesInUSDSetLocally == value)
                return;

            isMinVolumeToHideVolumesInUSDSetLocally = value; 
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsMinVolumeToRemoveDealsInUSDSetLocally
    {
        get => isMinVolumeToRemoveDealsInUSDSetLocally;
        set
        {
            if (isMinVolumeToRemoveDealsInUSDSetLocally == value)
                return;

            isMinVolumeToRemoveDealsInUSDSetLocally = value; 
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal MinVolumeToRemoveDeals
    {
        get => minVolumeToRemoveDeals;
        set
        {
            if (minVolumeToRemoveDeals == value)
                return;

            minVolumeToRemoveDeals = value;
            MinVolumeToRemoveDealsLong = Models.TradingSystem.Symbol.GetLong(value, stepSizeCount);
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long MinVolumeToRemoveDealsLong { get; private set; }

    public decimal MinVolumeToRemoveDealsInUSD
    {
        get => minVolumeToRemoveDealsInUSD;
        set
        {
            if (minVolumeToRemoveDealsInUSD == value)
                return;

            minVolumeToRemoveDealsInUSD = value;
            MinVolumeToRemoveDealsInUSDLong = Models.TradingSystem.Symbol.GetLong(value, priceAccuracy);
        }
    }

    public decimal MinVolumeToRemoveDealsInUSDLong { get; private set; }

    public bool IsMinVolumeToRemoveDealsSetLocally
    {
        get => isMinVolumeToRemoveDealsSetLocally;
        set
        {
            if (isMinVolumeToRemoveDealsSetLocally == value)
                return;

            isMinVolumeToRemoveDealsSetLocally = value; 
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool AggregateDeals
    {
        get => aggregateDeals;
        set
        {
            if (aggregateDeals == value)
                return;

            aggregateDeals = value;
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int AggregateDealsRange
    {
        get => aggregateDealsRange;
        set
        {
            if (aggregateDealsRange == value)
                return;

            aggregateDealsRange = value;
            // Converts milliseconds to TimeSpan ticks (1 ms = 10,000 ticks of 100 ns), so 250 ms
            // becomes 2,500,000. The long literal makes the product long, so large int ranges
            // cannot overflow.
            AggregateDealsRangeInTicks = aggregateDealsRange * 10000L;
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long AggregateDealsRangeInTicks { get; private set; }

    public bool IsAggregateDealsSetLocally
    {
        get => isAggregateDealsSetLocally;
        set
        {
            if (isAggregateDealsSetLocally == value)
                return;

            isAggregateDealsSetLocally = value;
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsAggregateDealsRangeSetLocally
    {
        get => isAggregateDealsRangeSetLocally;
        set
        {
            if (isAggregateDealsRangeSetLocally == value)
                return;

            isAggregateDealsRangeSetLocally = value;
            onGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// This method must run before UpdateLotsAndUSDValues can give meaningful results, because the
    /// reconciliation reads the long mirrors rescaled here. The mirrors are assigned directly, so
    /// this step raises no event.
    /// </summary>
    public void UpdateLongValue(Models.TradingSystem.Symbol symbol)
    {
        var priceAccuracy = symbol.TickSizeCount;
        var stepSizeCount = symbol.StepSizeCount;

        this.stepSizeCount = stepSizeCount;
        // The USD scale is the sum of both counts. For example, StepSizeCount 3 and TickSizeCount
        // 2 give priceAccuracy 5 and stepSizeCount 3.
        this.priceAccuracy = (byte)(stepSizeCount + priceAccuracy);

        MinVolumeToHideDealsLong = Models.TradingSystem.Symbol.GetLong(minVolumeToHideDeals, this.stepSizeCount);
        MinVolumeToHideVolumesLong = Models.TradingSystem.Symbol.GetLong(minVolumeToHideVolumes, this.stepSizeCount);
        MinVolumeToRemoveDealsLong = Models.TradingSystem.Symbol.GetLong(minVolumeToRemoveDeals, this.stepSizeCount);

        MinVolumeToHideDealsInUSDLong = Models.TradingSystem.Symbol.GetLong(minVolumeToHideDealsInUSD, this.priceAccuracy);
        MinVolumeToHideVolumesInUSDLong = Models.TradingSystem.Symbol.GetLong(minVolumeToHideVolumesInUSD, this.priceAccuracy);
        MinVolumeToRemoveDealsInUSDLong = Models.TradingSystem.Symbol.GetLong(minVolumeToRemoveDealsInUSD, this.priceAccuracy);

        // Reconciliation runs last so it works from mirrors at the new scale. Any threshold it
        // assigns through a setter is rescaled again and may raise the event.
        UpdateLotsAndUSDValues(symbol);
    }

    internal DealsConfig Clone()
    {
        // The initializer runs in textual order, so the scale fields are copied before the
        // threshold setters use them to compute the long mirrors. The event delegate is not
        // copied, so the clone starts with no subscribers.
        return new DealsConfig
        {
            stepSizeCount = stepSizeCount,
            priceAccuracy = priceAccuracy,
            MinVolumeToHideDeals = MinVolumeToHideDeals,
            MinVolumeToHideDealsInUSD = MinVolumeToHideDealsInUSD,
            MinVolumeToHideVolumes = MinVolumeToHideVolumes,
            MinVolumeToHideVolumesInUSD = MinVolumeToHideVolumesInUSD,
            MinVolumeToRemoveDeals = MinVolumeToRemoveDeals,
            MinVolumeToRemoveDealsInUSD = MinVolumeToRemoveDealsInUSD,
            AggregateDeals = AggregateDeals,
            IsAggregateDealsSetLocally = IsAggregateDealsSetLocally,
            AggregateDealsRange = AggregateDealsRange,
            IsAggregateDealsRangeSetLocally = IsAggregateDealsRangeSetLocally,
            IsMinVolumeToHideDealsSetLocally = IsMinVolumeToHideDealsSetLocally,
            IsMinVolumeToHideVolumesSetLocally = IsMinVolumeToHideVolumesSetLocally,
            IsMinVolumeToHideDealsInUSDSetLocally = IsMinVolumeToHideDealsInUSDSetLocally,
            IsMinVolumeToHideVolumesInUSDSetLocally = IsMinVolumeToHideVolumesInUSDSetLocally,
            IsMinVolumeToRemoveDealsInUSDSetLocally = IsMinVolumeToRemoveDealsInUSDSetLocally,
            IsMinVolumeToRemoveDealsSetLocally = IsMinVolumeToRemoveDealsSetLocally
        };
    }

    /// <summary>
    /// The direction of reconciliation depends on ProductContext.Current.IsCrypto. For stocks the
    /// USD flags choose the source side, and for crypto the lot flags do.
    /// </summary>
    internal void UpdateLotsAndUSDValues(Models.TradingSystem.Symbol symbol)
    {
        if (Core.Product.ProductContext.Current.IsCrypto)
        {
            UpdateLotsAndUSDValuesForCrypto(symbol);
            return;
        }
        
        UpdateLotsAndUSDValuesForStocks(symbol);
    }

    
    /// <summary>
    /// Обновление USD и лотов для акций
    /// </summary>
    private void UpdateLotsAndUSDValuesForStocks(Models.TradingSystem.Symbol symbol)
    {
        // Stocks: a locally set USD value is converted to lots. Otherwise the USD value is
        // recomputed from the lot quantity times the best ask and rounded up to a whole amount, so
        // a quantity of 3 at 10.25 gives 30.75, stored as 31.
        if (IsMinVolumeToHideDealsInUSDSetLocally)
        {
            MinVolumeToHideDeals = symbol.GetLotsFromUSD(MinVolumeToHideDealsInUSD);
        }
        else
        {
            // This assignment goes through the USD setter, which updates only the USD long mirror
            // and raises no event.
            MinVolumeToHideDealsInUSD = decimal.Ceiling(symbol.GetRealQuantity(MinVolumeToHideDealsLong) * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        }

        if (IsMinVolumeToHideVolumesInUSDSetLocally)
        {
            MinVolumeToHideVolumes = symbol.GetLotsFromUSD(MinVolumeToHideVolumesInUSD);
        }
        else
        {
            MinVolumeToHideVolumesInUSD = decimal.Ceiling(symbol.GetRealQuantity(MinVolumeToHideVolumesLong) * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        }

        if (IsMinVolumeToRemoveDealsInUSDSetLocally)
        {
            MinVolumeToRemoveDeals = symbol.GetLotsFromUSD(MinVolumeToRemoveDealsInUSD);
        }
        else
        {
            MinVolumeToRemoveDealsInUSD = decimal.Ceiling(symbol.GetRealQuantity(MinVolumeToRemoveDealsLong) * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        }
    }

    
    /// <summary>
    /// Обновление USD и лотов для криптовалют
    /// </summary>
    private void UpdateLotsAndUSDValuesForCrypto(Models.TradingSystem.Symbol symbol)
    {
        // Crypto reverses the stock rule. A locally set lot value is the source and its USD
        // equivalent is recomputed at the best ask, rounded up. Otherwise the lot value is derived
        // from the USD value.
        if (IsMinVolumeToHideDealsSetLocally)
        {
            MinVolumeToHideDealsInUSD = decimal.Ceiling(symbol.GetRealQuantity(MinVolumeToHideDealsLong) * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        }
        else
        {
            MinVolumeToHideDeals = symbol.GetLotsFromUSD(MinVolumeToHideDealsInUSD);
        }

        if (IsMinVolumeToHideVolumesSetLocally)
        {
            MinVolumeToHideVolumesInUSD = decimal.Ceiling(symbol.GetRealQuantity(MinVolumeToHideVolumesLong) * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        }
        else
        {
            MinVolumeToHideVolumes = symbol.GetLotsFromUSD(MinVolumeToHideVolumesInUSD);
        }

        if (IsMinVolumeToRemoveDealsSetLocally)
        {
            MinVolumeToRemoveDealsInUSD = decimal.Ceiling(symbol.GetRealQuantity(MinVolumeToRemoveDealsLong) * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        }
        else
        {
            MinVolumeToRemoveDeals = symbol.GetLotsFromUSD(MinVolumeToRemoveDealsInUSD);
        }
    }

    /// <summary>
    /// Returns true if any one of the eight override flags is set, covering both sides of each
    /// threshold and both aggregation settings.
    /// </summary>
    internal bool IsLocalChanged()
    {
        return IsMinVolumeToHideDealsSetLocally 
            || IsMinVolumeToHideDealsInUSDSetLocally 
            || IsMinVolumeToHideVolumesSetLocally 
            || IsMinVolumeToHideVolumesInUSDSetLocally 
            || IsMinVolumeToRemoveDealsSetLocally 
            || IsMinVolumeToRemoveDealsInUSDSetLocally 
            || IsAggregateDealsSetLocally 
            || IsAggregateDealsRangeSetLocally;
    }

    /// <summary>
    /// Each chained assignment sets the right-hand property to false first, then assigns that
    /// result to the left-hand one. Every flag that actually flips raises the event through its
    /// setter.
    /// </summary>
    internal void ResetLocalSetupState()
    {
        IsMinVolumeToHideDealsSetLocally = 
        IsMinVolumeToHideDealsInUSDSetLocally = false;

        IsMinVolumeToHideVolumesSetLocally =
        IsMinVolumeToHideVolumesInUSDSetLocally = false;

        IsMinVolumeToRemoveDealsSetLocally =
        IsMinVolumeToRemoveDealsInUSDSetLocally = false;

        IsAggregateDealsSetLocally = false; // Флаг объединения сделок в одну градацию по времени

        IsAggregateDealsRangeSetLocally = false; // Интервал объединения сделок в одну градацию по времени, в МС;
    }

    /// <summary>
    /// A threshold takes the per-symbol-type value only when neither its lot flag nor its USD flag
    /// is set. ValuesInLots decides which side receives the effective value, and the other side is
    /// zeroed. The aggregation settings come from the exchange-wide config instead, each guarded by
    /// its own flag.
    /// </summary>
    internal void ApplyGlobalSettings(Models.Configuration.App.BaseDOMExchangeConfig globalSettings,
        Models.Configuration.App.BaseDOMExchangeBySymbolTypeConfig configBySymbolType)
    {
        if (!IsMinVolumeToHideDealsSetLocally && !IsMinVolumeToHideDealsInUSDSetLocally)
        {
            if (configBySymbolType.ValuesInLots)
            {
                MinVolumeToHideDeals = configBySymbolType.EffectiveMinVolumeToHideDeals;
                // Zeroing the opposite side leaves one authoritative value per pair.
                // UpdateLotsAndUSDValues can later derive the zeroed side from it.
                MinVolumeToHideDealsInUSD = 0;
            }
            else
            {
                MinVolumeToHideDeals = 0;
                MinVolumeToHideDealsInUSD = configBySymbolType.EffectiveMinVolumeToHideDeals;
            }
        }

        if (!IsMinVolumeToHideVolumesSetLocally && !IsMinVolumeToHideVolumesInUSDSetLocally)
        {
            if (configBySymbolType.ValuesInLots)
            {
                MinVolumeToHideVolumes = configBySymbolType.EffectiveMinVolumeToHideVolumes;
                MinVolumeToHideVolumesInUSD = 0;
            }
            else
            {
                MinVolumeToHideVolumes = 0;
                MinVolumeToHideVolumesInUSD = configBySymbolType.EffectiveMinVolumeToHideVolumes;
            }
        }

        if (!IsMinVolumeToRemoveDealsSetLocally && !IsMinVolumeToRemoveDealsInUSDSetLocally)
        {
            if (configBySymbolType.ValuesInLots)
            {
                MinVolumeToRemoveDeals = configBySymbolType.EffectiveMinVolumeToRemoveDeals;
                MinVolumeToRemoveDealsInUSD = 0;
            }
            else
            {
                MinVolumeToRemoveDeals = 0;
                MinVolumeToRemoveDealsInUSD = configBySymbolType.EffectiveMinVolumeToRemoveDeals;
            }
        }

        if (!IsAggregateDealsSetLocally)
        {
            AggregateDeals = globalSettings.AggregateDeals;
        }

        if (!IsAggregateDealsRangeSetLocally)
        {
            AggregateDealsRange = globalSettings.AggregateDealsRange;
        }
    }
    
    /// <summary>
    /// Builds "DealsConfig.First.Second" from the first two arguments, so GetLogText("A", "B")
    /// yields "DealsConfig.A.B". Any further arguments are ignored, and fewer than two throw
    /// IndexOutOfRangeException.
    /// </summary>
    private string GetLogText(params object[] properties) => $"{RootText}.{properties[0]}.{properties[1]}";
}
