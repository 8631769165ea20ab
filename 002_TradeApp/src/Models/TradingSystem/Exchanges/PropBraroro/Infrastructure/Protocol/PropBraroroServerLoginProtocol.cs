/*
 * Builds the login request and reads the server's reply, both framed as a message-type byte
 * followed by fields in BinaryWriter layout. WriteRequest writes the type and the token.
 * ReadResult checks that the same type byte comes back, then reads a validity flag and a message
 * string.
 */
using System;
using System.IO;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

internal static class PropBraroroServerLoginProtocol
{
    private const byte LoginMessageType = 100;

    internal static byte[] WriteRequest(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(LoginMessageType);
            // BinaryWriter writes the token as a 7-bit-encoded length prefix followed by its UTF-8
            // bytes, the same layout ReadString expects in the reply.
            writer.Write(token);
            writer.Flush();
            return stream.ToArray();
        }
    }

    internal static PropBraroroServerLoginResult ReadResult(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        var messageType = reader.ReadByte();
        if (messageType != LoginMessageType)
        {
            throw new InvalidDataException(
                $"Unexpected Prop server login message type '{messageType}'.");
        }

        return new PropBraroroServerLoginResult(reader.ReadBoolean(), reader.ReadString());
    }
}

internal sealed class PropBraroroServerLoginResult
{
    private readonly bool isValid;
    private readonly string message;

    internal PropBraroroServerLoginResult(bool isValid, string message)
    {
        this.isValid = isValid;
        this.message = message;
    }

    internal bool IsValid => isValid;

    internal string Message => message;
}
