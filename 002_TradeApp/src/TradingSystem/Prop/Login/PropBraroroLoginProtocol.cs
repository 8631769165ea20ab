using System;
using System.IO;
using System.Text.Json;
using TradeApp.TradingSystem.Prop.Login.Data;
using LoginResponse = TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data.LoginResponse;
using TradeApp.TradingSystem.Prop.Login.Messages;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// JSON bodies of Prop login service messages. The request body is the LoginRequest and the response body is the
/// LoginResponse decoded from the service answer. Body field names are those of the data types (no serializer
/// naming policy applied).
/// </summary>
internal static class PropBraroroLoginProtocol
{
    internal static byte[] WriteRequest(LoginRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The JSON body travels as text inside a LoginServiceClientLoginMessage frame.
        return LoginServiceMessageWriter.Write(new LoginServiceClientLoginMessage(JsonSerializer.Serialize(request)));
    }

    internal static LoginResponse ReadResponse(byte[] data)
    {
        var message = LoginServiceMessageReader.Read(data);

        // Any reply other than a login result is a protocol error and throws InvalidDataException.
        if (message is not LoginServiceServerLoginResultMessage result)
        {
            throw new InvalidDataException($"Unexpected Prop login service message type '{message.MessageType}'.");
        }

        // A JSON "null" body deserializes to null and is turned into an exception, so callers
        // never receive a null response.
        return JsonSerializer.Deserialize<LoginResponse>(result.Result)
            ?? throw new JsonException("Prop login service returned an empty response.");
    }
}
