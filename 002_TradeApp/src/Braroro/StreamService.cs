/*
 * Defines two protobuf messages: a request carrying four strings and one 64-bit integer, and a
 * response wrapping an optional nested SymbolsResponse. WriteTo and MergeFrom(CodedInputStream)
 * hand off to Google.Protobuf, which calls back into the explicit IBufferMessage InternalWriteTo
 * and InternalMergeFrom. CalculateSize must agree exactly with InternalWriteTo, since the library
 * relies on it for length prefixes. Default values (empty string, zero, null) are never written
 * and are skipped by MergeFrom, and unrecognized fields are kept in _unknownFields so they
 * round-trip.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Braroro;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class StreamRequest : IMessage<StreamRequest>, IEquatable<StreamRequest>, IDeepCloneable<StreamRequest>, IBufferMessage
{
	private static readonly MessageParser<StreamRequest> _parser = new MessageParser<StreamRequest>(() => new StreamRequest());
	/// <summary>
	/// Stays null until a tag this class does not handle is read; InternalWriteTo writes these
	/// fields back out so they are not lost.
	/// </summary>
	private UnknownFieldSet? _unknownFields;

	public const int VersionFieldNumber = 1;
	private string _version = "";
	public const int ApiKeyFieldNumber = 2;
	private string _apiKey = "";
	public const int UserFieldNumber = 3;
	private string _user = "";
	public const int TimeFieldNumber = 4;
	private string _time = "";
	public const int TimestampFieldNumber = 5;
	private long _timestamp;

	public static MessageParser<StreamRequest> Parser => _parser;

	/// <summary>
	/// Index 1 must match this message's position in the descriptor's message list, or reflection
	/// and JSON output would describe the wrong type.
	/// </summary>
	public static MessageDescriptor Descriptor => SymbolsReflection.Descriptor.MessageTypes[1];

	MessageDescriptor IMessage.Descriptor => Descriptor;

	public StreamRequest()
	{
	}

	/// <summary>
	/// Strings are immutable, so copying references is enough; unknown fields are cloned so the
	/// copy shares no mutable state with the original.
	/// </summary>
	public StreamRequest(StreamRequest other) : this()
	{
		_version = other._version;
		_apiKey = other._apiKey;
		_user = other._user;
		_time = other._time;
		_timestamp = other._timestamp;
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	public StreamRequest Clone() => new StreamRequest(this);

	public string Version
	{
		get => _version;
		// Rejecting null keeps every string field non-null, so the Length != 0 checks used for
		// "unset" elsewhere are always valid.
		set => _version = ProtoPreconditions.CheckNotNull(value, "value");
	}

	public string ApiKey
	{
		get => _apiKey;
		set => _apiKey = ProtoPreconditions.CheckNotNull(value, "value");
	}

	public string User
	{
		get => _user;
		set => _user = ProtoPreconditions.CheckNotNull(value, "value");
	}

	public string Time
	{
		get => _time;
		set => _time = ProtoPreconditions.CheckNotNull(value, "value");
	}

	public long Timestamp
	{
		get => _timestamp;
		set => _timestamp = value;
	}

	public override bool Equals(object? other) => Equals(other as StreamRequest);

	public bool Equals(StreamRequest? other)
	{
		if (other is null)
		{
			return false;
		}
		if (ReferenceEquals(other, this))
		{
			return true;
		}
		if (Version != other.Version) return false;
		if (ApiKey != other.ApiKey) return false;
		if (User != other.User) return false;
		if (Time != other.Time) return false;
		if (Timestamp != other.Timestamp) return false;
		return Equals(_unknownFields, other._unknownFields);
	}

	public override int GetHashCode()
	{
		// Only non-default fields are XORed in, matching how they are serialized; with every field
		// at its default the hash stays 1.
		int hash = 1;
		if (Version.Length != 0) hash ^= Version.GetHashCode();
		if (ApiKey.Length != 0) hash ^= ApiKey.GetHashCode();
		if (User.Length != 0) hash ^= User.GetHashCode();
		if (Time.Length != 0) hash ^= Time.GetHashCode();
		if (Timestamp != 0L) hash ^= Timestamp.GetHashCode();
		if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
		return hash;
	}

	public override string ToString() => JsonFormatter.ToDiagnosticString(this);

	public void WriteTo(CodedOutputStream output)
	{
		output.WriteRawMessage(this);
	}

	void IBufferMessage.InternalWriteTo(ref WriteContext output)
	{
		// Each raw tag is (field number << 3) | wire type. Version is field 1 with
		// length-delimited type 2, so 8 + 2 = 10; Timestamp is field 5 with varint type 0, so 40.
		if (Version.Length != 0)
		{
			output.WriteRawTag(10);
			output.WriteString(Version);
		}
		if (ApiKey.Length != 0)
		{
			output.WriteRawTag(18);
			output.WriteString(ApiKey);
		}
		if (User.Length != 0)
		{
			output.WriteRawTag(26);
			output.WriteString(User);
		}
		if (Time.Length != 0)
		{
			output.WriteRawTag(34);
			output.WriteString(Time);
		}
		if (Timestamp != 0L)
		{
			output.WriteRawTag(40);
			output.WriteInt64(Timestamp);
		}
		_unknownFields?.WriteTo(ref output);
	}

	public int CalculateSize()
	{
		int size = 0;
		// The leading 1 is the single tag byte, which holds because every field number here is
		// below 16; ComputeStringSize includes the length prefix. For example, a Version of "abc"
		// costs 1 + 1 + 3 = 5 bytes.
		if (Version.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Version);
		if (ApiKey.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ApiKey);
		if (User.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(User);
		if (Time.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Time);
		if (Timestamp != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(Timestamp);
		if (_unknownFields != null) size += _unknownFields.CalculateSize();
		return size;
	}

	public void MergeFrom(StreamRequest other)
	{
		if (other == null)
		{
			return;
		}
		// Only non-default values overwrite, so merging in a message with an empty Version keeps
		// the current value.
		if (other.Version.Length != 0) Version = other.Version;
		if (other.ApiKey.Length != 0) ApiKey = other.ApiKey;
		if (other.User.Length != 0) User = other.User;
		if (other.Time.Length != 0) Time = other.Time;
		if (other.Timestamp != 0L) Timestamp = other.Timestamp;
		_unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	}

	public void MergeFrom(CodedInputStream input)
	{
		input.ReadRawMessage(this);
	}

	void IBufferMessage.InternalMergeFrom(ref ParseContext input)
	{
		uint tag;
		while ((tag = input.ReadTag()) != 0)
		{
			// Wire type 4 marks an end-group tag; returning here leaves it for the enclosing group
			// parse to consume.
			if ((tag & 7) == 4)
			{
				return;
			}
			// A repeated field tag simply overwrites, so the last occurrence wins; a known field
			// number arriving with a different wire type yields a different tag and falls to the
			// default branch.
			switch (tag)
			{
				case 10:
					Version = input.ReadString();
					break;
				case 18:
					ApiKey = input.ReadString();
					break;
				case 26:
					User = input.ReadString();
					break;
				case 34:
					Time = input.ReadString();
					break;
				case 40:
					Timestamp = input.ReadInt64();
					break;
				default:
					_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
					break;
			}
		}
	}
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class StreamResponse : IMessage<StreamResponse>, IEquatable<StreamResponse>, IDeepCloneable<StreamResponse>, IBufferMessage
{
	private static readonly MessageParser<StreamResponse> _parser = new MessageParser<StreamResponse>(() => new StreamResponse());
	private UnknownFieldSet? _unknownFields;

	public const int ResponseFieldNumber = 1;
	private SymbolsResponse? _response;

	public static MessageParser<StreamResponse> Parser => _parser;

	public static MessageDescriptor Descriptor => SymbolsReflection.Descriptor.MessageTypes[2];

	MessageDescriptor IMessage.Descriptor => Descriptor;

	public StreamResponse()
	{
	}

	public StreamResponse(StreamResponse other) : this()
	{
		// The nested message is deep-cloned so that edits to the copy never reach the original's
		// SymbolsResponse.
		_response = other._response != null ? other._response.Clone() : null;
		_unknownFields = UnknownFieldSet.Clone(other._unknownFields);
	}

	public StreamResponse Clone() => new StreamResponse(this);

	public SymbolsResponse? Response
	{
		get => _response;
		// Unlike the request's strings, null is allowed here and means absent: nothing is written
		// for it.
		set => _response = value;
	}

	public override bool Equals(object? other) => Equals(other as StreamResponse);

	public bool Equals(StreamResponse? other)
	{
		if (other is null)
		{
			return false;
		}
		if (ReferenceEquals(other, this))
		{
			return true;
		}
		if (!Equals(Response, other.Response))
		{
			return false;
		}
		return Equals(_unknownFields, other._unknownFields);
	}

	public override int GetHashCode()
	{
		int hash = 1;
		if (_response != null) hash ^= _response.GetHashCode();
		if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
		return hash;
	}

	public override string ToString() => JsonFormatter.ToDiagnosticString(this);

	public void WriteTo(CodedOutputStream output)
	{
		output.WriteRawMessage(this);
	}

	void IBufferMessage.InternalWriteTo(ref WriteContext output)
	{
		if (_response != null)
		{
			output.WriteRawTag(10);
			output.WriteMessage(_response);
		}
		_unknownFields?.WriteTo(ref output);
	}

	public int CalculateSize()
	{
		int size = 0;
		// ComputeMessageSize covers the nested message's length prefix as well as its body; the 1
		// is tag 10's single byte.
		if (_response != null) size += 1 + CodedOutputStream.ComputeMessageSize(_response);
		if (_unknownFields != null) size += _unknownFields.CalculateSize();
		return size;
	}

	public void MergeFrom(StreamResponse other)
	{
		if (other == null)
		{
			return;
		}
		// A present nested message is merged field by field instead of replacing the current one;
		// an empty instance is created first when there is nothing to merge into.
		if (other._response != null)
		{
			if (_response == null)
			{
				Response = new SymbolsResponse();
			}
			Response!.MergeFrom(other._response);
		}
		_unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	}

	public void MergeFrom(CodedInputStream input)
	{
		input.ReadRawMessage(this);
	}

	void IBufferMessage.InternalMergeFrom(ref ParseContext input)
	{
		uint tag;
		while ((tag = input.ReadTag()) != 0)
		{
			if ((tag & 7) == 4)
			{
				return;
			}
			// Any tag other than 10 (field 1, length-delimited) is kept as an unknown field rather
			// than dropped.
			if (tag != 10)
			{
				_unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
			}
			else
			{
				// Repeated occurrences of field 1 merge into the same nested instance, so later
				// fields add to or override earlier ones instead of discarding them.
				if (_response == null)
				{
					Response = new SymbolsResponse();
				}
				input.ReadMessage(Response);
			}
		}
	}
}
