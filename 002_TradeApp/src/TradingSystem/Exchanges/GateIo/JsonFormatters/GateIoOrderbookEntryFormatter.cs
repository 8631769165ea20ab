/*
 * Reads one Gate.io order book level from UTF-8 JSON into a GateIoOrderBookEntry. The level is an
 * array of two strings, price then quantity, and each is parsed as a decimal. Reading from char
 * input and serializing both throw NotSupportedException.
 */
using SpanJson;
using System;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.JsonFormatters;

internal sealed class GateIoOrderbookEntryFormatter : ICustomJsonFormatter<GateIoOrderBookEntry>
{
	public static GateIoOrderbookEntryFormatter Default = new GateIoOrderbookEntryFormatter();

	public object Arguments { get; set; }

	public GateIoOrderBookEntry Deserialize(ref JsonReader<byte> reader)
	{
		reader.ReadBeginArrayOrThrow();

		ReadOnlySpan<byte> stringPriceSpan = reader.ReadStringSpan();
		var price = NumericUtility.ParseDecimal(ref stringPriceSpan);
		reader.SkipNextSegment();

		ReadOnlySpan<byte> stringQuantitySpan = reader.ReadStringSpan();
		var quantity = NumericUtility.ParseDecimal(ref stringQuantitySpan);
		// No skip follows the quantity, so the closing bracket must come right after it; an array
		// with a third element makes ReadEndArrayOrThrow throw.
		reader.ReadEndArrayOrThrow();

		return new GateIoOrderBookEntry(price, quantity);
	}

	public GateIoOrderBookEntry Deserialize(ref JsonReader<char> reader)
	{
		throw new NotSupportedException();
	}

	public void Serialize(ref JsonWriter<byte> writer, GateIoOrderBookEntry value)
	{
		throw new NotSupportedException();
	}

	public void Serialize(ref JsonWriter<char> writer, GateIoOrderBookEntry value)
	{
		throw new NotSupportedException();
	}
}
