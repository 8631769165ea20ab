using System.Globalization;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration.App.Enums;

/// <summary>
/// Text of a position's profit in the unit the DOM shows it in (the position rows of the DOM and
/// the chart), formatted as the DOM's quotes show it: money with the money sign, in whole units
/// from 1 up; percent with one decimal; points as they are.
/// </summary>
internal static class ProfitDisplayTypeExtension
{
    internal static string GetProfitText(this ProfitDisplayType type, decimal profit) => type switch
    {
        ProfitDisplayType.Money => string.Concat(
            profit.ToString(Math.Abs(profit) < 1 ? "0.00" : "0", CultureInfo.CurrentCulture), TextUtility.MoneyUnitCaption),
        ProfitDisplayType.Percent => string.Concat(profit.ToString("0.0", CultureInfo.CurrentCulture), "%"),
        _ => profit.ToString(CultureInfo.CurrentCulture),
    };
}
