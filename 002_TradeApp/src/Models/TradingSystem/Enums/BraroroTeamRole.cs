/*
 * Team member role. Unknown is 0, followed by lead, admin and member in lowercase.
 */
namespace TradeApp.Models.TradingSystem.Enums;

public enum BraroroTeamRole
{
    Unknown,
    lead,
    admin,
    member
}
