/*
 * Carries one candle's open time, open, high, low and close prices and base volume, filled by
 * position through the constructor, with no JSON field names attached here. Equality and hashing
 * cover all six values, and Clone copies each into a new instance. ToString lists them in the
 * order OpenTime, ClosePrice, HighPrice, LowPrice, OpenPrice, BaseVolume, which differs from the
 * constructor's argument order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using Braroro.JSON;
using System.Text.Json.Serialization; 

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
/// <summary>
/// Candlestick data for a given symbol and interval
/// </summary>
internal sealed class KrakenSpotKline : global::System.IEquatable<KrakenSpotKline>
{
    /// <summary>
    /// Arguments come in as time, open, high, low, close, volume; startTime lands in OpenTime and
    /// volume in BaseVolume. No value is checked, so prices are stored exactly as given, whatever
    /// their relation to each other.
    /// </summary>
    public KrakenSpotKline(long startTime, decimal openPrice, decimal highPrice, decimal lowPrice, decimal closePrice, decimal volume)
    {
        OpenTime = startTime;
        OpenPrice = openPrice;
        HighPrice = highPrice;
        LowPrice = lowPrice;
        ClosePrice = closePrice;
        BaseVolume = volume;
    }
    /// <summary>
    /// Kline openTime
    /// </summary>
    public long OpenTime
    {
        get;
        set;
    }
    
    /// <summary>
    /// Close price
    /// </summary>
    public decimal ClosePrice
    {
        get;
        set;
    }
    
    /// <summary>
    /// High price
    /// </summary>
    public decimal HighPrice
    {
        get;
        set;
    }
    
    /// <summary>
    /// Low price
    /// </summary>
    public decimal LowPrice
    {
        get;
        set;
    }
    
    /// <summary>
    /// Open price
    /// </summary>
    public decimal OpenPrice
    {
        get;
        set;
    }
    
    /// <summary>
    /// Base asset volume
    /// </summary>
    public decimal BaseVolume
    {
        get;
        set;
    }
    
    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        var sb = new global::System.Text.StringBuilder();
        sb.Append("KrakenSpotKline");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }
    
    private bool PrintMembers(global::System.Text.StringBuilder builder)
    {
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("OpenTime = ");
        builder.Append(OpenTime.ToString());
        builder.Append(", ClosePrice = ");
        // Decimal ToString uses the current culture, so 1.5m may print as "1,5" under a culture
        // whose decimal separator is a comma.
        builder.Append(ClosePrice.ToString());
        builder.Append(", HighPrice = ");
        builder.Append(HighPrice.ToString());
        builder.Append(", LowPrice = ");
        builder.Append(LowPrice.ToString());
        builder.Append(", OpenPrice = ");
        builder.Append(OpenPrice.ToString());
        builder.Append(", BaseVolume = ");
        builder.Append(BaseVolume.ToString());
        return true;
    }
    
    public static bool operator !=(KrakenSpotKline? left, KrakenSpotKline? right) => !(left == right);
    
    public static bool operator ==(KrakenSpotKline? left, KrakenSpotKline? right) => (object?) left == right || (left?.Equals(right) ?? false);
    
    /// <summary>
    /// Starts from the type's hash, then for each member multiplies the running value by
    /// -1521134295 and adds that member's hash. In the default unchecked context the products wrap
    /// around on overflow rather than throwing. Decimal hashing ignores trailing zeros, so prices
    /// 1.0m and 1.00m contribute the same value.
    /// </summary>
    public override int GetHashCode() => (((((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(OpenTime)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(ClosePrice)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(HighPrice)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(LowPrice)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(OpenPrice)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(BaseVolume);
    
    public override bool Equals(object? obj) => Equals(obj as KrakenSpotKline);
    
    /// <summary>
    /// Compares all six values with short-circuit evaluation. Decimal equality is numeric, so a
    /// kline with ClosePrice 2.50m equals one with 2.5m even though ToString prints them
    /// differently.
    /// </summary>
    public bool Equals(KrakenSpotKline? other) => (object?) this == other || ((object?) other is not null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(OpenTime, other.OpenTime) && global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(ClosePrice, other.ClosePrice) && global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(HighPrice, other.HighPrice) && global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(LowPrice, other.LowPrice) && global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(OpenPrice, other.OpenPrice) && global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(BaseVolume, other.BaseVolume));
    
    public KrakenSpotKline Clone() => new KrakenSpotKline(this);
    
    /// <summary>
    /// Every member is a value type, so the clone shares nothing with the original and later edits
    /// to either stay separate.
    /// </summary>
    private KrakenSpotKline(KrakenSpotKline original)
    {
        OpenTime = original.OpenTime;
        ClosePrice = original.ClosePrice;
        HighPrice = original.HighPrice;
        LowPrice = original.LowPrice;
        OpenPrice = original.OpenPrice;
        BaseVolume = original.BaseVolume;
    }
    
    private global::System.Type EqualityContract => typeof(KrakenSpotKline);
}
