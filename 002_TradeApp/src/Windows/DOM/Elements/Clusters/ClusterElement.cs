/*
 * Accumulates the buy and sell volume traded in one price cell of a cluster chart and picks the
 * gradient paint that shades the cell by delta. AddDeal feeds ticks in, and GetSum and GetDelta
 * read the totals in volume or money. GetDeltaColor maps the buy/sell balance against the column
 * maxima onto an eight-slot gradient. Once the column is closed, it reuses the slot it chose
 * earlier.
 */
using System;
using System.Runtime.CompilerServices;
using Braroro.Enums;
using SkiaSharp;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Windows.DOM.Elements.Clusters;

// Инстанс элемента в ячейке в кластерном графике

internal sealed class ClusterElement
{
    /// <summary>
    /// Last gradient slot chosen; -1 until GetDeltaColor first runs.
    /// </summary>
    private int _gradientIndex;
    private Symbol _symbol;
    public ClusterElement(Symbol symbol)
    {
        _gradientIndex = -1;
        _symbol = symbol;
    }
    public long Price { get; set; }
    public long BuyVolume { get; set; }
    public long SellVolume { get; set; }
    public long BuyVolumeInUSD => Symbol.GetLongMoney(BuyVolume, Price);
    public long SellVolumeInUSD => Symbol.GetLongMoney(SellVolume, Price);

    /// <summary>
    /// Возвращает индекс цвета в заданном градиенте
    /// </summary>
    internal static int GetDeltaGradientBucket(long elementBuy, long elementSell, long maxBuyByColumn, long maxSellByColumn)
    {
        // Cells where buying dominates land in 4..7, and all others, including equal volumes, land
        // in 0..3. Example: buy 50, sell 10 and maxBuy 100 give a ratio of 0.5, so the slot is 4 +
        // 1 = 5. Sell 20 against maxSell 100 gives 3 - 0 = 3, and selling at the maximum gives 0.
        if (elementBuy > elementSell)
        {
            if (maxBuyByColumn <= 0)
            {
                return 4;
            }

            var ratio = (float)elementBuy / maxBuyByColumn;
            return Math.Min(4 + (int)(ratio * 3f), 7);
        }

        if (maxSellByColumn <= 0)
        {
            return 4;
        }

        return 3 - Math.Min((int)((float)elementSell / maxSellByColumn * 3f), 3);
    }
    
    internal long GetDelta(bool inMoney)
    {
        if (!inMoney)
        {
            return SellVolume - BuyVolume;
        }

        return SellVolumeInUSD - BuyVolumeInUSD;
    }
    
    /// <summary>
    /// Возвращает краску из градиента, окрашивающую элемент в нужный нам оттенок
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal SKPaint GetDeltaColor(SKPaint[] gradient, long maxBuyByColumn, long maxSellByColumn, bool isClosed)
    {
        // A closed column keeps the earlier slot even if the maxima change afterwards.
        if (isClosed && _gradientIndex != -1)
        {
            return gradient[_gradientIndex];
        }

        _gradientIndex = GetDeltaGradientBucket(BuyVolume, SellVolume, maxBuyByColumn, maxSellByColumn);
        return gradient[_gradientIndex];
    }

    internal long GetSum(bool inMoney)
    {
        if (!inMoney)
        {
            return BuyVolume + SellVolume;
        }

        return BuyVolumeInUSD + SellVolumeInUSD;
    }

    internal void AddDeal(Tick tick)
    {
        Price = tick.Price;
        if (tick.OrderSide == OrderSide.Buy)
        {
            BuyVolume += tick.Quantity;
            return;
        }

        SellVolume += tick.Quantity;
    }
}
