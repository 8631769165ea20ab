using System.Runtime.InteropServices;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

/// <summary>
/// Price level carried by the Prop market-depth payload.
/// </summary>
/// <param name="rawPrice">Price multiplied by the Prop wire scale.</param>
/// <param name="size">Available size. Zero removes the level from the book.</param>
[StructLayout(LayoutKind.Auto)]
internal readonly struct PropMarketDepthLevel(
    long rawPrice,
    long size)
{
    /// <summary>
    /// Gets the Prop-native scaled price.
    /// </summary>
    internal long RawPrice { get; } = rawPrice;

    /// <summary>
    /// Gets the current visible size at the price. Zero means a removal.
    /// </summary>
    internal long Size { get; } = size;
}
