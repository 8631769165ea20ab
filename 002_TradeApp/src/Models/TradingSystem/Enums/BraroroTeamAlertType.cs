/*
 * Team alert kind. Unknown takes 0, so default(T) reads as Unknown.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum BraroroTeamAlertType
{
    Unknown,
    REGULAR,
    BREAKING
}
