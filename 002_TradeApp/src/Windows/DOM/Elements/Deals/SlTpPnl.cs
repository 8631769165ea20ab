/*
 * Computes and formats the profit or loss a position would reach if price moved to a stop-loss or
 * take-profit level. The position overload checks that the position is open and non-empty and the
 * target is positive. The symbol overload then converts raw quantity and prices to real values and
 * delegates to the decimal overload, which does the arithmetic. Each overload returns false rather
 * than throwing on overflow or invalid input.
 */
namespace TradeApp.Windows.DOM.Elements.Deals;

using System;
using System.Collections.Generic;
using System.Globalization;
using Core.Utils;
using static Core.Utils.TextUtility;
using Models.Configuration.App.Enums;
using Models.TradingSystem;
using Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using Quotes;

internal static class SlTpPnl
{
    /// <summary>
    /// Threshold, divisor and format rows handed to ValueToText for large amounts, with "0.00"
    /// passed as the fallback format.
    /// </summary>
    private static readonly List<TextSettings> _formatSettings =
    [
        new() { Condition = 1000000, Div = 1000000, Format = "0.0'М'" },
        new() { Condition = 100000, Div = 1000, Format = "0'K'" },
        new() { Condition = 1000, Div = 1000, Format = "0.0'K'" }
    ];

    internal static bool TryCalculate(Position? position, long target, CalculateAveragePriceType averageMode, out decimal money, out decimal percent)
    {
        money = percent = default;
        return position is not null &&
            !position.IsClosed &&
            position.Quantity != 0L &&
            target > 0L &&
            TryCalculate(position.Symbol, position.Quantity, position.GetAveragePrice(averageMode), target, out money, out percent);
    }

    internal static bool TryCalculate(Symbol symbol, long positionQuantity, long averagePrice, long target, out decimal money, out decimal percent)
    {
        money = percent = default;
        try
        {
            decimal sizeInBase = symbol.GetRealQuantity(positionQuantity);
            decimal entry = symbol.GetRealPrice(averagePrice);
            decimal exit = symbol.GetRealPrice(target);
            // Notional is the absolute size times the entry price, so it is positive for both
            // longs and shorts.
            decimal notional = Math.Abs(sizeInBase) * entry;
            // This runs even for prop symbols, so the input checks and the percent still apply
            // there; only the money is replaced afterwards.
            if (!TryCalculate(entry, exit, notional, Math.Sign(sizeInBase), out money, out percent)) return false;
            // A prop position's money is its price steps times the step's value, as the ruler and the position strip value it.
            if (symbol is PropBraroroSymbol prop) money = DOMRulerCalculator.CalculatePnl(entry, exit, sizeInBase, sizeInBase < 0, prop.TickSize, prop.PriceStepValue);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    internal static bool TryCalculate(decimal entry, decimal target, decimal notional, int side, out decimal money, out decimal percent)
    {
        money = percent = default;
        if (entry <= 0m || target <= 0m || notional <= 0m || side is not (-1 or 1)) return false;
        try
        {
            // Side is the sign of the size. A long with notional 1000 moving from entry 100 to 110
            // gives ratio 0.1, money 100 and percent 10; a short gives -0.1, -100 and -10.
            decimal ratio = (target - entry) / entry * side;
            money = notional * ratio;
            percent = ratio * 100m;
            return true;
        }
        catch (OverflowException)
        {
            money = percent = default;
            return false;
        }
    }

    /// <summary>
    /// The sign is prepended by hand, so the formatter only ever sees non-negative amounts.
    /// </summary>
    internal static string FormatMoney(decimal value) =>
        (value < 0 ? "-" : string.Empty) + TextUtility.ValueToText(Math.Abs(value), _formatSettings, "0.00", false) + TextUtility.MoneyUnitCaption;

    /// <summary>
    /// Two decimals in the invariant culture: -1.234 becomes "-1.23%".
    /// </summary>
    internal static string FormatPercent(decimal value) =>
        $"{(value < 0 ? "-" : string.Empty)}{Math.Abs(value).ToString("0.00", CultureInfo.InvariantCulture)}%";
}
