/*
 * Defines two protobuf message types for the open-interest service. The first is a transfer-job
 * status report with text fields, three int64 values, a day count, a flag and a repeated list of
 * per-exchange status messages; the second is a small request with one string and one int64. Each
 * type keeps its values in private fields behind properties. InternalWriteTo encodes them,
 * CalculateSize sizes them and InternalMergeFrom decodes them, while a static MessageParser
 * creates empty instances to fill during parsing. Fields at their default value are left off the
 * wire, and tags a type does not recognize are kept in _unknownFields so they are written back out
 * unchanged.
 */
namespace Braroro.OpenInterest.Protos;

/// <summary>
/// Status message for one transfer job. The string setters reject null, so every string field is at
/// least empty and the methods below can read .Length without a null check.
/// </summary>
[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class OiTransferStatusResponse : global::Google.Protobuf.IMessage<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse>, global::Google.Protobuf.IMessage, global::System.IEquatable<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse>, global::Google.Protobuf.IDeepCloneable<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse>, global::Google.Protobuf.IBufferMessage
{
	/// <summary>
	/// Shared parser whose factory returns a fresh empty instance, which parsing then fills through
	/// InternalMergeFrom.
	/// </summary>
	private static readonly global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse> _parser = new global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse>((global::System.Func<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse>)(() => new global::Braroro.OpenInterest.Protos.OiTransferStatusResponse()));
	/// <summary>
	/// Holds fields read from input whose tags this type does not handle. It stays null until such
	/// a field is seen, so every use below either checks for null or goes through a helper that
	/// accepts null.
	/// </summary>
	private global::Google.Protobuf.UnknownFieldSet _unknownFields;
	/// <summary>
	/// A field number fixes its wire tag as number * 8 + wire type. For example, field 1 as a
	/// length-delimited string (type 2) becomes tag 10, and field 5 as a varint (type 0) becomes
	/// tag 40.
	/// </summary>
	public const int JobIdFieldNumber = 1;
	private string jobId_;
	public const int StateFieldNumber = 2;
	private string state_;
	public const int ReasonFieldNumber = 3;
	private string reason_;
	public const int SourceAddressFieldNumber = 4;
	private string sourceAddress_;
	public const int StartedMsFieldNumber = 5;
	private long startedMs_;
	public const int PausedMsFieldNumber = 6;
	private long pausedMs_;
	public const int FinishedMsFieldNumber = 7;
	private long finishedMs_;
	public const int DaysFieldNumber = 8;
	private uint days_;
	public const int ExchangesFieldNumber = 9;
	/// <summary>
	/// Codec for field 9 with tag 74 (9 * 8 + 2). Each exchange entry is written as its own
	/// length-delimited submessage and read back with that type's parser.
	/// </summary>
	private static readonly global::Google.Protobuf.FieldCodec<global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus> _repeated_exchanges_codec = global::Google.Protobuf.FieldCodec.ForMessage(74u, global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus.Parser);
	private readonly global::Google.Protobuf.Collections.RepeatedField<global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus> exchanges_;
	public const int NeedsSourceKeyFieldNumber = 10;
	private bool needsSourceKey_;
	public const int ResultFieldNumber = 11;
	private string result_;
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public static global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.OiTransferStatusResponse> Parser => _parser;

	/// <summary>
	/// Looks up this message's descriptor by its position in the file's list of message types.
	/// </summary>
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor => global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[28];

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor => Descriptor;

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public OiTransferStatusResponse()
	{
		// Strings start empty rather than null, matching the defaults the encoder skips; the
		// numeric fields and the bool start at zero and false by language default.
		jobId_ = "";
		state_ = "";
		reason_ = "";
		sourceAddress_ = "";
		// The list is created here and is only replaced in the copy constructor, so callers edit
		// Exchanges in place.
		exchanges_ = new global::Google.Protobuf.Collections.RepeatedField<global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus>();
		result_ = "";
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public OiTransferStatusResponse(global::Braroro.OpenInterest.Protos.OiTransferStatusResponse other)
		: this()
	{
		// Strings are immutable, so sharing the references with other is enough for a copy.
		jobId_ = other.jobId_;
		state_ = other.state_;
		reason_ = other.reason_;
		sourceAddress_ = other.sourceAddress_;
		startedMs_ = other.startedMs_;
		pausedMs_ = other.pausedMs_;
		finishedMs_ = other.finishedMs_;
		days_ = other.days_;
		// The list is cloned together with its message elements, so changes to the copy's
		// exchanges don't reach the original.
		exchanges_ = other.exchanges_.Clone();
		needsSourceKey_ = other.needsSourceKey_;
		result_ = other.result_;
		// Cloning a null set gives null, so a source without unknown fields yields a copy without
		// them too.
		_unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public global::Braroro.OpenInterest.Protos.OiTransferStatusResponse Clone()
	{
		// Deep copy through the copy constructor above.
		return new global::Braroro.OpenInterest.Protos.OiTransferStatusResponse(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public string JobId
	{
		get
		{
			return jobId_;
		}
		set
		{
			// CheckNotNull throws on null; assign "" to clear the field, which also drops it from
			// the encoding.
			jobId_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public string State
	{
		get
		{
			return state_;
		}
		set
		{
			state_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public string Reason
	{
		get
		{
			return reason_;
		}
		set
		{
			reason_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public string SourceAddress
	{
		get
		{
			return sourceAddress_;
		}
		set
		{
			sourceAddress_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public long StartedMs
	{
		get
		{
			return startedMs_;
		}
		set
		{
			startedMs_ = value;
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public long PausedMs
	{
		get
		{
			return pausedMs_;
		}
		set
		{
			pausedMs_ = value;
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public long FinishedMs
	{
		get
		{
			return finishedMs_;
		}
		set
		{
			finishedMs_ = value;
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public uint Days
	{
		get
		{
			return days_;
		}
		set
		{
			days_ = value;
		}
	}

	/// <summary>
	/// Read-only property: the list itself can't be swapped, but entries can be added, removed or
	/// cleared through it.
	/// </summary>
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public global::Google.Protobuf.Collections.RepeatedField<global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus> Exchanges => exchanges_;

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public bool NeedsSourceKey
	{
		get
		{
			return needsSourceKey_;
		}
		set
		{
			needsSourceKey_ = value;
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public string Result
	{
		get
		{
			return result_;
		}
		set
		{
			result_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public override bool Equals(object other)
	{
		// The as cast yields null for any other type, which the typed overload reports as unequal.
		return Equals(other as global::Braroro.OpenInterest.Protos.OiTransferStatusResponse);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public bool Equals(global::Braroro.OpenInterest.Protos.OiTransferStatusResponse other)
	{
		if (other == null)
		{
			return false;
		}
		// Same reference is equal without comparing fields.
		if (other == this)
		{
			return true;
		}
		// String != compares contents, so equal text held in different string instances still
		// counts as equal.
		if (JobId != other.JobId)
		{
			return false;
		}
		if (State != other.State)
		{
			return false;
		}
		if (Reason != other.Reason)
		{
			return false;
		}
		if (SourceAddress != other.SourceAddress)
		{
			return false;
		}
		if (StartedMs != other.StartedMs)
		{
			return false;
		}
		if (PausedMs != other.PausedMs)
		{
			return false;
		}
		if (FinishedMs != other.FinishedMs)
		{
			return false;
		}
		if (Days != other.Days)
		{
			return false;
		}
		// RepeatedField equality compares counts and then elements in order, so the same exchanges
		// in a different order make the messages unequal.
		if (!exchanges_.Equals(other.exchanges_))
		{
			return false;
		}
		if (NeedsSourceKey != other.NeedsSourceKey)
		{
			return false;
		}
		if (Result != other.Result)
		{
			return false;
		}
		// object.Equals treats two null sets as equal and otherwise defers to the set's own
		// Equals.
		return object.Equals(_unknownFields, other._unknownFields);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public override int GetHashCode()
	{
		// Starts at 1 and XORs in the hash of each field. String, number and flag fields at their
		// default add nothing, while the exchanges list is always folded in.
		int num = 1;
		if (JobId.Length != 0)
		{
			num ^= JobId.GetHashCode();
		}
		if (State.Length != 0)
		{
			num ^= State.GetHashCode();
		}
		if (Reason.Length != 0)
		{
			num ^= Reason.GetHashCode();
		}
		if (SourceAddress.Length != 0)
		{
			num ^= SourceAddress.GetHashCode();
		}
		if (StartedMs != 0)
		{
			num ^= StartedMs.GetHashCode();
		}
		if (PausedMs != 0)
		{
			num ^= PausedMs.GetHashCode();
		}
		if (FinishedMs != 0)
		{
			num ^= FinishedMs.GetHashCode();
		}
		if (Days != 0)
		{
			num ^= Days.GetHashCode();
		}
		// The list hash is mixed in unconditionally, even when the list is empty.
		num ^= exchanges_.GetHashCode();
		if (NeedsSourceKey)
		{
			num ^= NeedsSourceKey.GetHashCode();
		}
		if (Result.Length != 0)
		{
			num ^= Result.GetHashCode();
		}
		if (_unknownFields != null)
		{
			num ^= _unknownFields.GetHashCode();
		}
		return num;
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public override string ToString()
	{
		// Renders the message as JSON for diagnostics; the DebuggerDisplay attribute on the class
		// shows this string in the debugger.
		return global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
	{
		// WriteRawMessage routes into InternalWriteTo below, with a WriteContext over this stream.
		output.WriteRawMessage(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref global::Google.Protobuf.WriteContext output)
	{
		// Each present field is written as a raw tag followed by its value, in ascending
		// field-number order. For JobId "ab" the output is bytes 10, 2, then the two UTF-8 bytes
		// of "ab".
		if (JobId.Length != 0)
		{
			output.WriteRawTag(10);
			output.WriteString(JobId);
		}
		if (State.Length != 0)
		{
			output.WriteRawTag(18);
			output.WriteString(State);
		}
		if (Reason.Length != 0)
		{
			output.WriteRawTag(26);
			output.WriteString(Reason);
		}
		if (SourceAddress.Length != 0)
		{
			output.WriteRawTag(34);
			output.WriteString(SourceAddress);
		}
		// Int64 is written as a plain varint, so a negative value takes ten bytes. Zero is omitted
		// entirely, so a reader cannot tell zero from absent.
		if (StartedMs != 0)
		{
			output.WriteRawTag(40);
			output.WriteInt64(StartedMs);
		}
		if (PausedMs != 0)
		{
			output.WriteRawTag(48);
			output.WriteInt64(PausedMs);
		}
		if (FinishedMs != 0)
		{
			output.WriteRawTag(56);
			output.WriteInt64(FinishedMs);
		}
		if (Days != 0)
		{
			output.WriteRawTag(64);
			// Tag 64 is field 8 as a varint; Days is only written when nonzero.
			output.WriteUInt32(Days);
		}
		// Writes one tag-74 record per entry; an empty list writes nothing.
		exchanges_.WriteTo(ref output, global::Braroro.OpenInterest.Protos.OiTransferStatusResponse._repeated_exchanges_codec);
		if (NeedsSourceKey)
		{
			// Tag 80 is field 10 as a varint; only true is ever written.
			output.WriteRawTag(80);
			output.WriteBool(NeedsSourceKey);
		}
		if (Result.Length != 0)
		{
			output.WriteRawTag(90);
			output.WriteString(Result);
		}
		if (_unknownFields != null)
		{
			// Re-emits fields that were read earlier but not recognized, after the known fields.
			_unknownFields.WriteTo(ref output);
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public int CalculateSize()
	{
		// Mirrors InternalWriteTo field for field. Each field costs one tag byte (every field
		// number here is below 16) plus its encoded value.
		int num = 0;
		if (JobId.Length != 0)
		{
			// For JobId "ab", ComputeStringSize gives 1 length byte plus 2 data bytes = 3, and the
			// tag byte makes 4.
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(JobId);
		}
		if (State.Length != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(State);
		}
		if (Reason.Length != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Reason);
		}
		if (SourceAddress.Length != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(SourceAddress);
		}
		if (StartedMs != 0)
		{
			// For StartedMs 300, the varint needs 2 bytes, and the tag byte makes 3.
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt64Size(StartedMs);
		}
		if (PausedMs != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt64Size(PausedMs);
		}
		if (FinishedMs != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt64Size(FinishedMs);
		}
		if (Days != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeUInt32Size(Days);
		}
		// The codec adds each entry's tag, length prefix and body.
		num += exchanges_.CalculateSize(global::Braroro.OpenInterest.Protos.OiTransferStatusResponse._repeated_exchanges_codec);
		if (NeedsSourceKey)
		{
			// One tag byte plus one byte for the encoded true.
			num += 2;
		}
		if (Result.Length != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Result);
		}
		if (_unknownFields != null)
		{
			num += _unknownFields.CalculateSize();
		}
		return num;
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public void MergeFrom(global::Braroro.OpenInterest.Protos.OiTransferStatusResponse other)
	{
		// A null source leaves this message unchanged instead of throwing.
		if (other == null)
		{
			return;
		}
		// Only non-default values overwrite, so a merge can never reset a field to "", 0 or false.
		if (other.JobId.Length != 0)
		{
			JobId = other.JobId;
		}
		if (other.State.Length != 0)
		{
			State = other.State;
		}
		if (other.Reason.Length != 0)
		{
			Reason = other.Reason;
		}
		if (other.SourceAddress.Length != 0)
		{
			SourceAddress = other.SourceAddress;
		}
		if (other.StartedMs != 0)
		{
			StartedMs = other.StartedMs;
		}
		if (other.PausedMs != 0)
		{
			PausedMs = other.PausedMs;
		}
		if (other.FinishedMs != 0)
		{
			FinishedMs = other.FinishedMs;
		}
		if (other.Days != 0)
		{
			Days = other.Days;
		}
		// Entries are appended, not replaced: merging a message with 2 exchanges into one with 3
		// leaves 5.
		exchanges_.Add(other.exchanges_);
		if (other.NeedsSourceKey)
		{
			NeedsSourceKey = other.NeedsSourceKey;
		}
		if (other.Result.Length != 0)
		{
			Result = other.Result;
		}
		// Combines both unknown-field sets; the helper accepts either being null.
		_unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public void MergeFrom(global::Google.Protobuf.CodedInputStream input)
	{
		// ReadRawMessage drives InternalMergeFrom below, with a ParseContext over this stream.
		input.ReadRawMessage(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input)
	{
		uint num;
		// ReadTag returns 0 at the end of the input, which ends the loop.
		while ((num = input.ReadTag()) != 0)
		{
			// Wire type 4 marks the end of a group. When this message is read as a group, the loop
			// stops there and leaves that tag to the caller.
			if ((num & 7u) == 4)
			{
				break;
			}
			// Tags are matched whole, number and wire type together. A known field number arriving
			// with another wire type therefore falls through to the unknown-field path.
			switch (num)
			{
			case 10u:
				// If a scalar field occurs more than once, each read overwrites the last, so the
				// final value wins.
				JobId = input.ReadString();
				continue;
			case 18u:
				State = input.ReadString();
				continue;
			case 26u:
				Reason = input.ReadString();
				continue;
			case 34u:
				SourceAddress = input.ReadString();
				continue;
			case 40u:
				StartedMs = input.ReadInt64();
				continue;
			case 48u:
				PausedMs = input.ReadInt64();
				continue;
			case 56u:
				FinishedMs = input.ReadInt64();
				continue;
			case 64u:
				Days = input.ReadUInt32();
				continue;
			case 74u:
				// Each tag-74 record appends one entry, so entries accumulate across records and
				// when parsing into a message that already has entries.
				exchanges_.AddEntriesFrom(ref input, global::Braroro.OpenInterest.Protos.OiTransferStatusResponse._repeated_exchanges_codec);
				continue;
			case 80u:
				NeedsSourceKey = input.ReadBool();
				continue;
			case 90u:
				Result = input.ReadString();
				continue;
			}
			// Any other tag is stored with its value in _unknownFields, creating the set on first
			// use.
			_unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
		}
	}
}
/// <summary>
/// Request message with one string and one int64. It follows the same encode, size, merge and parse
/// pattern as the status response above, using tags 10 and 16.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class StartOkxContractsFixRequest : global::Google.Protobuf.IMessage<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest>, global::Google.Protobuf.IMessage, global::System.IEquatable<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest>, global::Google.Protobuf.IDeepCloneable<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest>, global::Google.Protobuf.IBufferMessage
{
	/// <summary>
	/// Shared parser that creates empty instances for InternalMergeFrom to fill.
	/// </summary>
	private static readonly global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest> _parser = new global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest>((global::System.Func<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest>)(() => new global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest()));
	private global::Google.Protobuf.UnknownFieldSet _unknownFields;
	/// <summary>
	/// AdminKey is field 1 (tag 10, length-delimited); CoinsSinceMs is field 2 (tag 16, varint).
	/// </summary>
	public const int AdminKeyFieldNumber = 1;
	private string adminKey_;
	public const int CoinsSinceMsFieldNumber = 2;
	private long coinsSinceMs_;
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public static global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest> Parser => _parser;

	/// <summary>
	/// Descriptor at position 29 in the file's message list, right after the status response at 28.
	/// </summary>
	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor => global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[29];

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor => Descriptor;

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public StartOkxContractsFixRequest()
	{
		// Only the string needs an explicit default; the long starts at 0.
		adminKey_ = "";
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public StartOkxContractsFixRequest(global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest other)
		: this()
	{
		// Plain copies suffice because the string is immutable and the long is a value type.
		adminKey_ = other.adminKey_;
		coinsSinceMs_ = other.coinsSinceMs_;
		_unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest Clone()
	{
		return new global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public string AdminKey
	{
		get
		{
			return adminKey_;
		}
		set
		{
			// Null is rejected; "" clears the field and drops it from the encoding.
			adminKey_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public long CoinsSinceMs
	{
		get
		{
			return coinsSinceMs_;
		}
		set
		{
			coinsSinceMs_ = value;
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public override bool Equals(object other)
	{
		return Equals(other as global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public bool Equals(global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest other)
	{
		if (other == null)
		{
			return false;
		}
		if (other == this)
		{
			return true;
		}
		// Compares the string contents, then the number, then any unknown fields.
		if (AdminKey != other.AdminKey)
		{
			return false;
		}
		if (CoinsSinceMs != other.CoinsSinceMs)
		{
			return false;
		}
		return object.Equals(_unknownFields, other._unknownFields);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public override int GetHashCode()
	{
		// Fields at their default add nothing to the hash.
		int num = 1;
		if (AdminKey.Length != 0)
		{
			num ^= AdminKey.GetHashCode();
		}
		if (CoinsSinceMs != 0)
		{
			num ^= CoinsSinceMs.GetHashCode();
		}
		if (_unknownFields != null)
		{
			num ^= _unknownFields.GetHashCode();
		}
		return num;
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public override string ToString()
	{
		return global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
	{
		output.WriteRawMessage(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref global::Google.Protobuf.WriteContext output)
	{
		// With AdminKey empty and CoinsSinceMs 5, only the two bytes 16 and 5 are written.
		if (AdminKey.Length != 0)
		{
			output.WriteRawTag(10);
			output.WriteString(AdminKey);
		}
		if (CoinsSinceMs != 0)
		{
			output.WriteRawTag(16);
			output.WriteInt64(CoinsSinceMs);
		}
		if (_unknownFields != null)
		{
			_unknownFields.WriteTo(ref output);
		}
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public int CalculateSize()
	{
		// Must agree with InternalWriteTo: one tag byte per present field plus the size of its
		// value.
		int num = 0;
		if (AdminKey.Length != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(AdminKey);
		}
		if (CoinsSinceMs != 0)
		{
			num += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt64Size(CoinsSinceMs);
		}
		if (_unknownFields != null)
		{
			num += _unknownFields.CalculateSize();
		}
		return num;
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public void MergeFrom(global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest other)
	{
		// A null source is ignored; non-default fields overwrite, and default ones keep the
		// current values.
		if (other == null)
		{
			return;
		}
		if (other.AdminKey.Length != 0)
		{
			AdminKey = other.AdminKey;
		}
		if (other.CoinsSinceMs != 0)
		{
			CoinsSinceMs = other.CoinsSinceMs;
		}
		_unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	public void MergeFrom(global::Google.Protobuf.CodedInputStream input)
	{
		input.ReadRawMessage(this);
	}

	[global::System.Diagnostics.DebuggerNonUserCode]
	[global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
	void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input)
	{
		uint num;
		// Reads tags until the end of input (0) or an end-group tag.
		while ((num = input.ReadTag()) != 0)
		{
			if ((num & 7u) == 4)
			{
				break;
			}
			switch (num)
			{
			case 10u:
				AdminKey = input.ReadString();
				continue;
			// Tag 16 is field 2 as a varint; a repeated occurrence overwrites the earlier value.
			case 16u:
				CoinsSinceMs = input.ReadInt64();
				continue;
			}
			// Unrecognized tags are kept here so InternalWriteTo can write them out again.
			_unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
		}
	}
}
