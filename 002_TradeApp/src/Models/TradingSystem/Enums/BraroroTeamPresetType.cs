/*
 * Team preset kind. Unknown takes 0, so default(T) reads as Unknown.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum BraroroTeamPresetType
{
    Unknown,
    DEFAULT,
    CUSTOM
}
