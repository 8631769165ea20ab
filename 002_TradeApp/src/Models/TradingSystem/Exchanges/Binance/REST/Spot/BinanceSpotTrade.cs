/*
 * Carries one spot trade from a socket message, keyed by the short JSON names s, p, q, T and m, on
 * top of whatever BinanceSocketMessage holds. As a sealed record it chains printing, hashing,
 * equality and copying to the base first and then adds its five own members, so the base part
 * always leads.
 */
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

internal sealed record BinanceSpotTrade : BinanceSocketMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Price and Quantity are read by SpanRawDecimalConverter into RawDecimal values rather than
    /// decimal.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [DataMember(Name = "p")]
    public RawDecimal Price { get; set; }

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Quantity { get; set; }

    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime TradeTime { get; set; }

    [DataMember(Name = "m")] public bool IsBuyerMarketMaker { get; set; }

    protected override Type EqualityContract => typeof(BinanceSpotTrade);

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("BinanceSpotTrade");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // Adds the ", " separator only when the base printed something, so output reads
        // "BinanceSpotTrade { <base members>, Symbol = ... }", or starts at Symbol if the base
        // printed nothing.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Symbol = ");
        builder.Append((object)Symbol);
        builder.Append(", Price = ");
        builder.Append(Price.ToString());
        builder.Append(", Quantity = ");
        builder.Append(Quantity.ToString());
        builder.Append(", TradeTime = ");
        builder.Append(TradeTime.ToString());
        builder.Append(", IsBuyerMarketMaker = ");
        builder.Append(IsBuyerMarketMaker.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        // Seeds the fold with the base hash so inherited members count, then mixes in each own
        // member with the -1521134295 multiplier.
        return ((((base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol)) *
                  -1521134295 + EqualityComparer<RawDecimal>.Default.GetHashCode(Price)) * -1521134295 +
                 EqualityComparer<RawDecimal>.Default.GetHashCode(Quantity)) * -1521134295 +
                EqualityComparer<DateTime>.Default.GetHashCode(TradeTime)) * -1521134295 +
               EqualityComparer<bool>.Default.GetHashCode(IsBuyerMarketMaker);
    }

    public bool Equals(BinanceSpotTrade? other)
    {
        // other! is only dereferenced after base.Equals has returned true, so that base comparison
        // is what must reject a null other.
        return (object)this == other ||
               (base.Equals((BinanceSocketMessage?)other) && EqualityComparer<string>.Default.Equals(Symbol, other!.Symbol) &&
                EqualityComparer<RawDecimal>.Default.Equals(Price, other.Price) &&
                EqualityComparer<RawDecimal>.Default.Equals(Quantity, other.Quantity) &&
                EqualityComparer<DateTime>.Default.Equals(TradeTime, other.TradeTime) &&
                EqualityComparer<bool>.Default.Equals(IsBuyerMarketMaker, other.IsBuyerMarketMaker));
    }

    /// <summary>
    /// With-expressions copy through this constructor; base(original) copies inherited state before
    /// the five own properties.
    /// </summary>
    private BinanceSpotTrade(BinanceSpotTrade original) : base(original)
    {
        Symbol = original.Symbol;
        Price = original.Price;
        Quantity = original.Quantity;
        TradeTime = original.TradeTime;
        IsBuyerMarketMaker = original.IsBuyerMarketMaker;
    }


    public BinanceSpotTrade()
    {
        Symbol = string.Empty;
    }
}
