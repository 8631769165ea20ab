/*
 * Membership status of a team user. Unknown is 0, the type's default value.
 */
namespace TradeApp.Models.TradingSystem.Enums;

public enum BraroroTeamUserStatus
{
    Unknown,
    approved,
    pending,
    invited_pending,
}
