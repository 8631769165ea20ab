/*
 * Encodes the server login request as message type 100 followed by the token. It decodes a reply
 * that must start with the same type byte and then carry a validity flag and a message string.
 */
using System;
using System.IO;
using System.Text;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

/// <summary>Second-stage authorization for Trading and Market Data infrastructure servers.</summary>
internal static class PropBraroroServerLoginProtocol
{
    private const byte ServerLoginMessageType = 100;

    internal static byte[] WriteRequest(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(ServerLoginMessageType);
        // BinaryWriter prefixes the string with its UTF-8 byte length as an unsigned 7-bit varint,
        // not the signed LEB128 used by other messages.
        writer.Write(token);
        writer.Flush();
        return stream.ToArray();
    }

    internal static PropBraroroServerLoginResult ReadResult(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        // A payload shorter than its fields throws EndOfStreamException, and any bytes after the
        // message string are ignored.
        var messageType = reader.ReadByte();
        return messageType == ServerLoginMessageType
            ? new PropBraroroServerLoginResult(reader.ReadBoolean(), reader.ReadString())
            : throw new InvalidDataException($"Unexpected Prop server login message type '{messageType}'.");
    }
}

internal sealed class PropBraroroServerLoginResult
{
    internal PropBraroroServerLoginResult(bool isValid, string? message)
    {
        IsValid = isValid;
        Message = message;
    }

    internal bool IsValid { get; }

    internal string? Message { get; }
}
