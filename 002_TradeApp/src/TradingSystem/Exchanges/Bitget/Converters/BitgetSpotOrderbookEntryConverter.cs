/*
 * Reads one order book entry as a JSON string array through SpanJson's built-in array formatters
 * and requires exactly two items. It turns each item into a decimal by encoding it to UTF-8 and
 * passing the bytes to SpanRawDecimalConverter. Writing throws NotSupportedException.
 */
using SpanJson;
using SpanJson.Formatters;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Converters;

using Models.TradingSystem.Exchanges.Bitget.REST;

internal sealed class BitgetSpotOrderbookEntryConverter : ICustomJsonFormatter<BitgetOrderBookSocketEntry>
{
    public static BitgetSpotOrderbookEntryConverter Default;
    public object? Arguments { get; set; } = null!;

    public BitgetOrderBookSocketEntry Deserialize(ref JsonReader<byte> reader)
        => FromRawEntry(StringUtf8ArrayFormatter.Default.Deserialize(ref reader));
    
    public BitgetOrderBookSocketEntry Deserialize(ref JsonReader<char> reader)
        => FromRawEntry(StringUtf16ArrayFormatter.Default.Deserialize(ref reader));

    public void Serialize(ref JsonWriter<byte> writer, BitgetOrderBookSocketEntry value)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, BitgetOrderBookSocketEntry value)
        => throw new NotSupportedException();

    private static BitgetOrderBookSocketEntry FromRawEntry(string[] src)
    {
        // An array such as ["1.5"] or ["1.5","2","3"] fails here instead of being read partially.
        if (src.Length != 2)
            throw new InvalidOperationException("Invalid value.");

        var price = src[0];
        var quantity = src[1];
        // Both reader overloads arrive here with managed strings, so even the char path is
        // re-encoded to UTF-8 before parsing.
        return new BitgetOrderBookSocketEntry(global::Braroro.JSON.SpanRawDecimalConverter.Parse(System.Text.Encoding.UTF8.GetBytes(price)), global::Braroro.JSON.SpanRawDecimalConverter.Parse(System.Text.Encoding.UTF8.GetBytes(quantity)));
    }
    
    /// <summary>
    /// The static constructor sets Default once, before the type is first used.
    /// </summary>
    static BitgetSpotOrderbookEntryConverter() => Default = new BitgetSpotOrderbookEntryConverter();
}
