/*
 * Defines three protobuf message types: an error reply with a numeric code, text and a request id;
 * a reply with two signed 64-bit time values; and a request carrying a key, a day count and a list
 * of unsigned ids. Each class keeps its values in private backing fields. InternalWriteTo puts
 * them on the wire, InternalMergeFrom reads them back, and CalculateSize predicts the exact byte
 * count the writer will produce. Zero or empty values are left off the wire and skipped in hashing
 * and merging. Tags a class does not handle are kept in _unknownFields, so they survive a parse
 * and re-serialise round trip.
 */
using Google.Protobuf;

namespace Braroro.OpenInterest.Protos;
[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class ErrorResponse : IMessage<ErrorResponse>, System.IEquatable<ErrorResponse>, IDeepCloneable<ErrorResponse>, IBufferMessage
{
    private static readonly Google.Protobuf.MessageParser<ErrorResponse> _parser;
    /// <summary>
    /// Stays null until a parse meets an unhandled tag or a merge brings such fields in, and every
    /// use checks for null first.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    public const int CodeFieldNumber = 1;
    private uint code_;
    public const int MessageFieldNumber = 2;
    private string message_;
    public const int RequestIdFieldNumber = 3;
    private ulong requestId_;
    public static Google.Protobuf.MessageParser<ErrorResponse> Parser
    {
        get { return _parser; }
    }
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        get
        {
            // Looks up the schema by its position in the reflection descriptor's message list, so
            // index 14 has to match this type's place there; any other index returns a different
            // message's schema.
            return global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[14];
        }
    }
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
    {
        get { return Descriptor; }
    }
    public ErrorResponse()
    {
        // Starting Message as an empty string rather than null keeps every Message.Length check
        // below from throwing on a new instance.
        message_ = "";
    }
    public ErrorResponse(ErrorResponse other) : this()
    {
        code_ = other.code_;
        message_ = other.message_;
        requestId_ = other.requestId_;
        // Strings are immutable, so sharing message_ is enough, but the unknown fields are cloned
        // rather than shared so changes to the copy do not reach the source.
        _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }
    public ErrorResponse Clone()
    {
        return new ErrorResponse(this);
    }
    public uint Code
    {
        get { return code_; }
        set
        {
            code_ = value;
        }
    }
    public string Message
    {
        get { return message_; }
        set
        {
            // CheckNotNull throws ArgumentNullException on null, which keeps the non-null state
            // set up by the constructor; assign an empty string to clear the field instead.
            message_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public ulong RequestId
    {
        get { return requestId_; }
        set
        {
            requestId_ = value;
        }
    }
    public override bool Equals(object other)
    {
        return Equals(other as ErrorResponse);
    }
    public bool Equals(ErrorResponse other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (Code != other.Code) return false;
        if (Message != other.Message) return false;
        if (RequestId != other.RequestId) return false;
        // Unknown fields count too, so two messages with equal known fields but different
        // unrecognised data compare unequal.
        return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode()
    {
        // Default values are skipped, matching the writer that leaves them off the wire; for
        // example a message holding only RequestId = 5 hashes to 1 ^ 5UL.GetHashCode().
        int hash = 1;
        if (Code != 0)
        {
            hash ^= Code.GetHashCode();
        }
        if (Message.Length != 0)
        {
            hash ^= Message.GetHashCode();
        }
        if (RequestId != 0UL)
        {
            hash ^= RequestId.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }
    public override string ToString()
    {
        return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }
    public void WriteTo(Google.Protobuf.CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
    {
        // Each raw tag is the field number shifted left three bits, OR'd with the wire type. 8 is
        // field 1 as a varint, 18 is field 2 as length-delimited text, and 24 is field 3 as a
        // varint. Zero or empty values are omitted, so a default ErrorResponse writes no bytes at
        // all.
        if (Code != 0)
        {
            output.WriteRawTag(8);
            output.WriteUInt32(Code);
        }
        if (Message.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Message);
        }
        if (RequestId != 0UL)
        {
            output.WriteRawTag(24);
            output.WriteUInt64(RequestId);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }
    public int CalculateSize()
    {
        int size = 0;
        if (Code != 0)
        {
            // Field numbers 1 to 15 fit in a one-byte tag, hence the 1 added before the value
            // size; Code = 300 needs a two-byte varint, so this field adds 3. The total must match
            // what InternalWriteTo emits.
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt32Size(Code);
        }
        if (Message.Length != 0)
        {
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Message);
        }
        if (RequestId != 0UL)
        {
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(RequestId);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }
    /// <summary>
    /// Copies only the fields that are non-default in other, so a zero or empty value there cannot
    /// clear one already set here. Merging Code = 0 into a message with Code = 7 leaves 7, and a
    /// null other changes nothing.
    /// </summary>
    public void MergeFrom(ErrorResponse other)
    {
        if (other == null)
        {
            return;
        }
        if (other.Code != 0)
        {
            Code = other.Code;
        }
        if (other.Message.Length != 0)
        {
            Message = other.Message;
        }
        if (other.RequestId != 0UL)
        {
            RequestId = other.RequestId;
        }
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(Google.Protobuf.CodedInputStream input)
    {
        // Hands the stream to the buffer-based parser, which calls InternalMergeFrom below; values
        // read overwrite existing ones field by field without resetting the message first.
        input.ReadRawMessage(this);
    }
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of the input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks an end-group tag, so parsing stops at the close of an enclosing
            // group instead of reading past it.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    // Any tag not listed, including a known field number arriving with an
                    // unexpected wire type, is stored in _unknownFields and written back out by
                    // InternalWriteTo.
                    _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                    {
                        Code = input.ReadUInt32();
                        break;
                    }
                case 18:
                    {
                        Message = input.ReadString();
                        break;
                    }
                case 24:
                    {
                        RequestId = input.ReadUInt64();
                        break;
                    }
            }
        }
    }
    static ErrorResponse()
    {
        // The factory gives each parse a fresh, empty message, which InternalMergeFrom then fills.
        _parser = new global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.ErrorResponse>(() => new global::Braroro.OpenInterest.Protos.ErrorResponse());
    }
}
[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class PongResponse : IMessage<PongResponse>, System.IEquatable<PongResponse>, IDeepCloneable<PongResponse>, IBufferMessage
{
    private static readonly Google.Protobuf.MessageParser<PongResponse> _parser;
    private UnknownFieldSet _unknownFields;
    public const int ClientTimeMsFieldNumber = 1;
    /// <summary>
    /// Both values are signed 64-bit, and the class applies no range or ordering check to them.
    /// </summary>
    private long clientTimeMs_;
    public const int ServerTimeMsFieldNumber = 2;
    private long serverTimeMs_;
    public static Google.Protobuf.MessageParser<PongResponse> Parser
    {
        get { return _parser; }
    }
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        get
        {
            return global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[15];
        }
    }
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
    {
        get { return Descriptor; }
    }
    /// <summary>
    /// Needs no setup because both fields are value types whose zero default is also the protobuf
    /// default.
    /// </summary>
    public PongResponse()
    {
    }
    public PongResponse(PongResponse other) : this()
    {
        clientTimeMs_ = other.clientTimeMs_;
        serverTimeMs_ = other.serverTimeMs_;
        _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }
    public PongResponse Clone()
    {
        return new PongResponse(this);
    }
    public long ClientTimeMs
    {
        get { return clientTimeMs_; }
        set
        {
            clientTimeMs_ = value;
        }
    }
    public long ServerTimeMs
    {
        get { return serverTimeMs_; }
        set
        {
            serverTimeMs_ = value;
        }
    }
    public override bool Equals(object other)
    {
        return Equals(other as PongResponse);
    }
    public bool Equals(PongResponse other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (ClientTimeMs != other.ClientTimeMs) return false;
        if (ServerTimeMs != other.ServerTimeMs) return false;
        return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode()
    {
        int hash = 1;
        if (ClientTimeMs != 0L)
        {
            hash ^= ClientTimeMs.GetHashCode();
        }
        if (ServerTimeMs != 0L)
        {
            hash ^= ServerTimeMs.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }
    public override string ToString()
    {
        return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }
    public void WriteTo(Google.Protobuf.CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
    {
        // Tag 8 is field 1 and tag 16 is field 2, both varints; zero is left out entirely.
        if (ClientTimeMs != 0L)
        {
            output.WriteRawTag(8);
            output.WriteInt64(ClientTimeMs);
        }
        if (ServerTimeMs != 0L)
        {
            output.WriteRawTag(16);
            output.WriteInt64(ServerTimeMs);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }
    public int CalculateSize()
    {
        int size = 0;
        if (ClientTimeMs != 0L)
        {
            // ComputeInt64Size returns 10 for any negative value because int64 varints are
            // sign-extended, so ClientTimeMs = -1 adds 11 bytes here while 1000 adds 3 (tag plus a
            // two-byte varint).
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt64Size(ClientTimeMs);
        }
        if (ServerTimeMs != 0L)
        {
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt64Size(ServerTimeMs);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }
    public void MergeFrom(PongResponse other)
    {
        if (other == null)
        {
            return;
        }
        // A zero value in other looks the same as an unset one, so it never overwrites a value
        // here.
        if (other.ClientTimeMs != 0L)
        {
            ClientTimeMs = other.ClientTimeMs;
        }
        if (other.ServerTimeMs != 0L)
        {
            ServerTimeMs = other.ServerTimeMs;
        }
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(Google.Protobuf.CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Stops at an end-group tag, as in ErrorResponse.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                    {
                        ClientTimeMs = input.ReadInt64();
                        break;
                    }
                case 16:
                    {
                        ServerTimeMs = input.ReadInt64();
                        break;
                    }
            }
        }
    }
    static PongResponse()
    {
        _parser = new global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.PongResponse>(() => new global::Braroro.OpenInterest.Protos.PongResponse());
    }
}
[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class StartOiBackfillRequest : IMessage<StartOiBackfillRequest>, System.IEquatable<StartOiBackfillRequest>, IDeepCloneable<StartOiBackfillRequest>, IBufferMessage
{
    private static readonly Google.Protobuf.MessageParser<StartOiBackfillRequest> _parser;
    private UnknownFieldSet _unknownFields;
    public const int AdminKeyFieldNumber = 1;
    private string adminKey_;
    public const int DaysFieldNumber = 2;
    private uint days_;
    public const int ExchangesFieldNumber = 3;
    /// <summary>
    /// Shared by every instance and built in the static constructor with tag 26 (field 3,
    /// length-delimited), which makes the list serialise in packed form.
    /// </summary>
    private static readonly Google.Protobuf.FieldCodec<uint> _repeated_exchanges_codec;
    /// <summary>
    /// Readonly and created by every constructor, so Exchanges is never null; with no setter,
    /// callers edit the list in place.
    /// </summary>
    private readonly Google.Protobuf.Collections.RepeatedField<uint> exchanges_;
    public static Google.Protobuf.MessageParser<StartOiBackfillRequest> Parser
    {
        get { return _parser; }
    }
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        get
        {
            return global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[16];
        }
    }
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
    {
        get { return Descriptor; }
    }
    public StartOiBackfillRequest()
    {
        adminKey_ = "";
        exchanges_ = new Google.Protobuf.Collections.RepeatedField<uint>();
    }
    public StartOiBackfillRequest(StartOiBackfillRequest other) : this()
    {
        adminKey_ = other.adminKey_;
        days_ = other.days_;
        // The list is cloned so the copy and the source can be edited independently.
        exchanges_ = other.exchanges_.Clone();
        _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }
    public StartOiBackfillRequest Clone()
    {
        return new StartOiBackfillRequest(this);
    }
    public string AdminKey
    {
        get { return adminKey_; }
        set
        {
            // Rejects null like Message in ErrorResponse, so the AdminKey.Length checks elsewhere
            // cannot throw.
            adminKey_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public uint Days
    {
        get { return days_; }
        set
        {
            days_ = value;
        }
    }
    public Google.Protobuf.Collections.RepeatedField<uint> Exchanges
    {
        get { return exchanges_; }
    }
    public override bool Equals(object other)
    {
        return Equals(other as StartOiBackfillRequest);
    }
    public bool Equals(StartOiBackfillRequest other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (AdminKey != other.AdminKey) return false;
        if (Days != other.Days) return false;
        // RepeatedField equality compares elements pairwise in order, so [1, 2] and [2, 1] are
        // unequal.
        if(!exchanges_.Equals(other.exchanges_)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode()
    {
        int hash = 1;
        if (AdminKey.Length != 0)
        {
            hash ^= AdminKey.GetHashCode();
        }
        if (Days != 0)
        {
            hash ^= Days.GetHashCode();
        }
        // The list hash is mixed in even when the list is empty, which stays consistent with
        // Equals treating all empty lists as equal.
        hash ^= exchanges_.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }
    public override string ToString()
    {
        return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }
    public void WriteTo(Google.Protobuf.CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
    {
        if (AdminKey.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(AdminKey);
        }
        if (Days != 0)
        {
            output.WriteRawTag(16);
            output.WriteUInt32(Days);
        }
        // An empty list writes nothing. Otherwise the packed codec emits one tag 26, a byte
        // length, then each id as a varint; [1, 300] becomes 26, 3, the byte 1, then two bytes for
        // 300.
        exchanges_.WriteTo(ref output, _repeated_exchanges_codec);
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }
    public int CalculateSize()
    {
        int size = 0;
        if (AdminKey.Length != 0)
        {
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(AdminKey);
        }
        if (Days != 0)
        {
            size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt32Size(Days);
        }
        // Uses the same codec as the writer, so the total covers the tag, the length prefix and
        // every packed element.
        size += exchanges_.CalculateSize(_repeated_exchanges_codec);
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }
    public void MergeFrom(StartOiBackfillRequest other)
    {
        if (other == null)
        {
            return;
        }
        if (other.AdminKey.Length != 0)
        {
            AdminKey = other.AdminKey;
        }
        if (other.Days != 0)
        {
            Days = other.Days;
        }
        // Entries from other are appended, not replaced or de-duplicated, so merging [2] into [1,
        // 2] gives [1, 2, 2].
        exchanges_.Add(other.exchanges_);
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(Google.Protobuf.CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                    {
                        AdminKey = input.ReadString();
                        break;
                    }
                case 16:
                    {
                        Days = input.ReadUInt32();
                        break;
                    }
                // Accepts both the packed form (26) and the unpacked varint form (24, field 3 with
                // wire type 0). AddEntriesFrom appends, so several occurrences of field 3 in one
                // input accumulate.
                case 26:
                case 24:
                    {
                        exchanges_.AddEntriesFrom(ref input, _repeated_exchanges_codec);
                        break;
                    }
            }
        }
    }
    static StartOiBackfillRequest()
    {
        _parser = new global::Google.Protobuf.MessageParser<global::Braroro.OpenInterest.Protos.StartOiBackfillRequest>(() => new global::Braroro.OpenInterest.Protos.StartOiBackfillRequest());
        // The codec is assigned in the static constructor, so it is ready before any instance can
        // read or write the list.
        _repeated_exchanges_codec = Google.Protobuf.FieldCodec.ForUInt32(26);
    }
}
