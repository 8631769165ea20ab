/*
 * Maps a spot ticker update onto a symbol, the last price, the 24-hour turnover and the 24-hour
 * price change, using the JSON keys in the DataMember attributes. Each numeric value is read as a
 * nullable decimal through the converter named in its attribute. Equals, the hash, ToString and
 * cloning handle the same four members in the same order, which keeps equal instances hashing
 * alike.
 */
using SpanJson;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Spot;

[DataContract]
sealed class BybitSpotTickerMessage : IEquatable<BybitSpotTickerMessage>
{
    private Type EqualityContract => typeof(BybitSpotTickerMessage);

    /// <summary>
    /// Read through the pooled-string converter named in the attribute; the constructor sets it to
    /// an empty string, so it is non-null until something assigns null to it.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; }

    /// <summary>
    /// Stays null when no value has been assigned, and a null value is kept distinct from zero in
    /// Equals.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "lastPrice")]
    public decimal? LastPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "turnover24h")]
    public decimal? Turnover24h { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "price24hPcnt")]
    public decimal? PricePercentage24h { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitSpotTickerMessage");
        stringBuilder.Append(" { ");
        if (BuildStringMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes text such as "Symbol = ETHUSDT, LastPrice = 3000, Turnover24h = , PricePercentage24h
    /// = 0.01"; here Turnover24h is null and therefore shows nothing.
    /// </summary>
    private bool BuildStringMembers(StringBuilder builder)
    {
        builder.Append("Symbol = ");
        builder.Append(Symbol);
        builder.Append(", LastPrice = ");
        builder.Append(LastPrice.ToString());
        builder.Append(", Turnover24h = ");
        builder.Append(Turnover24h.ToString());
        builder.Append(", PricePercentage24h = ");
        builder.Append(PricePercentage24h.ToString());
        return true;
    }

    public static bool operator !=(BybitSpotTickerMessage? left, BybitSpotTickerMessage? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BybitSpotTickerMessage? left, BybitSpotTickerMessage? right)
    {
        if ((object?)left != right)
        {
            if ((object?)left != null)
            {
                return left.Equals(right);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Mixes the type tag, Symbol, LastPrice, Turnover24h and PricePercentage24h, multiplying the
    /// running value by -1521134295 before each addition. Decimal hashes follow numeric value, so
    /// 3000 and 3000.00 contribute the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        string obj = Symbol;
        int num2 = EqualityComparer<string>.Default.GetHashCode(obj);
        decimal? lastPrice = LastPrice;
        int num3 = EqualityComparer<decimal?>.Default.GetHashCode(lastPrice);
        decimal? turnover24h = Turnover24h;
        int num4 = EqualityComparer<decimal?>.Default.GetHashCode(turnover24h);
        decimal? pricePercentage24h = PricePercentage24h;
        return (((((((num * -1521134295) + num2) * -1521134295) + num3) * -1521134295) + num4) * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(pricePercentage24h);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitSpotTickerMessage);
    }

    public bool Equals(BybitSpotTickerMessage? other)
    {
        if ((object?)this == other)
        {
            return true;
        }
        // Symbol is compared first, ordinally and case-sensitively; the decimal fields match by
        // value, and null matches only null.
        if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<decimal?>.Default.Equals(LastPrice, other.LastPrice) && EqualityComparer<decimal?>.Default.Equals(Turnover24h, other.Turnover24h))
        {
            return EqualityComparer<decimal?>.Default.Equals(PricePercentage24h, other.PricePercentage24h);
        }
        return false;
    }

    public BybitSpotTickerMessage Clone()
    {
        return new BybitSpotTickerMessage(this);
    }

    /// <summary>
    /// Copies all four members into a new instance; changing the clone afterwards leaves the
    /// original as it was.
    /// </summary>
    private BybitSpotTickerMessage(BybitSpotTickerMessage original)
    {
        Symbol = original.Symbol;
        LastPrice = original.LastPrice;
        Turnover24h = original.Turnover24h;
        PricePercentage24h = original.PricePercentage24h;
    }

    /// <summary>
    /// Only Symbol gets a starting value here; the three decimal members stay null until they are
    /// assigned.
    /// </summary>
    public BybitSpotTickerMessage()
    {
        Symbol = string.Empty;
    }
}
