/*
 * Encodes login requests and decodes login replies as binary messages that begin with a one-byte
 * type. A request writes that type, then login, password, app name and version as strings, with
 * null fields written as empty strings. A reply must carry the same type byte, followed by a
 * validity flag and a message string.
 */
using System;
using System.IO;
using System.Text;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

internal static class PropServerLoginProtocol
{
    private const byte LoginMessageType = 100;

    internal static byte[] WriteRequest(LoginRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(LoginMessageType);
        // BinaryWriter prefixes each string with its UTF-8 byte length, so the receiver can read
        // the four fields back in this order.
        writer.Write(request.Login ?? string.Empty);
        writer.Write(request.Password ?? string.Empty);
        writer.Write(request.AppName ?? string.Empty);
        writer.Write(request.Version ?? string.Empty);
        // Flush pushes any bytes the writer still buffers into the stream before ToArray copies
        // them.
        writer.Flush();
        return stream.ToArray();
    }

    internal static PropServerLoginResult ReadResult(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        var messageType = reader.ReadByte();
        // A reply of any other type is rejected instead of parsed. A payload too short for the
        // fields makes the reader throw EndOfStreamException.
        if (messageType != LoginMessageType)
        {
            throw new InvalidDataException($"Unexpected Prop server login message type '{messageType}'.");
        }

        return new PropServerLoginResult(reader.ReadBoolean(), reader.ReadString());
    }
}

internal sealed class PropServerLoginResult
{
    internal PropServerLoginResult(bool isValid, string? message)
    {
        IsValid = isValid;
        Message = message;
    }

    internal bool IsValid { get; }

    internal string? Message { get; }
}
