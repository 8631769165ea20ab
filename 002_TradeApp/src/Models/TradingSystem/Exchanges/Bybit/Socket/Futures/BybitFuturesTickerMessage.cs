/*
 * Maps one futures ticker update, using the JSON keys given in the DataMember attributes, onto a
 * symbol plus eight nullable market fields. The numeric members are read through the named custom
 * converters, and any value that has not been filled in stays null. Equality, the hash, ToString
 * and the copy constructor all walk the nine members in the same order, so a maintainer adding a
 * field must add it to each of these four places to keep equal instances hashing alike.
 */
using SpanJson;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;

[DataContract]
sealed class BybitFuturesTickerMessage : IEquatable<BybitFuturesTickerMessage>
{
    private Type EqualityContract => typeof(BybitFuturesTickerMessage);

    /// <summary>
    /// The JSON key "symbol" is read through the pooled-string converter named in the attribute; a
    /// new instance starts with an empty string, not null.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; }

    /// <summary>
    /// Declared as a nullable decimal, so this and the other price fields can be null; each one
    /// goes through the converter named in its attribute.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "price24hPcnt")]
    public decimal? PricePercentage24h { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "lastPrice")]
    public decimal? LastPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "markPrice")]
    public decimal? MarkPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "turnover24h")]
    public decimal? Turnover24h { get; set; }

    [DataMember(Name = "fundingRate")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? FundingRate { get; set; }

    /// <summary>
    /// Unlike the other numeric fields, this one is a nullable long and uses its own converter.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "nextFundingTime")]
    public long? NextFundingTime { get; set; }

    [DataMember(Name = "bid1Price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestBidPrice { get; set; }

    [DataMember(Name = "ask1Price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestAskPrice { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BybitFuturesTickerMessage");
        stringBuilder.Append(" { ");
        if (BuildStringMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The members are written in declaration order, separated by ", ". A null nullable member
    /// writes nothing after its "Name = " label, so "LastPrice = , MarkPrice = 5" means LastPrice
    /// is unset.
    /// </summary>
    private bool BuildStringMembers(StringBuilder builder)
    {
        builder.Append("Symbol = ");
        builder.Append(Symbol);
        builder.Append(", PricePercentage24h = ");
        builder.Append(PricePercentage24h.ToString());
        builder.Append(", LastPrice = ");
        builder.Append(LastPrice.ToString());
        builder.Append(", MarkPrice = ");
        builder.Append(MarkPrice.ToString());
        builder.Append(", Turnover24h = ");
        builder.Append(Turnover24h.ToString());
        builder.Append(", FundingRate = ");
        builder.Append(FundingRate.ToString());
        builder.Append(", NextFundingTime = ");
        builder.Append(NextFundingTime.ToString());
        builder.Append(", BestBidPrice = ");
        builder.Append(BestBidPrice.ToString());
        builder.Append(", BestAskPrice = ");
        builder.Append(BestAskPrice.ToString());
        return true;
    }

    public static bool operator !=(BybitFuturesTickerMessage? left, BybitFuturesTickerMessage? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Reference-equal operands, including two nulls, give true at once; a null left operand
    /// against a non-null right gives false; any other pair goes to Equals.
    /// </summary>
    public static bool operator ==(BybitFuturesTickerMessage? left, BybitFuturesTickerMessage? right)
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
    /// Each step multiplies the running value by -1521134295 and adds the next member's hash,
    /// starting from the type tag. If the tag hashed to 1 and Symbol to 2, the first step gives 1 *
    /// -1521134295 + 2 = -1521134293. The order matters only for consistency with Equals, since
    /// every compared member is hashed.
    /// </summary>
    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        string obj = Symbol;
        int num2 = EqualityComparer<string>.Default.GetHashCode(obj);
        decimal? pricePercentage24h = PricePercentage24h;
        int num3 = EqualityComparer<decimal?>.Default.GetHashCode(pricePercentage24h);
        decimal? lastPrice = LastPrice;
        int num4 = EqualityComparer<decimal?>.Default.GetHashCode(lastPrice);
        decimal? markPrice = MarkPrice;
        int num5 = EqualityComparer<decimal?>.Default.GetHashCode(markPrice);
        decimal? turnover24h = Turnover24h;
        int num6 = EqualityComparer<decimal?>.Default.GetHashCode(turnover24h);
        decimal? fundingRate = FundingRate;
        int num7 = EqualityComparer<decimal?>.Default.GetHashCode(fundingRate);
        long? nextFundingTime = NextFundingTime;
        int num8 = EqualityComparer<long?>.Default.GetHashCode(nextFundingTime);
        decimal? bestBidPrice = BestBidPrice;
        int num9 = EqualityComparer<decimal?>.Default.GetHashCode(bestBidPrice);
        decimal? bestAskPrice = BestAskPrice;
        return (((((((((((((((((num * -1521134295) + num2) * -1521134295) + num3) * -1521134295) + num4) * -1521134295) + num5) * -1521134295) + num6) * -1521134295) + num7) * -1521134295) + num8) * -1521134295) + num9) * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(bestAskPrice);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BybitFuturesTickerMessage);
    }

    public bool Equals(BybitFuturesTickerMessage? other)
    {
        if ((object?)this == other)
        {
            return true;
        }
        // Members are compared in declaration order, and the first mismatch ends the check.
        // Decimals compare by numeric value, so a LastPrice of 1.0 equals 1.00 even though
        // ToString prints them differently. Two nulls are equal, but a null never equals a value.
        if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<decimal?>.Default.Equals(PricePercentage24h, other.PricePercentage24h) && EqualityComparer<decimal?>.Default.Equals(LastPrice, other.LastPrice) && EqualityComparer<decimal?>.Default.Equals(MarkPrice, other.MarkPrice) && EqualityComparer<decimal?>.Default.Equals(Turnover24h, other.Turnover24h) && EqualityComparer<decimal?>.Default.Equals(FundingRate, other.FundingRate) && EqualityComparer<long?>.Default.Equals(NextFundingTime, other.NextFundingTime) && EqualityComparer<decimal?>.Default.Equals(BestBidPrice, other.BestBidPrice))
        {
            return EqualityComparer<decimal?>.Default.Equals(BestAskPrice, other.BestAskPrice);
        }
        return false;
    }

        public BybitFuturesTickerMessage Clone()
    {
        return new BybitFuturesTickerMessage(this);
    }

    /// <summary>
    /// Shallow member-by-member copy; all members are immutable values or strings, so the clone and
    /// the original share nothing that can be changed.
    /// </summary>
    private BybitFuturesTickerMessage(BybitFuturesTickerMessage original)
    {
        Symbol = original.Symbol;
        PricePercentage24h = original.PricePercentage24h;
        LastPrice = original.LastPrice;
        MarkPrice = original.MarkPrice;
        Turnover24h = original.Turnover24h;
        FundingRate = original.FundingRate;
        NextFundingTime = original.NextFundingTime;
        BestBidPrice = original.BestBidPrice;
        BestAskPrice = original.BestAskPrice;
    }

    /// <summary>
    /// Only Symbol is initialised here; every nullable member starts as null until it is assigned.
    /// </summary>
    public BybitFuturesTickerMessage()
    {
        Symbol = string.Empty;
    }
}
