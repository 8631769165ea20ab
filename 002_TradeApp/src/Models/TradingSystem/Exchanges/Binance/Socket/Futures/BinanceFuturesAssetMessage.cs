/*
 * Represents one asset entry of an account update: the asset name under key a, the wallet balance
 * under wb and the balance change under bc. The decimals are parsed by a custom converter and the
 * name is pooled. The type supplies value equality over the three fields plus its exact type, a
 * matching hash, a readable ToString and a Clone. The operators route to Equals, so == compares
 * contents, not references. The account data message holds these entries in an array that it
 * compares by reference, so this equality applies only when entries are compared directly.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

using SpanJson;

internal sealed class BinanceFuturesAssetMessage : IEquatable<BinanceFuturesAssetMessage>
{
    /// <summary>
    /// Always this type; it is hashed first and must be equal in Equals.
    /// </summary>
    private Type EqualityContract => typeof(BinanceFuturesAssetMessage);

    [DataMember(Name = "a")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    public string Asset
    {
        get => field;
        set => field = value;
    } = string.Empty;

    [DataMember(Name = "wb")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal WalletBalance
    {
        get => field;
        set => field = value;
    }

    /// <summary>
    /// Both decimals start at 0; only Asset gets a non-default initial value.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "bc")]
    public decimal BalanceChange
    {
        get => field;
        set => field = value;
    }

    public BinanceFuturesAssetMessage()
    {
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("BinanceFuturesAssetMessage");
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Guards against stack exhaustion when instances print inside deeply nested structures.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Asset = ");
        builder.Append((object?)Asset);
        builder.Append(", WalletBalance = ");
        // StringBuilder.Append(decimal) formats with the current culture, so the decimal separator
        // can differ between machines.
        builder.Append(WalletBalance);
        builder.Append(", BalanceChange = ");
        builder.Append(BalanceChange);

        return true;
    }

    public static bool operator !=(BinanceFuturesAssetMessage left, BinanceFuturesAssetMessage right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceFuturesAssetMessage left, BinanceFuturesAssetMessage right)
    {
        // Null on both sides compares equal; a null left side with a non-null right side gives
        // false.
        return (object)left == right || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) *
                   -1521134295) +
                  EqualityComparer<string>.Default.GetHashCode(Asset)) *
                 -1521134295) +
                EqualityComparer<decimal>.Default.GetHashCode(WalletBalance)) *
               -1521134295 +
               EqualityComparer<decimal>.Default.GetHashCode(BalanceChange);
    }

    public override bool Equals(object? obj)
    {
        // A null or an object of another type makes the cast yield null, and Equals(null) returns
        // false.
        return Equals(obj as BinanceFuturesAssetMessage);
    }

    /// <summary>
    /// Decimals compare by value, so a wallet balance of 23.70 equals 23.7 even though the text
    /// differs.
    /// </summary>
    public bool Equals(BinanceFuturesAssetMessage? other) =>
        (object)this == other ||
        (other is not null && EqualityContract == other.EqualityContract &&
         EqualityComparer<string>.Default.Equals(Asset, other.Asset) &&
         EqualityComparer<decimal>.Default.Equals(WalletBalance, other.WalletBalance) &&
         EqualityComparer<decimal>.Default.Equals(BalanceChange, other.BalanceChange));

    /// <summary>
    /// Every field is a string or a decimal, so the clone shares no mutable state with the source.
    /// </summary>
    public BinanceFuturesAssetMessage Clone() => new(this);

    private BinanceFuturesAssetMessage(BinanceFuturesAssetMessage original)
    {
        Asset = original.Asset;
        WalletBalance = original.WalletBalance;
        BalanceChange = original.BalanceChange;
    }
}
