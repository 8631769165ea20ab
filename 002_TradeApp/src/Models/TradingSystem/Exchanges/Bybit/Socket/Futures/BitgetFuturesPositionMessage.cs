/*
 * Carries an instrument symbol, taken from the JSON key "instId", and an optional leverage value
 * for a futures position update. It has value semantics: Equals, the hash, ToString and the copy
 * constructor each handle both members in the same order, Symbol first and then Leverage.
 */
using SpanJson;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;

[DataContract]
sealed class BitgetFuturesPositionMessage : IEquatable<BitgetFuturesPositionMessage>
{
    private Type EqualityContract => typeof(BitgetFuturesPositionMessage);

    /// <summary>
    /// Read through the custom converter named in the attribute; a new instance starts with an
    /// empty string here, not null.
    /// </summary>
    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Stays null when no value has been assigned; a null Leverage equals only another null
    /// Leverage.
    /// </summary>
    [DataMember(Name = "leverage")]
    public decimal? Leverage { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("BitgetFuturesPositionMessage");
        stringBuilder.Append(" { ");
        if (BuildStringMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Gives text such as "Symbol = BTCUSDT, Leverage = 10"; a null Leverage writes nothing after
    /// "Leverage = ", because a nullable with no value turns into an empty string.
    /// </summary>
    private bool BuildStringMembers(StringBuilder builder)
    {
        builder.Append("Symbol = ");
        builder.Append(Symbol);
        builder.Append(", Leverage = ");
        builder.Append(Leverage.ToString());
        return true;
    }

    public static bool operator !=(BitgetFuturesPositionMessage? left, BitgetFuturesPositionMessage? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BitgetFuturesPositionMessage? left, BitgetFuturesPositionMessage? right)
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

    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        string obj = Symbol;
        int num2 = EqualityComparer<string>.Default.GetHashCode(obj);
        decimal? leverage = Leverage;
        // Folds the type tag, Symbol and Leverage in that order, multiplying the running value by
        // -1521134295 before each addition; decimal hashing is by value, so 10.0 and 10.00 hash
        // alike.
        return (((num * -1521134295) + num2) * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(leverage);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BitgetFuturesPositionMessage);
    }

    public bool Equals(BitgetFuturesPositionMessage? other)
    {
        if ((object?)this == other)
        {
            return true;
        }
        // Symbol is compared ordinally and case-sensitively, so "btcusdt" and "BTCUSDT" differ;
        // Leverage is checked only when the symbols match.
        if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol))
        {
            return EqualityComparer<decimal?>.Default.Equals(Leverage, other.Leverage);
        }
        return false;
    }

        public BitgetFuturesPositionMessage Clone()
    {
        return new BitgetFuturesPositionMessage(this);
    }

    /// <summary>
    /// Copies both members; the symbol string is shared, which is harmless because strings are
    /// immutable.
    /// </summary>
    private BitgetFuturesPositionMessage(BitgetFuturesPositionMessage original)
    {
        Symbol = original.Symbol;
        Leverage = original.Leverage;
    }

    public BitgetFuturesPositionMessage()
    {
        Symbol = string.Empty;
    }
}
