/*
 * Bundles the settings for creating a team alert: the template, team, symbol, price, volume with
 * its dollar flag, and an optional timeframe. Both constructors end in the full one, which sets
 * every property.
 */
using TradeApp.Core;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams;

internal sealed record BraroroTeamAlertOptions
{
    public BraroroTeamAlertTemplate Template { get; init; }
    
    public string TeamUId { get; init; }
    
    public Symbol Symbol { get; init; }
    
    public decimal Price { get; init; }
    
    public decimal Volume { get; init; }
    
    public bool VolumeUsd { get; init; }
    
    /// <summary>
    /// The shorter constructor leaves this null.
    /// </summary>
    public KlineIntervalType? Timeframe { get; init; }

    public BraroroTeamAlertOptions(
        BraroroTeamAlertTemplate alertTemplate,
        string teamUid,
        Symbol symbol,
        decimal price,
        decimal volume,
        bool volumeUsd,
        KlineIntervalType? timeframe)
    {
        Template = alertTemplate;
        // A null team id falls back to the last-used team from the general configuration, so a
        // null passed through the shorter constructor is also replaced here.
        TeamUId = teamUid ?? ProgramCore.ConfigManager.General.LastUsedBraroroTeam;
        Symbol = symbol;
        Price = price;
        Volume = volume;
        VolumeUsd = volumeUsd;
        Timeframe = timeframe;
    }

    /// <summary>
    /// An alert without a timeframe, in the argument names the DOM's team alert passes.
    /// </summary>
    public BraroroTeamAlertOptions(
        BraroroTeamAlertTemplate AlertTemplate,
        string? TeamUid,
        Symbol Symbol,
        decimal Price,
        decimal Volume,
        bool IsDollars)
        : this(AlertTemplate, TeamUid!, Symbol, Price, Volume, IsDollars, null)
    {
    }
}
