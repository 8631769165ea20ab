/*
 * Holds one spot trade of the user as read from the exchange's REST responses. Each property is
 * bound to a JSON key by its DataMember name and read through the SpanJson custom converter named
 * on it. MessagePack keys the same data by property name instead. Value equality comes from the
 * record type itself.
 */
using System;

using MessagePack;
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

#pragma warning disable CS0660, CS0661
namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
[MessagePackObject(keyAsPropertyName: true)]
[DataContract]
internal sealed record KucoinSpotUserTrade : IEquatable<KucoinSpotUserTrade>
{
    #region Basic Info

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a trade whose JSON has no side keeps null rather than the enum's zero value.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<KucoinOrderSide?>))]
    [DataMember(Name = "side")]
    public KucoinOrderSide? Side { get; set; }
    #endregion

    #region Statistics

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// The JSON key is size, but MessagePack stores it under TradeQuantity, because keys there
    /// follow property names.
    /// </summary>
    [DataMember(Name = "size")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TradeQuantity { get; set; }
    #endregion

    #region Balance

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "fee")]
    public decimal Fee { get; set; }
    #endregion

    #region Meta

    /// <summary>
    /// Filled from the numeric createdAt field by the long-to-DateTime converter.
    /// </summary>
    [DataMember(Name = "createdAt")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime DateTime { get; set; }
    #endregion
}
#pragma warning restore CS0660, CS0661
