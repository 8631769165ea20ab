/*
 * Converts login requests and responses between typed objects and bytes. A request is serialized
 * to JSON and wrapped in a client login message. A reply is read as a framed message whose Result
 * string carries the JSON response.
 */
using System;
using System.IO;
using System.Text.Json;
using TradeApp.TradingSystem.Prop.Login.Data;
using TradeApp.TradingSystem.Prop.Login.Messages;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal static class PropLoginProtocol
    {
        internal static byte[] WriteRequest(LoginRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            string requestJson = JsonSerializer.Serialize(request);
            LoginServiceClientLoginMessage message = new(requestJson);
            return LoginServiceMessageWriter.Write(message);
        }

        internal static LoginResponse ReadResponse(byte[] data)
        {
            LoginServiceMessage message = LoginServiceMessageReader.Read(data);

            if (message is not LoginServiceServerLoginResultMessage resultMessage)
            {
                // Any other message type is treated as bad data rather than ignored.
                throw new InvalidDataException($"Unexpected Prop login service message type '{message.MessageType}'.");
            }

            // A JSON null deserializes to null and is turned into a JsonException, so a returned
            // response is never null.
            return JsonSerializer.Deserialize<LoginResponse>(resultMessage.Result)
                ?? throw new JsonException("Prop login service returned an empty response.");
        }
    }
}
