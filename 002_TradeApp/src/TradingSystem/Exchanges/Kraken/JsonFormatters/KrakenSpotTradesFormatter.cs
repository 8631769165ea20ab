/*
 * Reads Kraken spot trades responses from UTF-8 bytes into KrakenSpotTrades through SpanJson, and
 * supports only the byte-reader Deserialize. It walks the top-level object, skips "last" and reads
 * each other member as an array of trade arrays. Each trade yields price, quantity, UTC timestamp
 * and side; order type, misc and trade id are read and dropped. Any JsonParserException gives
 * null.
 */
using System;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Kraken.JsonFormatters;

/// <summary>
/// Custom JSON formatter for Kraken Spot trades response.
/// Deserializes directly from byte[] body without intermediate strings.
/// </summary>
internal sealed class KrakenSpotTradesFormatter : ICustomJsonFormatter<KrakenSpotTrades>
{
    /// <summary>
    /// A single shared instance; the formatter keeps no state between calls.
    /// </summary>
    public static readonly KrakenSpotTradesFormatter Default = new();

    public object Arguments { get; set; }

    public void Serialize(ref JsonWriter<byte> writer, KrakenSpotTrades value)
    {
        throw new NotSupportedException();
    }

    public KrakenSpotTrades Deserialize(ref JsonReader<byte> reader)
    {
        // A JSON null body returns null without allocating a result.
        if (reader.ReadIsNull())
            return null;

        var result = new KrakenSpotTrades();

        try
        {
            reader.ReadBeginObjectOrThrow();
            int count = 0;
            while (!reader.TryReadIsEndObjectOrValueSeparator(ref count))
            {
                // Every member name except "last" is treated as a trade list, whatever the name
                // is.
                var name = reader.ReadEscapedNameSpan();

                if (name.SequenceEqual("last"u8))
                {
                    reader.SkipNextSegment();
                    continue;
                }

                ReadTrades(ref reader, result);
            }
        }
        catch (JsonParserException)
        {
            // The caller gets null both for a JSON null body and for a malformed one, and so
            // cannot tell the two apart.
            return null;
        }

        return result;
    }

    public void Serialize(ref JsonWriter<char> writer, KrakenSpotTrades value)
    {
        throw new NotSupportedException();
    }

    public KrakenSpotTrades Deserialize(ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }

    static void ReadTrades(ref JsonReader<byte> reader, KrakenSpotTrades result)
    {
        reader.ReadBeginArrayOrThrow();
        int count = 0;
        while (!reader.TryReadIsEndArrayOrValueSeparator(ref count))
        {
            reader.ReadBeginArrayOrThrow();

            // price — string, parse in-place on byte span
            var priceSpan = reader.ReadUtf8StringSpan();
            decimal price = NumericUtility.ParseDecimal(ref priceSpan);

            // quantity — string
            reader.SkipNextSegment();
            var qtySpan = reader.ReadUtf8StringSpan();
            decimal qty = NumericUtility.ParseDecimal(ref qtySpan);

            // timestamp — number, convert unix seconds to DateTime
            reader.SkipNextSegment();
            double timestampSec = reader.ReadDouble();
            // Adding the seconds as a double keeps the fractional part, so 1.5 gives the Unix
            // epoch plus 1.5 seconds, in UTC.
            var timestamp = DateTimeOffset.FromUnixTimeSeconds(0).AddSeconds(timestampSec).UtcDateTime;

            // side — single byte: 'b' = buy, 's' = sell
            reader.SkipNextSegment();
            var sideSpan = reader.ReadUtf8StringSpan();
            // Only an exact "b" counts as buy; any other text, even an empty string, becomes sell.
            var side = sideSpan.SequenceEqual("b"u8)
                ? KrakenOrderSide.buy
                : KrakenOrderSide.sell;

            // order type + misc
            reader.SkipNextSegment();
            _ = reader.ReadUtf8StringSpan(); // orderType
            reader.SkipNextSegment();
            _ = reader.ReadUtf8StringSpan(); // misc
            reader.SkipNextSegment();
            // The trade id is consumed only to reach the end of the inner array.
            _ = reader.ReadInt32();          // tradeId

            // The inner array must end right after the trade id, or this throws.
            reader.ReadEndArrayOrThrow();

            result.Trades.Add(new KrakenSpotTrade
            {
                Price = price,
                Quantity = qty,
                Timestamp = timestamp,
                Side = side
            });
        }
    }
}
