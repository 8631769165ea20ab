/*
 * Wraps a list of kline items as one payload type that BinanceAlphaKlineDataFormatter reads and
 * writes. Equality, hashing, ToString and Clone all work on the single KlineData list reference,
 * not on the items inside it.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.BinanceAlpha.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;

[JsonCustomSerializer(typeof(BinanceAlphaKlineDataFormatter))]
internal sealed class BinanceAlphaKlineData()
    : IEquatable<BinanceAlphaKlineData>
{
    /// <summary>
    /// The list starts empty, so a fresh instance can be enumerated without a null check.
    /// </summary>
    [DataMember(Name = "klineData")]
    public List<BinanceAlphaKlineItem> KlineData { get; set; } = [];

    #region ReSharper generated members

    // ReSharper disable NonReadonlyMemberInGetHashCode

    private Type EqualityContract => typeof(BinanceAlphaKlineData);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("BinanceAlphaKlineData");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("KlineData = ");
        // StringBuilder.Append(object) calls List.ToString, which prints the list's type name, not
        // its items.
        builder.Append(KlineData);
        return true;
    }

    public static bool operator !=(BinanceAlphaKlineData? left, BinanceAlphaKlineData? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceAlphaKlineData? left, BinanceAlphaKlineData? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // List does not override GetHashCode, so the hash follows the list reference, matching
        // Equals.
        return EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
               EqualityComparer<List<BinanceAlphaKlineItem>>.Default.GetHashCode(KlineData);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceAlphaKlineData);
    }

    public bool Equals(BinanceAlphaKlineData? other)
    {
        // The list is compared by reference, so two instances holding separate lists with the same
        // items are not equal.
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<List<BinanceAlphaKlineItem>>.Default.Equals(KlineData, other.KlineData);
    }

    public BinanceAlphaKlineData Clone()
    {
        return new BinanceAlphaKlineData(this);
    }

    private BinanceAlphaKlineData(BinanceAlphaKlineData original) : this()
    {
        // Only the reference is copied, so the clone and the original share one list, and changes
        // through either show in both.
        KlineData = original.KlineData;
    }

    // ReSharper restore NonReadonlyMemberInGetHashCode

    #endregion

    // End of ReSharper generated members
}
