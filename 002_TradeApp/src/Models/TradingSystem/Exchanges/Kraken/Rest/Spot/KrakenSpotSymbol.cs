/*
 * Describes one spot trading pair as read from JSON: its names, base and quote assets, lot size
 * text, decimal counts for price, volume and cost, an optional tick size and a status enum. Each
 * property is bound to a snake_case JSON field through its DataMember name. Tick size and status
 * are read through the custom converters named on them. Equality and hashing cover all ten
 * properties, Clone copies them into a new instance, and ToString lists them in declaration order.
 */
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using Braroro.JSON;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

internal sealed class KrakenSpotSymbol : global::System.IEquatable<KrakenSpotSymbol>
{
    /// <summary>
    /// Properties start as empty strings, zero counts, a null tick size and the enum's zero value,
    /// so a field absent from the JSON keeps these defaults.
    /// </summary>
    public KrakenSpotSymbol()
    {
    }

    /// <summary>
    /// Websocket pair name
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "wsname")]
    public string WebsocketName
    {
        get;
        set;
    } = string.Empty;
    
    /// <summary>
    /// Alternate pair name
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "altname")]
    public string AltName
    {
        get;
        set;
    } = string.Empty;
    
    /// <summary>
    /// Base asset of pair
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "base")]
    public string BaseAsset
    {
        get;
        set;
    } = string.Empty;
    
    /// <summary>
    /// Quote asset of pair
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "quote")]
    public string QuoteAsset
    {
        get;
        set;
    } = string.Empty;
    
    /// <summary>
    /// Volume lot size
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "lot")]
    public string VolumeLotSize
    {
        // VolumeLotSize is kept as text and compared ordinally, so "1" and "1.0" count as
        // different values.
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// Amount of decimals used in price by symbol
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "pair_decimals")]
    public int PriceDecimals
    {
        get;
        set;
    }
    
    /// <summary>
    /// Amount of decimals used in volume by symbol
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "lot_decimals")]
    public int LotDecimals
    {
        get;
        set;   
    }
    
    /// <summary>
    /// Amount of decimals used in cost by symbol
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "cost_decimals")]
    public int CostDecimals
    {
        get;
        set;
    }

    /// <summary>
    /// Minimum price increment for pair
    /// </summary>
    [global::SpanJson.JsonCustomSerializer(typeof(global::Braroro.JSON.SpanNullableDecimalConverter))]
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "tick_size")]
    public decimal? TickSize
    {
        // A null tick size stays distinct from zero: equality treats null as equal only to null,
        // and it prints as nothing.
        get;
        set;
    }
    
    /// <summary>
    /// Symbol status
    /// </summary>
    [global::SpanJson.JsonCustomSerializer(typeof(global::Braroro.JSON.SpanEnumFromStringConverter<global::TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums.KrakenSpotSymbolStatus>))]
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "status")]
    public global::TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums.KrakenSpotSymbolStatus Status
    {
        // Status is read through the converter named above; when the field is absent the property
        // keeps the enum's zero value.
        get;
        set;
    }
    
    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        var sb = new global::System.Text.StringBuilder();
        sb.Append("KrakenSpotSymbol");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }
    
    private bool PrintMembers(global::System.Text.StringBuilder builder)
    {
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("WebsocketName = ");
        // Casting to object selects the Append(object) overload, which appends nothing for null,
        // so a null name prints as "WebsocketName = , AltName = ...".
        builder.Append((object?)WebsocketName);
        builder.Append(", AltName = ");
        builder.Append((object?)AltName);
        builder.Append(", BaseAsset = ");
        builder.Append((object?)BaseAsset);
        builder.Append(", QuoteAsset = ");
        builder.Append((object?)QuoteAsset);
        builder.Append(", VolumeLotSize = ");
        builder.Append((object?)VolumeLotSize);
        builder.Append(", PriceDecimals = ");
        builder.Append(PriceDecimals.ToString());
        builder.Append(", LotDecimals = ");
        builder.Append(LotDecimals.ToString());
        builder.Append(", CostDecimals = ");
        builder.Append(CostDecimals.ToString());
        builder.Append(", TickSize = ");
        // ToString on a null decimal? returns an empty string, so a missing tick size shows as
        // "TickSize = , Status = ..."; a value such as 0.01m prints in the current culture.
        builder.Append(TickSize.ToString());
        builder.Append(", Status = ");
        // Enum ToString gives the member name, or the underlying number when the value matches no
        // defined member.
        builder.Append(Status.ToString());
        return true;
    }
    
    public static bool operator !=(KrakenSpotSymbol? left, KrakenSpotSymbol? right) => !(left == right);
    
    /// <summary>
    /// A null left with a non-null right returns false without calling Equals; two nulls are equal
    /// through the reference check.
    /// </summary>
    public static bool operator ==(KrakenSpotSymbol? left, KrakenSpotSymbol? right) => (object?) left == right || (left?.Equals(right) ?? false);
    
    /// <summary>
    /// Starts from the type hash and folds in each property in declaration order, multiplying by
    /// -1521134295 before adding the next. Null strings and a null TickSize add 0 through
    /// EqualityComparer.Default, and overflow wraps in the default unchecked context.
    /// </summary>
    public override int GetHashCode() => (((((((((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(WebsocketName)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(AltName)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(BaseAsset)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(QuoteAsset)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(VolumeLotSize)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(PriceDecimals)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(LotDecimals)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(CostDecimals)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal?>.Default.GetHashCode(TickSize)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums.KrakenSpotSymbolStatus>.Default.GetHashCode(Status);
    
    public override bool Equals(object? obj) => Equals(obj as KrakenSpotSymbol);
    
    /// <summary>
    /// Checks short-circuit from left to right, so the string names are compared before the numeric
    /// fields. TickSize values 0.10m and 0.1m count as equal because decimal comparison ignores
    /// trailing zeros.
    /// </summary>
    public bool Equals(KrakenSpotSymbol? other) => (object?) this == other || ((object?) other is not null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(WebsocketName, other.WebsocketName) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(AltName, other.AltName) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(BaseAsset, other.BaseAsset) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(QuoteAsset, other.QuoteAsset) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(VolumeLotSize, other.VolumeLotSize) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(PriceDecimals, other.PriceDecimals) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(LotDecimals, other.LotDecimals) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(CostDecimals, other.CostDecimals) && global::System.Collections.Generic.EqualityComparer<decimal?>.Default.Equals(TickSize, other.TickSize) && global::System.Collections.Generic.EqualityComparer<global::TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums.KrakenSpotSymbolStatus>.Default.Equals(Status, other.Status));
    
    public KrakenSpotSymbol Clone() => new KrakenSpotSymbol(this);
    
    private KrakenSpotSymbol(KrakenSpotSymbol original)
    {
        // Strings are immutable, so sharing their references keeps the copy independent of later
        // property changes on the original.
        WebsocketName = original.WebsocketName;
        AltName = original.AltName;
        BaseAsset = original.BaseAsset;
        QuoteAsset = original.QuoteAsset;
        VolumeLotSize = original.VolumeLotSize;
        PriceDecimals = original.PriceDecimals;
        LotDecimals = original.LotDecimals;
        CostDecimals = original.CostDecimals;
        TickSize = original.TickSize;
        Status = original.Status;
    }
    
    private global::System.Type EqualityContract => typeof(KrakenSpotSymbol);
}
