using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

/// <summary>
/// Parameters used in subscribtion.
/// </summary>
internal sealed record HyperliquidSocketSubscriptionParams
{
    /// <summary>
    /// Channel name.
    /// </summary>
    [DataMember(Name = "type")]
    public string Channel { get; set; } = string.Empty;

    /// <summary>
    /// Symbol name.
    /// </summary>
    [DataMember(Name = "coin")]
    public string SymbolName { get; set; } = string.Empty;

    /// <summary>
    /// User identifier.
    /// </summary>
    [DataMember(Name = "user")]
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// The number of significant figures to use when aggregating orders.
    /// For example, if there is a $123.456 order on the book and nSigFigs is set to 4, it will be aggregated as $123.5.
    /// Accepted values are 2, 3, 4, 5, and null (up to 5 sig figs).
    /// </summary>
    [DataMember(Name = "nSigFigs")]
    public int? SignificantFigures { get; set; }

    /// <summary>
    /// Only accepted values are 1, 2, and 5.
    /// If nSigFigs is 5, you can set mantissa to 2 or 5 to further aggregate the orders by a factor of 2 or 5.
    /// For example, if there is 1234.5 on the book and mantissa is 5, it will be aggregated to 1230.
    /// 2 and 5 are not allowed if nSigFigs is 2.
    /// </summary>
    [DataMember(Name = "mantissa")]
    public int? Mantissa { get; set; }

    /// <summary>
    /// Kept out of serialization and used only locally, so a subscription can be matched to its
    /// symbol by hash without sending the value to the server.
    /// </summary>
    [IgnoreDataMember]
    public int SymbolHash { get; set; }

    /// <inheritdoc cref="object.ToString" />
    public override string ToString()
    {
        // Rebuilds the record's generated ToString output, so the logged text keeps the same
        // layout as the compiler's record format.
        var builder = new StringBuilder();

        builder.Append(nameof(HyperliquidSocketSubscriptionParams));
        builder.Append(" { ");

        // PrintMembers here always returns true, so one space always comes before the closing
        // brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of crashing when formatting recurses
        // too deeply, matching the generated record members.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append("Channel = ");
        builder.Append(Channel);
        builder.Append(", SymbolName = ");
        builder.Append(SymbolName);
        builder.Append(", UserId = ");
        builder.Append(UserId);
        builder.Append(", SignificantFigures = ");
        // A null SignificantFigures or Mantissa prints as nothing, so the output reads
        // "SignificantFigures = ," rather than a zero.
        builder.Append(SignificantFigures.ToString());
        builder.Append(", Mantissa = ");
        builder.Append(Mantissa.ToString());
        builder.Append(", SymbolHash = ");
        builder.Append(SymbolHash.ToString());
        return true;
    }
}
