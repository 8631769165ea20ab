/*
 * Decodes a Gate.io spot candle, sent as a JSON array of eight strings, into a GateIoSpotKline,
 * and only from UTF-8 input. Fields are read by position: timestamp, volume, close, high, low,
 * open, amount and then a closed flag. Each string is parsed as a long, a decimal or a bool. The
 * constructor takes them in a different order: timestamp, open, high, low, close, amount, volume,
 * isClosed.
 */
using SpanJson;
using System;
using System.Globalization;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.JsonFormatters;

internal sealed class GateIoSpotKlineFormatter : ICustomJsonFormatter<GateIoSpotKline>
{
	public static readonly NumberFormatInfo DecimalFormatInfo = new NumberFormatInfo() { NumberDecimalSeparator = "." };

	public static GateIoSpotKlineFormatter Default = new GateIoSpotKlineFormatter();

	public object Arguments { get; set; }

	public GateIoSpotKline Deserialize(ref JsonReader<byte> reader)
	{
		reader.ReadBeginArrayOrThrow();

		// Fields are taken purely by position, so the read order here must match the array's
		// order; swapped elements would land in the wrong fields without any error.
		var timestampString = reader.ReadUtf8StringSpan();
		var timestamp = SpanLongFromStringConverter.Parse(in timestampString);
		reader.SkipNextSegment();

		var stringVolume = reader.ReadUtf8StringSpan();
		var volume = NumericUtility.ParseDecimal(ref stringVolume);
		reader.SkipNextSegment();

		var stringClose = reader.ReadUtf8StringSpan();
		var close = NumericUtility.ParseDecimal(ref stringClose);
		reader.SkipNextSegment();

		var stringHigh = reader.ReadUtf8StringSpan();
		var high = NumericUtility.ParseDecimal(ref stringHigh);
		reader.SkipNextSegment();

		var stringLow = reader.ReadUtf8StringSpan();
		var low = NumericUtility.ParseDecimal(ref stringLow);
		reader.SkipNextSegment();

		var stringOpen = reader.ReadUtf8StringSpan();
		var open = NumericUtility.ParseDecimal(ref stringOpen);
		reader.SkipNextSegment();

		var stringAmount = reader.ReadUtf8StringSpan();
		var amount = NumericUtility.ParseDecimal(ref stringAmount);
		reader.SkipNextSegment();

		var stringIsClosed = reader.ReadUtf8StringSpan();
		var isClosed = SpanBoolFromStringConverter.Parse(ref stringIsClosed);

		// The closed flag must be the last element; an array with a ninth value makes this call
		// throw rather than being ignored.
		reader.ReadEndArrayOrThrow();

		return new GateIoSpotKline(timestamp, open, high, low, close, amount, volume, isClosed);
	}

	public GateIoSpotKline Deserialize(ref JsonReader<char> reader)
	{
		throw new NotSupportedException();
	}

	public void Serialize(ref JsonWriter<byte> writer, GateIoSpotKline value)
	{
		throw new NotSupportedException();
	}

	public void Serialize(ref JsonWriter<char> writer, GateIoSpotKline value)
	{
		throw new NotSupportedException();
	}
}
