/*
 * Holds a leverage reply for one symbol, read from the JSON keys symbol, leverage and
 * maxNotionalValue, with a pooled-string converter on the symbol. ToString prints the three values
 * through a private PrintMembers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

/// <summary>
/// Represents the leverage response data.
/// </summary>
[DataContract]
internal sealed record BinanceFuturesLeverageResponse
{
    /// <summary>
    /// Symbol (e.g. "ETH/USDT").
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }
        = string.Empty;
    
    /// <summary>
    /// Leverage;
    /// </summary>
    [DataMember(Name = "leverage")]
    public int Leverage { get; set; }
        = 0;
    
    /// <summary>
    /// The value is kept as the raw string rather than parsed as a number, and it defaults to
    /// empty.
    /// </summary>
    [DataMember(Name = "maxNotionalValue")]
    public string MaxNotionalValue { get; set; }
        = string.Empty;

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BinanceFuturesLeverageResponse");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is close to its limit, instead
        // of letting it overflow.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Symbol = ");
        builder.Append(Symbol);
        builder.Append(", Leverage = ");
        builder.Append(Leverage.ToString());
        builder.Append(", MaxNotionalValue = ");
        builder.Append(MaxNotionalValue);
        return true;
    }
}
