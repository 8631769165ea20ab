/*
 * Holds a per-frame snapshot of DOM view-model state that render areas receive as IRenderOptions.
 * The constructor reads scale, middle price and row, symbol, ticker price bounds, position and
 * ruler prices, the alert price and the density lifetime render version from a DomViewModel, and
 * keeps the frame's VisibleQuotes. The remaining flags, texts and widths are filled in afterwards
 * by whoever builds the frame. Areas such as the density lifetime column cast the options back to
 * this type to read them. GetVisualOrdersSignature lets callers detect order changes that the
 * VisualOrders setter cannot see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Quotes;

namespace TradeApp.Windows.DOM.Elements;

internal sealed class DomRenderOptions : IRenderOptions
{
    /// <summary>
    /// Starts as an empty dictionary from the constructor.
    /// </summary>
    private Dictionary<int, VisualOrder> _visualOrders;
    private long _scalePrice;
    /// <summary>
    /// Read once from the symbol's last ticker and null when there is no symbol or no ticker.
    /// </summary>
    private readonly long? _priceMin;
    private readonly long? _priceMax;
    private bool _isKeyFrame;
    private List<int> _processedCount;
    private long _middlePrice;
    private int _middleY;
    private Models.TradingSystem.Symbol? _symbol;
    private bool _isSubscribed, _isPreTrading;
    private bool _isVisualOrdersChanged;
    private long _visualOrdersSignature;
    private int _orderSpaceWidth;
    private List<int> _prevBuildTime;
    private VisibleQuotes? _quoteRenderElements;
    private bool _isMiddlePriceChanged = false;
    private bool _displayBottomTradeStats;
    private bool _hasPosition;
    private TimeZoneType _timeZoneType;
    private long _currentPrice, _startRulerPrice;
    private bool _sizeByVolumeDealsFeed;
    private bool _showOvalPrints;
    private bool _showDealsLine;
    private byte _minimalShortSymbolsCount;
    private bool _shouldRenderFundingLevel;
    private int _fundingLevelY;
    private string? _fundingPercentText, _fundingRemainingTimeText;
    private bool _shouldRenderMarkPriceDelta;
    private string? _markPriceDeltaText;
    private long _teamAlertPrice;
    private int _densityLifetimeRenderVersion;


    public long ScalePrice { get => _scalePrice; private set => _scalePrice = value; }
    public long? PriceMin => _priceMin;
    public long? PriceMax => _priceMax;
    public bool IsKeyFrame { get => _isKeyFrame; set => _isKeyFrame = value; }
    public List<int> ProcessedCount { get => _processedCount; private set => _processedCount = value; }
    public long MiddlePrice { get => _middlePrice; private set => _middlePrice = value; }
    public int MiddleY { get => _middleY; set => _middleY = value; }
    public Models.TradingSystem.Symbol? Symbol { get => _symbol; private set => _symbol = value; }
    public bool IsSubscribed { get => _isSubscribed; set => _isSubscribed = value; }
    public bool IsPreTrading { get => _isPreTrading; set => _isPreTrading = value; }
    public Dictionary<int, VisualOrder> VisualOrders
    {
        get => _visualOrders;
        set
        {
            // Only a new dictionary instance marks the orders as changed; adding, removing or
            // editing entries in the same instance leaves IsVisualOrdersChanged as it was.
            if (ReferenceEquals(_visualOrders, value))
                return;

            _visualOrders = value;
            _isVisualOrdersChanged = true;
        }
    }
    /// <summary>
    /// Nothing in this class clears the flag, so it stays true until a caller sets it back to
    /// false.
    /// </summary>
    public bool IsVisualOrdersChanged { get => _isVisualOrdersChanged; set => _isVisualOrdersChanged = value; }
    /// <summary>
    /// Stores a value produced by GetVisualOrdersSignature for callers to compare between frames;
    /// this class does not compute it on its own.
    /// </summary>
    public long VisualOrdersSignature { get => _visualOrdersSignature; set => _visualOrdersSignature = value; }
    public int OrderSpaceWidth { get => _orderSpaceWidth; set => _orderSpaceWidth = value; }
    public List<int> PrevBuildTime { get => _prevBuildTime; private set => _prevBuildTime = value; }
    public VisibleQuotes? QuoteRenderElements { get => _quoteRenderElements; private set => _quoteRenderElements = value; }
    public bool IsMiddlePriceChanged { get => _isMiddlePriceChanged; internal set => _isMiddlePriceChanged = value; }
    public bool DisplayBottomTradeStats { get => _displayBottomTradeStats; internal set => _displayBottomTradeStats = value; }
    public bool HasPosition { get => _hasPosition; internal set => _hasPosition = value; }
    public TimeZoneType TimeZone { get => _timeZoneType; set => _timeZoneType = value; }
    public long CurrentPrice { get => _currentPrice; internal set => _currentPrice = value; }
    public long StartRulerPrice { get => _startRulerPrice; internal set => _startRulerPrice = value; }
    public bool SizeByVolumeDealsFeed { get => _sizeByVolumeDealsFeed; set => _sizeByVolumeDealsFeed = value; }
    public bool ShowOvalPrints { get => _showOvalPrints; set => _showOvalPrints = value; }
    public bool ShowDealsLine { get => _showDealsLine; set => _showDealsLine = value; }
    public byte MinimalShortSymbolsCount { get => _minimalShortSymbolsCount; set => _minimalShortSymbolsCount = value; }
    public bool ShouldRenderFundingLevel { get => _shouldRenderFundingLevel; set => _shouldRenderFundingLevel = value; }
    public int FundingLevelY { get => _fundingLevelY; set => _fundingLevelY = value; }
    public string? FundingPercentText { get => _fundingPercentText; set => _fundingPercentText = value; }
    public string? FundingRemainingTimeText { get => _fundingRemainingTimeText; set => _fundingRemainingTimeText = value; }
    public bool ShouldRenderMarkPriceDelta { get => _shouldRenderMarkPriceDelta; set => _shouldRenderMarkPriceDelta = value; }
    public string? MarkPriceDeltaText { get => _markPriceDeltaText; set => _markPriceDeltaText = value; }
    public long TeamAlertPrice { get => _teamAlertPrice; private set => _teamAlertPrice = value; }
    public int DensityLifetimeRenderVersion { get => _densityLifetimeRenderVersion; private set => _densityLifetimeRenderVersion = value; }

    /// <summary>
    /// Values are read once here, so changes to the view model's scalar properties after
    /// construction are not seen by this instance.
    /// </summary>
    public DomRenderOptions(DomViewModel viewModel, VisibleQuotes quoteRenderElements)
    {
        _visualOrders = new Dictionary<int, VisualOrder>();
        ScalePrice = viewModel.RenderScalePrice;
        MiddlePrice = viewModel.MiddlePrice;
        MiddleY = viewModel.MiddleY;
        Symbol = viewModel.Symbol;
        Ticker? ticker = Symbol?.LastTicker;
        _priceMin = ticker?.PriceMin;
        _priceMax = ticker?.PriceMax;
        // These lists are assigned exactly as the view model returns them, with no copy made here.
        PrevBuildTime = viewModel.PrevBuildTime;
        ProcessedCount = viewModel.ProcessedCount;
        HasPosition = viewModel.HasPosition;
        CurrentPrice = viewModel.CurrentPrice;
        StartRulerPrice = viewModel.StartRangegRulerPrice;
        TeamAlertPrice = viewModel.CurrentPriceAlert;
        DensityLifetimeRenderVersion = viewModel.DensityLifetimeRenderVersion;
        QuoteRenderElements = quoteRenderElements;
    }

    /// <summary>
    /// Reduces the visible order layout to one long so that two frames can be compared by value.
    /// The mixing is FNV-1a style: each input is xored into the running value, which is then
    /// multiplied by the prime with unchecked wraparound. The visibility flag and the entry count
    /// go in first. Then, for each entry, its price, type flags, text, GTD remaining time and a
    /// combined related-order value are mixed in. Entries are taken in dictionary enumeration
    /// order, so the same entries enumerated in another order give a different result.
    /// </summary>
    internal static long GetVisualOrdersSignature(
        Dictionary<int, VisualOrder> visualOrders,
        bool isLimitOrdersVisible)
    {
        const long offsetBasis = unchecked((long)0xcbf29ce484222325);
        const long prime = 0x100000001b3;
        var signature = offsetBasis;
        signature = unchecked((signature ^ (isLimitOrdersVisible ? 1 : 0)) * prime);
        signature = unchecked((signature ^ visualOrders.Count) * prime);

        foreach (var (price, visualOrder) in visualOrders)
        {
            // `VisualOrder` is mutable and reaches DOM refresh after its related `Order`s have
            // already changed. Compare by value so a deferred aggregate refresh cannot reuse the
            // previous tooltip/classification data for the latest order state.
            signature = unchecked((signature ^ price) * prime);
            signature = unchecked((signature ^ (int)visualOrder.Types) * prime);
            signature = unchecked((signature ^ StringComparer.Ordinal.GetHashCode(visualOrder.Text)) * prime);
            signature = unchecked((signature ^ StringComparer.Ordinal.GetHashCode(visualOrder.GTDRemainingTime)) * prime);

            // Related orders are summed rather than chained, so their order within RelatedOrders
            // does not change the result. Each one counts by object identity, because
            // RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, combined with its
            // ModifyingStatus. Replacing an order object or changing its status therefore changes
            // the signature, while edits to other fields of the same object do not.
            long relatedSignature = 0;
            foreach (var relatedOrder in visualOrder.RelatedOrders)
                relatedSignature += unchecked((RuntimeHelpers.GetHashCode(relatedOrder) * prime) ^ (int)relatedOrder.ModifyingStatus) * prime;

            signature = unchecked((signature ^ relatedSignature) * prime);
        }

        return signature;
    }
}
