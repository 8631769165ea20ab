/*
 * Models one spot trade record read from JSON: buyer flag, commission, price, quantity, symbol and
 * time. The three amounts go through SpanDecimalConverter into decimal, the symbol through
 * SpanStringPoolConverter and the time through SpanDateTimeFromLongConverter. Equality, hashing,
 * printing and Clone all walk the six properties in declaration order.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

internal sealed class BinanceSpotUserTrade : IEquatable<BinanceSpotUserTrade>
{
    private Type EqualityContract => typeof(BinanceSpotUserTrade);

    [DataMember(Name = "isBuyer")] public bool Buyer { get; set; }

    [DataMember(Name = "commission")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Commission { get; set; }

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Qty { get; set; }

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Inside this class DateTime names both this property and the System.DateTime type; C# picks
    /// whichever the context needs, so EqualityComparer&lt;DateTime&gt; still means the type.
    /// </summary>
    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime DateTime { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BinanceSpotUserTrade");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Buyer = ");
        builder.Append(Buyer.ToString());
        builder.Append(", Commission = ");
        // decimal and DateTime ToString use the current culture, so the printed text can differ
        // between machines, e.g. 0.5 may print as "0,5".
        builder.Append(Commission.ToString());
        builder.Append(", Price = ");
        builder.Append(Price.ToString());
        builder.Append(", Qty = ");
        builder.Append(Qty.ToString());
        builder.Append(", Symbol = ");
        builder.Append((object)Symbol);
        builder.Append(", DateTime = ");
        builder.Append(DateTime.ToString());
        return true;
    }

    public static bool operator !=(BinanceSpotUserTrade? left, BinanceSpotUserTrade? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceSpotUserTrade? left, BinanceSpotUserTrade? right)
    {
        if ((object?)left == right)
        {
            return true;
        }

        // Reached only when the two references differ; left.Equals then handles a null right by
        // returning false.
        if ((object?)left != null)
        {
            return left.Equals(right);
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Uses the same -1521134295 fold in Equals' member order; decimal hashes depend on value
        // only, so 1.0 and 1.00 give the same hash and stay consistent with Equals.
        return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                    EqualityComparer<bool>.Default.GetHashCode(Buyer)) * -1521134295 +
                   EqualityComparer<decimal>.Default.GetHashCode(Commission)) * -1521134295 +
                  EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 +
                 EqualityComparer<decimal>.Default.GetHashCode(Qty)) * -1521134295 +
                EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 +
               EqualityComparer<DateTime>.Default.GetHashCode(DateTime);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceSpotUserTrade);
    }

    public bool Equals(BinanceSpotUserTrade? other)
    {
        // decimal equality ignores trailing zeros (1.0 equals 1.00), and DateTime equality
        // compares ticks only, so two times differing just in Kind still count as equal.
        return (object)this == other || ((other != null && EqualityContract == other.EqualityContract) &&
                                         EqualityComparer<bool>.Default.Equals(Buyer, other.Buyer) &&
                                         EqualityComparer<decimal>.Default.Equals(Commission, other.Commission) &&
                                         EqualityComparer<decimal>.Default.Equals(Price, other.Price) &&
                                         EqualityComparer<decimal>.Default.Equals(Qty, other.Qty) &&
                                         EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) &&
                                         EqualityComparer<DateTime>.Default.Equals(DateTime, other.DateTime));
    }

    public BinanceSpotUserTrade Clone()
    {
        // The new instance holds copies of the five value-type members and the same Symbol string.
        return new BinanceSpotUserTrade(this);
    }

    private BinanceSpotUserTrade(BinanceSpotUserTrade original)
    {
        Buyer = original.Buyer;
        Commission = original.Commission;
        Price = original.Price;
        Qty = original.Qty;
        Symbol = original.Symbol;
        DateTime = original.DateTime;
    }


    public BinanceSpotUserTrade()
    {
        // Only Symbol needs a default; the other members are value types and start at false, zero
        // or DateTime.MinValue.
        Symbol = string.Empty;
    }
}
