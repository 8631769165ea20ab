/*
 * Wraps the JSON object whose "presets" key holds the team alert presets; the list defaults to
 * empty.
 */
using System.Runtime.Serialization;
using TradeApp.Core;
using JetBrains.Annotations;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams;

[DataContract]
sealed record class BraroroTeamAlertPresets
{
    [DataMember(Name = "presets")]
    public BraroroTeamAlertPreset[] Presets { get; set; } = [];
}
