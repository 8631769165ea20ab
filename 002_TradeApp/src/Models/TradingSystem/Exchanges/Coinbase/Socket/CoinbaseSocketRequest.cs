/*
 * Builds a Coinbase socket subscription request and renders it as JSON through SpanJson.
 * RequestStr serializes the current property values on every read.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Runtime.CompilerServices;
using SpanJson;
using SpanJson.Resolvers;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

internal sealed record CoinbaseSocketRequest : ISocketRequest
{
	public CoinbaseSocketRequest()
	{
		// Symbols stays null here, and the exclude-nulls resolver then leaves product_ids out of
		// the JSON.
		Type = string.Empty;
		Channel = string.Empty;
	}

	public CoinbaseSocketRequest(string type, string[] symbols, string channel)
	{
		Type = type;
		Symbols = symbols;
		Channel = channel;
	}

	[DataMember(Name = "type")]
    public string Type { get; set; }

    [DataMember(Name = "product_ids")]
    public string[] Symbols { get; set; }

    [DataMember(Name = "channel")]
    public string Channel { get; set; }

    /// <summary>
    /// Authenticate is held for callers, and this record neither invokes nor serializes it.
    /// </summary>
    [IgnoreDataMember]
    public Func<ISocketRequest, string> Authenticate { get; set; }
    /// <summary>
    /// Kept out of serialization, because reading it serializes this record, which would otherwise
    /// read it again without end.
    /// </summary>
    [IgnoreDataMember]
    public string RequestStr =>
        JsonSerializer.Generic.Utf16.Serialize<CoinbaseSocketRequest, ExcludeNullsOriginalCaseResolver<char>>(this);

    /// <summary>
    /// Private because the record is sealed. Reading RequestStr here serializes the request each
    /// time it is printed.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
	{
        RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append($"{nameof(Type)} = ");
		builder.Append(this.Type);
        builder.Append(", ");
		builder.Append($"{nameof(Symbols)} = ");
		builder.Append(this.Symbols);
        builder.Append(", ");
		builder.Append($"{nameof(Channel)} = ");
		builder.Append(this.Channel);
        builder.Append(", ");
		builder.Append($"{nameof(Authenticate)} = ");
		builder.Append(this.Authenticate);
        builder.Append(", ");
		builder.Append($"{nameof(RequestStr)} = ");
		builder.Append(this.RequestStr);
		return true;
    }
}
