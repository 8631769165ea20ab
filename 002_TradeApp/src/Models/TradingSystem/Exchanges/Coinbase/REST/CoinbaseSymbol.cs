/*
 * Holds one product from the REST products listing, with JSON field names mapped to properties
 * through DataMember names. The decimal fields and the status field use custom SpanJson
 * converters.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;
using MessagePack;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;

[DataContract]
public record CoinbaseSymbol
{
    [DataMember(Name = "product_id")]
    public string Symbol { get; set; }

    /// <summary>
    /// The base_increment field lands in StepSize and price_increment lands in TickSize, and both
    /// are read through SpanDecimalConverter.
    /// </summary>
    [DataMember(Name = "base_increment")] 
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal StepSize { get; set; }

    [DataMember(Name = "price_increment")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TickSize { get; set; }
    
    [DataMember(Name = "base_currency_id")]
    public string BaseAssetName { get; set; }
    
    [DataMember(Name = "quote_currency_id")]
    public string QuoteAssetName { get; set; }

    /// <summary>
    /// The status is nullable and is read with the nullable enum-from-string converter, so code
    /// that reads it must handle null.
    /// </summary>
    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<CoinbaseSymbolStatus?>))]
    public CoinbaseSymbolStatus? SymbolStatus { get; set; }

    [DataMember(Name = "product_type")]
    public string ProductType { get; set; }

    [DataMember(Name = "alias")]
    public string Alias { get; set; }
    
    [DataMember(Name = "trading_disabled")]
    public bool TradingDisabled { get; set; }
    
    [DataMember(Name = "is_disabled")]
    public bool IsDisabled { get; set; }
    
    /// <summary>
    /// Every string property starts empty, so a product whose payload omits one of these fields
    /// holds an empty string there rather than null.
    /// </summary>
    public CoinbaseSymbol()
    {
        Symbol = string.Empty;
        BaseAssetName = string.Empty;
        QuoteAssetName = string.Empty;
        ProductType = string.Empty;
        Alias = string.Empty;
    }
}
