/*
 * Models one order book event from the Coinbase socket feed: the product it concerns and its list
 * of updates, on top of the event type held by the base record.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

internal sealed record CoinbaseOrderBookEvent : CoinbaseSocketEvent
{
	public CoinbaseOrderBookEvent() : base()
	{
		Symbol = string.Empty;
	}

	/// <summary>
	/// SetsRequiredMembers lets a with-expression clone call this without setting the required Book
	/// again. The clone shares the same list reference rather than copying the list.
	/// </summary>
	[SetsRequiredMembers]
	private CoinbaseOrderBookEvent(CoinbaseOrderBookEvent original) : base(original)
	{
		Symbol = original.Symbol;
		Book = original.Book;
	}

	[DataMember(Name = "product_id")]
	public string Symbol { get; set; }

	[DataMember(Name = "updates")]
	public required List<CoinbaseOrderbookUpdateEntry> Book { get; set; }

	/// <summary>
	/// The base always returns true, so a comma always separates its output from Symbol.
	/// </summary>
	protected override bool PrintMembers(StringBuilder builder)
	{
		if (base.PrintMembers(builder))
			builder.Append(", ");
		builder.Append($"{nameof(Symbol)} = ");
		builder.Append(this.Symbol);
		builder.Append(", ");
		builder.Append($"{nameof(Book)} = ");
		builder.Append(Book);
		return true;
	}
}
