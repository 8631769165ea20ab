/*
 * Binary framing for login messages: one type byte followed by a length-prefixed UTF-8 string. The
 * writer produces client login frames and the reader decodes server frames. The reader turns any
 * type byte other than the login result into an unknown message and leaves the rest of the bytes
 * unread.
 */
namespace TradeApp.TradingSystem.Prop.Login.Messages;

using System.IO;
using System.Text;

internal abstract class LoginServiceMessage
{
	/// <summary>
	/// Both directions use 100; the reader handles only server frames, so the shared value does not
	/// clash.
	/// </summary>
	internal const byte ClientLogin = 100;
	internal const byte ServerLoginResult = 100;

	protected LoginServiceMessage(byte messageType)
	{
		MessageType = messageType;
	}
	internal byte MessageType { get; }
}

internal sealed class LoginServiceClientLoginMessage : LoginServiceMessage
{
	internal LoginServiceClientLoginMessage(string request) : base(ClientLogin)
	{
		Request = request;
	}
	internal string Request { get; }
}

internal sealed class LoginServiceServerLoginResultMessage : LoginServiceMessage
{
	internal LoginServiceServerLoginResultMessage(string result) : base(ServerLoginResult)
	{
		Result = result;
	}
	internal string Result { get; }
}

internal sealed class LoginServiceUnknownMessage : LoginServiceMessage
{
	internal LoginServiceUnknownMessage(byte messageType) : base(messageType)
	{
	}
}

internal static class LoginServiceMessageReader
{
	internal static LoginServiceMessage Read(byte[] data)
	{
		ArgumentNullException.ThrowIfNull(data);
		// An empty array makes ReadByte throw EndOfStreamException.
		using var stream = new MemoryStream(data, writable: false);
		using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
		byte messageType = reader.ReadByte();
		return messageType switch
		{
			LoginServiceMessage.ServerLoginResult => new LoginServiceServerLoginResultMessage(reader.ReadString()),
			_ => new LoginServiceUnknownMessage(messageType)
		};
	}
}

internal static class LoginServiceMessageWriter
{
	internal static byte[] Write(LoginServiceClientLoginMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);
		using var stream = new MemoryStream();
		// Disposing the writer flushes it, and leaveOpen keeps the stream usable for ToArray.
		using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
		{
			writer.Write(message.MessageType);
			writer.Write(message.Request);
		}

		return stream.ToArray();
	}
}
