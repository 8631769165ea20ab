using System;

namespace TradeApp.Models.TradingSystem.AveragePrices;

/// <summary>
/// Direct calculation of the average position price (used to calculate the final profit)
/// </summary>
internal sealed class FixAveragePrice : AveragePriceBase
{
    /// <summary>
    /// Codirectional price sum (throug all codirectional trades)
    /// </summary>
    public Int128 CodirectionalPriceSum { get; set; }

    /// <summary>
    /// Size of position (throug all codirectional trades)
    /// </summary>
    public long CodirectionalSize { get; set; }

    /// <inheritdoc path="*" />
    public override void UpdatePrice()
    {
        // Zero size gives price 0 instead of dividing by zero; checked throws if the average
        // overflows long.
        Price = CodirectionalSize == 0
            ? 0
            : checked((long)(CodirectionalPriceSum / CodirectionalSize));
    }

    /// <inheritdoc path="*" />
    public override void Clear()
    {
        base.Clear();

        CodirectionalSize = 0;
        CodirectionalPriceSum = 0;
    }

    /// <inheritdoc path="*" />
    public override void Reset()
    {
        Clear();
    }

    /// <inheritdoc path="*" />
    public override void NewTrade(Trade execution, bool needClear = false)
    {
        base.NewTrade(execution, needClear);

        // Int128 holds price times quantity, e.g. 50_000_000_000 * 1_000_000 exceeds what long can
        // hold.
        CodirectionalPriceSum += (Int128)execution.Price * execution.Quantity;
        CodirectionalSize += execution.Quantity;
    }

    /// <inheritdoc path="*" />
    public override void DecreaseQuantity(long quantity, long sizeStep, long price)
    {
        // The sum is rebuilt from the current Price, so a decrease keeps the average unchanged;
        // call UpdatePrice first.
        var correctQuantity = CodirectionalSize - quantity;
        CodirectionalPriceSum = (Int128)Price * correctQuantity;
        CodirectionalSize = correctQuantity;
    }
}
