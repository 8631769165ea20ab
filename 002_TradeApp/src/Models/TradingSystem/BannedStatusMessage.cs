/*
 * Carries a single flag stating the banned status.
 */
namespace TradeApp.Models.TradingSystem;

internal sealed class BannedStatusMessage(bool isBanned)
{
    public bool IsBanned {get; init;} = isBanned;
}
