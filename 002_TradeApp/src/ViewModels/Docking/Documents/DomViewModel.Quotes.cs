using TradeApp.Windows.DOM.Elements.Quotes;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>The ladder's visible rows: the window around the middle price, and the read copies the renderer takes.</summary>
internal sealed partial class DomViewModel
{
    /// <summary>Rotating read copies; the one the renderer holds is never overwritten by the next publish.</summary>
    private readonly VisibleQuotes?[] _quotesReadCopies = new VisibleQuotes?[3];

    /// <summary>The working rows of another symbol are dropped, so the not-ready screen shows none of them.</summary>
    private void SyncReadySnapshotState()
    {
        using (_workingQuotesLock.EnterScope())
        {
            if (_workingQuotes.Symbol != null && !ReferenceEquals(_workingQuotes.Symbol, Symbol))
            {
                _workingQuotes.Clear();
                _workingQuotes.Symbol = null;
                _workingQuotesChanged = true;
            }
        }
    }

    /// <summary>
    /// Keeps the middle price on a row of the current scale; with none set yet, it starts between the
    /// symbol's best ask and best bid.
    /// </summary>
    private void RecalculateMiddlePrice()
    {
        var middlePrice = MiddlePrice;
        var symbol = Symbol;

        if (middlePrice <= 0 && symbol != null && symbol.OrderBook.IsReady)
            middlePrice = (symbol.OrderBook.BestAsk + symbol.OrderBook.BestBid) / 2;

        if (middlePrice > 0)
            MiddlePrice = VisibleQuotes.GetRowPrice(middlePrice, BestAsk, RenderScalePrice);
    }

    /// <summary>Lays the rows out again around the middle price: from the book once it has a snapshot, empty before.</summary>
    private void UpdateQuotesOffset()
    {
        if (OrderBookInitialized)
            EnsureSynchronizedVisibleQuotesCapacity();
        else
            InitNotReadyScreenSnapshot();
    }

    /// <summary>
    /// Fills the working rows with the window the quotes area shows (as many rows above the middle
    /// price as below it, one scale step apart), read from the merged book.
    /// </summary>
    /// <param name="refreshPriceText">If true, the cached price texts are rebuilt (accuracy or font changed).</param>
    private void EnsureSynchronizedVisibleQuotesCapacity(bool refreshPriceText = false)
    {
        var symbol = Symbol;
        if (symbol == null)
            return;

        var count = OwnerWindow?.QuotesArea?.PriceCount ?? 0;
        var middlePrice = MiddlePrice;
        var scalePrice = RenderScalePrice;

        _laidOutMiddlePrice = middlePrice;
        _laidOutScalePrice = scalePrice;
        _laidOutRowCount = count;

        var visibleQuotes = new VisibleQuotes(count * 2);
        lock (OrderBookSyncRoot)
        {
            for (var i = -count; i < count; i++)
            {
                var price = middlePrice + i * scalePrice;
                if (price < 0)
                    continue;

                visibleQuotes.TryAdd(price, GetQuoteRenderElement(price, refreshPriceText, symbol.OrderBook.IsAllowCrossed));
            }

            visibleQuotes.BestAsk = BestAsk;
            visibleQuotes.BestBid = BestBid;
        }

        visibleQuotes.AuctionMode = AuctionMode;
        visibleQuotes.AuctionPrice = GetAuctionPrice(scalePrice);
        visibleQuotes.Symbol = _mergedSymbol;
        visibleQuotes.RenderScalePrice = _mergedScalePrice;
        visibleQuotes.OrderBookGeneration = Volatile.Read(ref _visibleQuotesGeneration);

        using (_workingQuotesLock.EnterScope())
        {
            _workingQuotes = visibleQuotes;
            _workingQuotesChanged = true;
        }
    }

    /// <summary>
    /// After a display setting of the quotes changed (volumes or orders in dollars, accuracy, grid):
    /// the rows are formatted again from the book, price texts included.
    /// </summary>
    private void UpdateRenderObjectModel()
    {
        UpdateRenderScaleAccuracy();
        UpdateMinorAndMajorGridPrices();

        if (OrderBookInitialized)
            EnsureSynchronizedVisibleQuotesCapacity(true);
        else
            InitNotReadyScreenSnapshot();
    }

    /// <summary>The rows for this frame: the last published copy of the working rows.</summary>
    private VisibleQuotes GetVisibleQuotes() => GetReadySnapshot() ?? EmptyVisibleQuotes;
}
