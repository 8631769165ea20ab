/*
 * Parses cloud config server replies: error bodies become one message, and socket update messages
 * become level section updates. ParseLevelUpdates walks the top-level object with a forward
 * SpanJson reader and passes each "data" value to ParseUpdate, which fills a
 * BraroroCloudConfigServerUpdateResponse. The "section" field may come after "data", so
 * ParseUpdate keeps raw byte slices of fields it cannot interpret yet and decodes them once the
 * whole object has been read. Only LEVELS updates reach the result list; updates for other
 * sections are dropped without error.
 */
using System;
using System.Collections.Generic;
using SpanJson;
using SpanJson.Resolvers;
using TradeApp.Core.Converters.JSON;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;

namespace TradeApp.Models.TradingSystem.BraroroLK.Mappers;

internal static class BraroroCloudConfigParser
{
    /// <summary>
    /// Cached formatter for the array of level update items. It is used when "data" is read after
    /// the section is already known to be LEVELS.
    /// </summary>
    private static readonly IJsonFormatter<BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig>[], byte> SessionsFormatter = 
                new ExcludeNullsOriginalCaseResolver<byte>().GetFormatter<BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig>[]>();

    /// <summary>
    /// Returns the first per-field error text that is not blank. Returns null when the body fails
    /// JSON parsing, has no message list, or has only blank entries.
    /// </summary>
    internal static string? ParseErrorMessage(byte[] response)
    {
        BraroroCloudConfigErrorResponse? error;

        try
        {
            error = JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigErrorResponse>(response);
        }
        catch (JsonParserException)
        {
            return null;
        }

        if (error?.Message == null)
        {
            return null;
        }

        foreach (var fieldError in error.Message)
        {
            if (!string.IsNullOrWhiteSpace(fieldError?.Error))
            {
                return fieldError.Error;
            }
        }

        return null;
    }

    /// <summary>
    /// Throws FormatException when no top-level "data" key is present. A message whose data names a
    /// non-LEVELS section returns an empty list instead.
    /// </summary>
    internal static List<BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig>> ParseLevelUpdates(ReadOnlySpan<byte> message)
    {
        JsonReader<byte> reader = new (ref message);
        
        reader.ReadBeginObjectOrThrow();
        
        List<BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig>> result = [];

        int count = 0;

        bool hasData = false;

        // The reader uses count to decide whether a value separator must come before the next
        // member.
        while (!reader.TryReadIsEndObjectOrValueSeparator(ref count))
        {
            if (!"data"u8.SequenceEqual(reader.ReadEscapedNameSpan()))
            {
                reader.SkipNextSegment();
                continue;
            }

            hasData = true;

            // Each top-level "data" key is parsed in turn, so repeated keys can add several
            // entries.
            ParseUpdate(ref reader, message, result);
        }

        if (!hasData)
        {
            throw new FormatException("Cloud update data is missing.");
        }
        
        return result;
    }

    private static void ParseUpdate(ref JsonReader<byte> reader, ReadOnlySpan<byte> source, List<BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig>> result)
    {
        reader.ReadBeginObjectOrThrow();

        BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig> update = new()
        {
            Data = []
        };
        
        // Either data path sets this flag, which separates a LEVELS update that has no data from a
        // valid one.
        bool hasSectionData = false;

        ReadOnlySpan<byte> prevVersionSpan = [];
        ReadOnlySpan<byte> newVersionSpan = [];
        ReadOnlySpan<byte> dataSpan = [];

        int count = 0;

        while (!reader.TryReadIsEndObjectOrValueSeparator(ref count))
        {
            ReadOnlySpan<byte> propertySpan = reader.ReadEscapedNameSpan();

            if ("section"u8.SequenceEqual(propertySpan))
            {
                update.Section = SpanCloudConfigEnumConverter<BraroroCloudConfigSectionType>.Default.Deserialize(ref reader);
            }
            else if ("data"u8.SequenceEqual(propertySpan) && update.Section == BraroroCloudConfigSectionType.LEVELS)
            {
                update.Data = SessionsFormatter.Deserialize(ref reader);
                
                hasSectionData = true;
            }
            else
            {
                // The value is skipped and its raw JSON is kept by slicing source between the
                // reader positions before and after the skip. For a version field the slice holds
                // something like 42 or null.
                int start = reader.Position;

                reader.SkipNextSegment();

                ReadOnlySpan<byte> value = source[start..reader.Position];

                if ("prev_version"u8.SequenceEqual(propertySpan))
                {
                    prevVersionSpan = value;
                }
                else if ("new_version"u8.SequenceEqual(propertySpan))
                {
                    newVersionSpan = value;
                }
                else if ("data"u8.SequenceEqual(propertySpan))
                {
                    dataSpan = value;

                    hasSectionData = true;
                }
            }
        }

        // Updates for non-LEVELS sections are ignored, even if their data was captured.
        if (update.Section != BraroroCloudConfigSectionType.LEVELS)
        {
            return;
        }

        if (!hasSectionData)
        {
            throw new FormatException("Cloud section changes are missing.");
        }

        // prev_version must be a number here; only new_version accepts a JSON null.
        if (!prevVersionSpan.IsEmpty)
        {
            JsonReader<byte> prevVersionReader = new (ref prevVersionSpan);

            update.PrevVersion = prevVersionReader.ReadInt64();
        }

        if (!newVersionSpan.IsEmpty)
        {
            JsonReader<byte> newVersionReader = new(ref newVersionSpan);
            update.NewVersion = newVersionReader.ReadIsNull() ? null : newVersionReader.ReadInt64();
        }

        // Decodes the buffered data now that the section is known to be LEVELS.
        if (!dataSpan.IsEmpty)
        {
            update.Data = JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig>[]>(ref dataSpan);
        }

        // A JSON null data value gives a null array, which is rejected here.
        if (update.Data == null)
        {
            throw new FormatException("Cloud section changes are null.");
        }

        result.Add(update);
    }
}
