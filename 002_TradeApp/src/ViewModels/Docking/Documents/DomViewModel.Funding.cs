using TradeApp.Models.TradingSystem;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel
{
    /// <summary>
    /// A symbol with a funding rate other than zero needs the premium part of the watchlist feed
    /// (funding rate and countdown); a rate not yet known counts as zero.
    /// </summary>
    private static bool IsFundingRateNotZero(Symbol symbol) => symbol.FundingRate is { } rate && rate != 0;
}
