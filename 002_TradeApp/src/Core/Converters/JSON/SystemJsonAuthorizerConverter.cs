/*
 * A System.Text.Json converter for a list of LocalizedMessage that also accepts a bare string
 * where the list should be. A string is consumed and gives an empty list, and an array is read one
 * element at a time. Writing serialises the list with the options it is given.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json.Serialization;
using System.Text.Json;
using TradeApp.Models.Authorization;

namespace TradeApp.Core.Converters.JSON
{
    internal sealed class SystemJsonAuthorizerConverter : JsonConverter<List<LocalizedMessage>>
    {
        public override List<LocalizedMessage>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                reader.GetString(); // Just consume the string
                return new List<LocalizedMessage>();
            }
            
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                // Read item by item: a list read through options that hold this converter (as
                // BraroroAuthorizer's do) would come back here without end.
                var messages = new List<LocalizedMessage>();
                // Each Read moves onto an element's first token. Deserialize leaves the reader on
                // that element's last token, so the next Read moves to the following element or to
                // EndArray.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    messages.Add(JsonSerializer.Deserialize<LocalizedMessage>(ref reader, options)!);
                return messages;
            }

            // Any other token type also yields an empty list.
            return new List<LocalizedMessage>();
        }

        public override void Write(Utf8JsonWriter writer, List<LocalizedMessage> value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, options);
        }
    }
}
