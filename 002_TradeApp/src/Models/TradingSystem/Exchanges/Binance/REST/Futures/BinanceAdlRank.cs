/*
 * Holds one symbol's ADL quantile entry read from JSON with SpanJson, mapping the symbol and
 * adlQuantile keys onto Symbol and AdlRank. Equality, hashing, printing and Clone all work from
 * those two properties, so a new property has to be added to each of them to count as part of an
 * instance's value.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

internal sealed class BinanceAdlRank : IEquatable<BinanceAdlRank>
{
    private Type EqualityContract => typeof(BinanceAdlRank);

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    [DataMember(Name = "adlQuantile")] public BinanceAdlRankValues AdlRank { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BinanceAdlRank");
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
        // Throws InsufficientExecutionStackException when the stack runs low, so a cycle through
        // AdlRank's own printing fails early rather than overflowing.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Symbol = ");
        builder.Append((object)Symbol);
        builder.Append(", AdlRank = ");
        builder.Append((object)AdlRank);
        return true;
    }

    public static bool operator !=(BinanceAdlRank? left, BinanceAdlRank? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceAdlRank? left, BinanceAdlRank? right)
    {
        // Catches both the same reference and both null; a null left with a non-null right falls
        // through to false.
        if ((object?)left == right)
        {
            return true;
        }

        if ((object?)left != null)
        {
            return left.Equals(right);
        }

        return false;
    }

    public override int GetHashCode()
    {
        // Folds each value into a running hash as hash * -1521134295 + next, starting from the
        // type and following the order Equals uses, so equal instances hash equally.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 +
               EqualityComparer<BinanceAdlRankValues>.Default.GetHashCode(AdlRank);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceAdlRank);
    }

    public bool Equals(BinanceAdlRank? other)
    {
        return (object)this == other || ((other != null && EqualityContract == other.EqualityContract) &&
                                         EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) &&
                                         EqualityComparer<BinanceAdlRankValues>.Default.Equals(AdlRank, other.AdlRank));
    }

    public BinanceAdlRank Clone()
    {
        // Returns a new instance given the same Symbol and AdlRank values through the private copy
        // constructor.
        return new BinanceAdlRank(this);
    }

    private BinanceAdlRank(BinanceAdlRank original)
    {
        Symbol = original.Symbol;
        AdlRank = original.AdlRank;
    }


    public BinanceAdlRank()
    {
        Symbol = string.Empty;
        AdlRank = new BinanceAdlRankValues();
    }
}
