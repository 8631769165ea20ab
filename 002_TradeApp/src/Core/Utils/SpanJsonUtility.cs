/*
 * Writes and reads named JSON members with SpanJson in a fixed order. Each writer emits
 * indentation, the name, the value, a trailing separator unless the member is marked last, and
 * then a newline. The readers never check the name. They skip the separator before a member unless
 * it is the first, read and discard the name, skip the name separator, and then read the value.
 * Members must therefore be read in the order they were written.
 */
using System;
using System.Collections.Generic;
using SpanJson;

namespace TradeApp.Core.Utils;

internal static class SpanJsonUtility
{
    public static void WriteSection<TSymbol>(this ref JsonWriter<TSymbol> writer, string name, string value,
        bool isLast = false)
        where TSymbol : struct
    {
        writer.WriteIndentation(2);
        writer.WriteName(name.AsSpan());
        writer.WriteIndentation(1);
        writer.WriteString(value);
        if (!isLast) writer.WriteValueSeparator();
        writer.WriteNewLine();
    }
    
    public static void WriteListObjects<T>(this ref JsonWriter<char> writer, string name, List<T> valueList, ICustomJsonFormatter<T> formatter,
        bool isLast = false)
    {
        writer.WriteIndentation(2);
        writer.WriteName(name.AsSpan());
        writer.WriteIndentation(1);
        writer.WriteBeginArray();
        // An empty list is written as an array holding a single null, not as an empty array.
        if (valueList.Count > 0)
            for (var n = 0; n < valueList.Count; n++)
            {
                writer.WriteIndentation(1);
                formatter.Serialize(ref writer, valueList[n]);
                // A separator goes only between elements, not after the last one.
                if (n < valueList.Count - 1) writer.WriteValueSeparator();
                writer.WriteIndentation(1);
            }
        else
        {
            writer.WriteIndentation(1);
            writer.WriteNull();
            writer.WriteIndentation(1);
        }
        writer.WriteEndArray();
        if (!isLast) writer.WriteValueSeparator();
        writer.WriteNewLine();
    }
    
    public static void WriteObject<T>(this ref JsonWriter<char> writer, string name, T value, ICustomJsonFormatter<T> formatter,
        bool isLast = false)
    {
        writer.WriteIndentation(2);
        writer.WriteName(name.AsSpan());
        writer.WriteIndentation(1);
        formatter.Serialize(ref writer, value);
        if (!isLast) writer.WriteValueSeparator();
        writer.WriteNewLine();
    }
    
    public static string ReadSection<TSymbol>(this ref JsonReader<TSymbol> reader, bool isFirst = false)
        where TSymbol : struct
    {
        if (!isFirst) reader.SkipNextSegment();
        reader.ReadString();
        reader.SkipNextSegment();
        return reader.ReadString();
    }
    
    public static List<T> ReadListObject<T>(this ref JsonReader<char> reader, ICustomJsonFormatter<T> formatter,
        bool isFirst = false)
    {
        List<T> valueList = [];
        var n = 1;
        if (!isFirst) reader.SkipNextSegment();
        reader.ReadString();
        reader.SkipNextSegment();
        // At least one element is always deserialized, which matches the writer putting a null
        // into an otherwise empty array.
        reader.ReadBeginArrayOrThrow();
        do
        {
            var value = formatter.Deserialize(ref reader);
            // Null elements are dropped, so the null written for an empty list reads back as an
            // empty list when the formatter returns null for it.
            if (value is not null) valueList.Add(value);
        } while (!reader.TryReadIsEndArrayOrValueSeparator(ref n));
        return valueList;
    }

    public static T? ReadObject<T>(this ref JsonReader<char> reader, ICustomJsonFormatter<T> formatter,
        bool isFirst = false)
    {
        if (!isFirst) reader.SkipNextSegment();
        reader.ReadString();
        reader.SkipNextSegment();
        return formatter.Deserialize(ref reader);
    }
}
