/*
 * Maps a kline sent as a positional JSON array onto the constructor parameters of T whose names
 * match the slot names, ignoring case. The constructor, its parameters and the slot-to-parameter
 * map are worked out once per T in static fields, so each read or write does no name matching.
 * Read fills an argument array slot by slot and invokes the constructor. Write reads each mapped
 * value back from the property with the parameter's name and emits the slots in the same order.
 */
using System.Globalization;
using System.Reflection;
using SpanJson;

namespace Braroro.Options;

/// <summary>
/// Reads a kline sent as a positional array ([openTime, open, high, low, close, volume, closeTime,
/// quoteVolume, numberOfTrades, takerBuyVolume, takerBuyQuoteVolume, ignore]) into the type's
/// constructor parameters of the same names; slots the type does not name are skipped. Values may
/// come as numbers or as quoted numbers.
/// </summary>
internal sealed class KlineItemsArrayToNamedPropertiesFormatter<T> : ICustomJsonFormatter<T>
{
    public static readonly KlineItemsArrayToNamedPropertiesFormatter<T> Default = new();

    private static readonly string[] SlotNames =
    [
        "OpenTime", "Open", "High", "Low", "Close", "Volume", "CloseTime", "QuoteVolume",
        "NumberOfTrades", "TakerBuyVolume", "TakerBuyQuoteVolume", "Ignore"
    ];

    /// <summary>
    /// The constructor with the most parameters is used. First throws during type initialization if
    /// T has no public constructor.
    /// </summary>
    private static readonly ConstructorInfo Constructor = typeof(T).GetConstructors()
        .OrderByDescending(c => c.GetParameters().Length).First();

    private static readonly ParameterInfo[] Parameters = Constructor.GetParameters();

    // For each array slot, the index of the constructor parameter it fills, or -1.
    private static readonly int[] SlotToParameter = SlotNames
        .Select(name => Array.FindIndex(Parameters, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        .ToArray();

    public object? Arguments { get; set; }

    public T Deserialize(ref JsonReader<byte> reader) => Read(ref reader);

    public T Deserialize(ref JsonReader<char> reader) => Read(ref reader);

    public void Serialize(ref JsonWriter<byte> writer, T value) => Write(ref writer, value);

    public void Serialize(ref JsonWriter<char> writer, T value) => Write(ref writer, value);

    private static T Read<TSymbol>(ref JsonReader<TSymbol> reader) where TSymbol : struct
    {
        if (reader.ReadIsNull()) return default!;

        // Value-type parameters start at their default and reference types at null, so a slot that
        // is missing, null or unmapped leaves its parameter at 0 or null.
        var values = new object?[Parameters.Length];
        for (var i = 0; i < values.Length; i++)
            values[i] = Parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(Parameters[i].ParameterType) : null;

        reader.ReadBeginArrayOrThrow();
        var count = 0;
        var slot = 0;
        while (!reader.TryReadIsEndArrayOrValueSeparator(ref count))
        {
            // Slots past the twelve known names map to -1 and are skipped, so a longer array still
            // reads.
            var parameter = slot < SlotToParameter.Length ? SlotToParameter[slot] : -1;
            slot++;
            if (parameter < 0)
            {
                reader.SkipNextSegment();
                continue;
            }

            if (reader.ReadIsNull()) continue;

            var type = Parameters[parameter].ParameterType;
            // A quoted value goes through Convert.ChangeType with the invariant culture, so
            // "0.0123" becomes 0.0123m for a decimal parameter. An unquoted number is read by the
            // parameter's type code, and any other type is read as decimal and then converted.
            values[parameter] = reader.ReadNextToken() == JsonToken.String
                ? Convert.ChangeType(reader.ReadString(), type, CultureInfo.InvariantCulture)
                : Type.GetTypeCode(type) switch
                {
                    TypeCode.Int64 => reader.ReadInt64(),
                    TypeCode.Int32 => reader.ReadInt32(),
                    TypeCode.Double => reader.ReadDouble(),
                    _ => Convert.ChangeType(reader.ReadDecimal(), type, CultureInfo.InvariantCulture)
                };
        }

        return (T)Constructor.Invoke(values);
    }

    private static void Write<TSymbol>(ref JsonWriter<TSymbol> writer, T value) where TSymbol : struct
    {
        writer.WriteBeginArray();
        // Slots keep their positions up to the last one the type names; the others are null.
        var last = Array.FindLastIndex(SlotToParameter, p => p >= 0);
        for (var slot = 0; slot <= last; slot++)
        {
            if (slot > 0) writer.WriteValueSeparator();
            var parameter = SlotToParameter[slot];
            var member = parameter < 0 ? null : typeof(T).GetProperty(Parameters[parameter].Name!)!.GetValue(value);
            switch (member)
            {
                case null: writer.WriteNull(); break;
                case long l: writer.WriteInt64(l); break;
                case int i: writer.WriteInt32(i); break;
                case decimal d: writer.WriteDecimal(d); break;
                // Other types, such as double, are written as invariant-culture strings, which
                // Read accepts through its quoted-value path.
                default: writer.WriteString(Convert.ToString(member, CultureInfo.InvariantCulture)); break;
            }
        }

        writer.WriteEndArray();
    }
}
