/*
 * Base record for socket events, holding the JSON "type" field that every derived event shares.
 */
using System.Runtime.Serialization;
using SpanJson;
using System.Text;
using System.Runtime.CompilerServices;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

internal record CoinbaseSocketEvent
{
	public CoinbaseSocketEvent()
	{
		EventType = string.Empty;
	}

	protected CoinbaseSocketEvent(CoinbaseSocketEvent original)
	{
		EventType = original.EventType;
	}

	[DataMember(Name = "type")]
	public string EventType { get; set; }

	protected virtual bool PrintMembers(StringBuilder builder)
	{
		// Throws instead of overflowing the stack when nested ToString calls recurse too deeply.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append($"{nameof(EventType)} = ");
		builder.Append(this.EventType);
		return true;
	}
}
