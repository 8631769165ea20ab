/*
 * Immutable pairing of an alert template with a team, set once through the constructor so both
 * travel together as one value.
 */
namespace TradeApp.Models.TradingSystem.BraroroLK.Teams
{
    #nullable enable

    internal sealed record class BraroroTeamContextMenuTag
    {
        public BraroroTeamAlertTemplate AlertTemplate { get; init; }
        public BraroroTeam Team { get; init; }


        public BraroroTeamContextMenuTag(BraroroTeamAlertTemplate alertTemplate, BraroroTeam team)
        {
            AlertTemplate   = alertTemplate;
            Team            = team;
        }
    }
}
