/*
 * Pure helpers for the DOM price ruler: they turn a price range into a tick count, format that
 * count, and compute profit or loss for a move between two prices from the price step and its
 * value.
 */
using System;
using System.Globalization;
using System.Numerics;
using TradeApp.Core.Utils;

namespace TradeApp.Windows.DOM.Elements.Quotes;

internal static class DOMRulerCalculator
{
    internal const int MaximumTickCount = 10_000;

    /// <summary>
    /// Fails for a non-positive increment or a distance above MaximumTickCount, and equal prices
    /// give 0. The division truncates: start 1050, end 1000 and increment 5 give 10, while
    /// increment 7 gives 7.
    /// </summary>
    internal static bool TryGetTickCount(long startPrice, long endPrice, int minimumPriceIncrement, out int tickCount)
    {
        tickCount = 0;
        if (minimumPriceIncrement <= 0)
            return false;

        // Do ordinary integer division before narrowing so an out-of-range ratio cannot wrap.
        var priceDistance = startPrice >= endPrice
            ? (BigInteger)startPrice - endPrice
            : (BigInteger)endPrice - startPrice;
        var tickDistance = priceDistance / minimumPriceIncrement;
        if (tickDistance > MaximumTickCount)
            return false;

        tickCount = (int)tickDistance;
        return true;
    }

    internal static string FormatTickCount(int tickCount)
        => tickCount.ToString(CultureInfo.InvariantCulture);

    internal static string FormatPnl(decimal pnl, string moneyUnitCaption)
        => TextUtility.ValueToText(pnl, "0.0") + " " + moneyUnitCaption;

    internal static decimal CalculatePnl(
        decimal entryPrice,
        decimal exitPrice,
        decimal quantity,
        bool isShort,
        decimal priceStep,
        decimal priceStepValue)
    {
        // Any non-positive price, step or step value, or a zero quantity, yields 0. Example: a
        // long with entry 100, exit 102, step 0.5, step value 10 and quantity 3 gives 2 / 0.5 × 10
        // × 3 = 120, and the same short gives −120.
        if (entryPrice <= 0m || exitPrice <= 0m || quantity == 0m || priceStep <= 0m || priceStepValue <= 0m)
            return 0m;

        var priceDelta = isShort ? entryPrice - exitPrice : exitPrice - entryPrice;
        return priceDelta / priceStep * priceStepValue * Math.Abs(quantity);
    }

    internal static decimal CalculatePotentialPnl(
        decimal entryPrice,
        decimal exitPrice,
        decimal quantity,
        decimal priceStep,
        decimal priceStepValue)
        => Math.Abs(CalculatePnl(entryPrice, exitPrice, quantity, false, priceStep, priceStepValue));
}
