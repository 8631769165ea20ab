/*
 * Holds one team alert preset as read from JSON. The DataMember names map the JSON keys, and the
 * custom converters turn the string values of required_params and preset_type into enums.
 * IsRequired then checks single parameters against that array.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Core;
using TradeApp.Models.TradingSystem.Enums;
using JetBrains.Annotations;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams;

[DataContract]
sealed record class BraroroTeamAlertPreset
{
    [DataMember(Name = "id")]
    public string Id { get; set; } = string.Empty;

    [DataMember(Name = "content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// The default is an empty array, so no parameter is required. If this is set to null,
    /// IsRequired returns true for every parameter.
    /// </summary>
    [DataMember(Name = "required_params")]
    [JsonCustomSerializer(typeof(SpanEnumArrayFromStringConverter<BraroroPresetRequiredParam>))]
    public BraroroPresetRequiredParam[] RequiredParams { get; set; } = [];

    [DataMember(Name = "preset_type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroTeamPresetType>))]
    public BraroroTeamPresetType PresetType { get; set; }

    [DataMember(Name = "team_uuid")]
    public string TeamUuid { get; set; } = string.Empty;

    #region [Methods]

    /// <summary>
    /// Проверяет является ли заданный параметр обязательным для данного пресета
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public bool IsRequired(BraroroPresetRequiredParam param) =>
        // сначала проверяем RequiredParams чтобы короткое-замыкание срабатывало
        RequiredParams is null || RequiredParams.Contains(param);

    #endregion
}
