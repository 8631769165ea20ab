namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// The DOM's scale in percent: one row spans a share of the price. The percent view stores a
/// percent (0.1 to 100 in steps of 0.1); the ladder itself steps in whole ticks per row (1 to
/// 100000), so each percent is turned into ticks at the symbol's last price, and back.
/// </summary>
internal sealed partial class DomViewModel
{
    private const int MaxScaleTicks = 100000;

    /// <summary>The real price percents are measured against: the last trade, else the best bid.</summary>
    private decimal? GetScaleReferencePrice()
    {
        var symbol = Symbol;
        if (symbol == null || symbol.TickSize <= 0)
            return null;

        var price = symbol.LastTick?.Price ?? 0;
        if (price <= 0)
            price = symbol.OrderBook.BestBid;
        return price > 0 ? symbol.GetRealPrice(price) : null;
    }

    /// <summary>The percent of the price one row of the given ticks spans; null with no price.</summary>
    private decimal? GetIdealScalePrice(int ticksPerRow)
    {
        if (GetScaleReferencePrice() is not { } price || ticksPerRow <= 0)
            return null;
        return ticksPerRow * Symbol!.TickSize / price * 100;
    }

    /// <summary>The ticks per row nearest to a percent of the price; the current scale with no price.</summary>
    private int GetApproximateValue(decimal percent)
    {
        if (GetScaleReferencePrice() is not { } price)
            return UserSettings.ScalePrice;
        var ticks = Math.Round(price * percent / 100 / Symbol!.TickSize, MidpointRounding.AwayFromZero);
        return (int)Math.Clamp(ticks, 1, MaxScaleTicks);
    }

    /// <summary>The most ticks per row that stay within the percent (at least one tick).</summary>
    private int FindMaxScalePrice(decimal percent)
    {
        if (GetScaleReferencePrice() is not { } price)
            return UserSettings.ScalePrice;
        var ticks = Math.Floor(price * percent / 100 / Symbol!.TickSize);
        return (int)Math.Clamp(ticks, 1, MaxScaleTicks);
    }

    /// <summary>The percent step (0.1 to 100) nearest to the span of the given ticks per row.</summary>
    private decimal FindClosestScalePercent(int ticksPerRow)
    {
        if (GetIdealScalePrice(ticksPerRow) is not { } percent)
            return 0.1m;
        return Math.Clamp(Math.Round(percent, 1, MidpointRounding.AwayFromZero), 0.1m, 100m);
    }

    /// <summary>A saved percent can be applied only once the symbol has a price to measure it against.</summary>
    private bool TryConvertScaleInPercentToPrice(decimal percent) =>
        percent > 0 && GetScaleReferencePrice() != null;

    private static bool HasWholePercent(decimal percent) => percent == decimal.Truncate(percent);

    /// <summary>
    /// Brings the tick loop's model to the scale the ladder now renders at: the price accuracy, the
    /// book's rows, the grid and the window around the middle price; clusters rebuild at the new scale.
    /// </summary>
    private void RecalculateScale()
    {
        _scalePrice = RenderScalePrice;
        UpdateRenderScaleAccuracy();

        if (OrderBookInitialized)
            UpdateOrderBookByRenderScalePrice();

        UpdateMinorAndMajorGridPrices();
        RecalculateMiddlePrice();
        UpdateQuotesOffset();
        NeedRebuildClustes = true;
    }
}
