/*
 * Pairs an alert type with an optional preset and fixes a display title at construction. Each read
 * of a static template property builds a new instance.
 */
using System;
using JetBrains.Annotations;
using TradeApp.Core;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams;

sealed record class BraroroTeamAlertTemplate
{
    #region [Templates]

    public static BraroroTeamAlertTemplate BreakingTemplate => new(BraroroTeamAlertType.BREAKING);

    public static BraroroTeamAlertTemplate TickerTemplate => new(BraroroTeamAlertType.REGULAR);

    #endregion

    #region [CTOR]

    public BraroroTeamAlertTemplate(BraroroTeamAlertType type)
        : this(type, null)
    { }

    public BraroroTeamAlertTemplate(BraroroTeamAlertType type, BraroroTeamAlertPreset preset)
    {
        Preset = preset;
        Type = type;
        // BREAKING always takes the localized breaking title, even with a preset. Other types use
        // the preset's Content when a preset is given, and the localized ticker title when it is
        // not.
        Title = Type == BraroroTeamAlertType.BREAKING ? ProgramCore.Localizer["BreakingAlertTitle"]
            : Preset is not null ? Preset.Content : ProgramCore.Localizer["TickerAlertTitle"];
    }

    #endregion


    #region [Properties]

    public BraroroTeamAlertPreset Preset { get; init; }

    public BraroroTeamAlertType Type { get; init; }

    public string Title { get; init; }

    public bool IsBreaking => Type == BraroroTeamAlertType.BREAKING;

    #endregion
}
