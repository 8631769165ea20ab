/*
 * Describes one tradable spot pair from the exchange's symbol list: the pair and its two asset
 * names, limits and increments for quantity and price, a call-auction flag and a trading start
 * time. JSON keys come from the DataMember names, several of which differ from the property names.
 * MessagePack keys by property name, so the two formats name the same field differently. It is a
 * data record with no methods.
 */
#pragma warning disable CS0660, CS0661
using System;


using System.Runtime.Serialization;
using MessagePack;
using SpanJson;
using Braroro.JSON;
namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
[MessagePackObject(keyAsPropertyName: true)]
[DataContract]
internal sealed record KucoinSymbol : IEquatable<KucoinSymbol>
{
    #region Basic Info

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "baseCurrency")]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quoteCurrency")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string QuoteAsset { get; set; } = string.Empty;

    /// <summary>
    /// Minimum and maximum order quantity in base-asset units, alongside the step in BaseIncrement.
    /// </summary>
    [DataMember(Name = "baseMinSize")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal BaseMinQuantity { get; set; }

    [DataMember(Name = "baseMaxSize")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal BaseMaxQuantity { get; set; }

    [DataMember(Name = "baseIncrement")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal BaseIncrement { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "priceIncrement")]
    public decimal PriceIncrement { get; set; }

    /// <summary>
    /// No custom converter is set, so the serializer's default boolean handling reads this field.
    /// </summary>
    [DataMember(Name = "callauctionIsEnabled")]
    public bool IsCallAuction { get; set; }

    /// <summary>
    /// Uses the nullable long converter, unlike createdAt on trades, so a missing start time can
    /// stay null.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    [DataMember(Name = "tradingStartTime")]
    public DateTime? TradingStartTime { get; set; }

    /// <summary>
    /// Initialized to true, so it reads true unless deserialization assigns a value.
    /// </summary>
    [DataMember(Name = "enableTrading")]
    public bool EnableTrading { get; set; } = true;
    #endregion
}
#pragma warning restore CS0660, CS0661
