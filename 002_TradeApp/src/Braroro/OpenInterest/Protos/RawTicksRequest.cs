/*
 * Bundles the strings AdminKey, User and Time, an unsigned Exchange number and a list of
 * RawTicksSymbolRanges entries into one protobuf message. Each list entry carries its own
 * RawTicksRange list, so a request nests three message levels. Reading enters through Parser or
 * MergeFrom(CodedInputStream) and lands in InternalMergeFrom. Writing goes through WriteTo to
 * InternalWriteTo, and CalculateSize must count exactly what InternalWriteTo emits. The string
 * setters refuse null, which lets the other members test Length without a null check. Unrecognised
 * tags are kept in _unknownFields and written back out.
 */
namespace Braroro.OpenInterest.Protos;

[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class RawTicksRequest : global::Google.Protobuf.IMessage<RawTicksRequest>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// The factory makes a new empty request for every parse, so parsed requests never share lists
    /// or fields.
    /// </summary>
    private static readonly global::Google.Protobuf.MessageParser<RawTicksRequest> _parser = new global::Google.Protobuf.MessageParser<RawTicksRequest>(() => new RawTicksRequest());
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.MessageParser<RawTicksRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        // Takes entry 33 from the reflection class's list of message types.
        get { return OpeninterestReflection.Descriptor.MessageTypes[33]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor
    {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksRequest()
    {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksRequest(RawTicksRequest other) : this()
    {
        adminKey_ = other.adminKey_;
        exchange_ = other.exchange_;
        // The copy gets its own list through Clone, so adding to or removing from one Symbols list
        // leaves the other's length unchanged. The strings can be shared because strings are
        // immutable.
        symbols_ = other.symbols_.Clone();
        user_ = other.user_;
        time_ = other.time_;
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksRequest Clone()
    {
        return new RawTicksRequest(this);
    }

    public const int AdminKeyFieldNumber = 1;
    /// <summary>
    /// Starts as an empty string rather than null. An empty value counts as unset and is neither
    /// written nor merged.
    /// </summary>
    private string adminKey_ = "";

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AdminKey
    {
        get { return adminKey_; }
        // CheckNotNull refuses null, which keeps the field safe for the Length tests in hashing,
        // writing and merging.
        set { adminKey_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int ExchangeFieldNumber = 2;
    private uint exchange_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Exchange
    {
        get { return exchange_; }
        set { exchange_ = value; }
    }

    public const int SymbolsFieldNumber = 3;
    /// <summary>
    /// Tag 26 is field 3 with length-delimited wire type: (3 &lt;&lt; 3) | 2. Each entry is written
    /// as this tag, a length, and then the entry's own bytes.
    /// </summary>
    private static readonly global::Google.Protobuf.FieldCodec<RawTicksSymbolRanges> _repeated_symbols_codec
        = global::Google.Protobuf.FieldCodec.ForMessage(26, RawTicksSymbolRanges.Parser);
    /// <summary>
    /// The field is readonly and exposed only through a getter. Callers can change its contents but
    /// cannot replace the list, so writing and merging always act on this one instance.
    /// </summary>
    private readonly global::Google.Protobuf.Collections.RepeatedField<RawTicksSymbolRanges> symbols_ = new global::Google.Protobuf.Collections.RepeatedField<RawTicksSymbolRanges>();

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<RawTicksSymbolRanges> Symbols
    {
        get { return symbols_; }
    }

    public const int UserFieldNumber = 4;
    private string user_ = "";

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string User
    {
        get { return user_; }
        set { user_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int TimeFieldNumber = 5;
    private string time_ = "";

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Time
    {
        get { return time_; }
        set { time_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as RawTicksRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RawTicksRequest other)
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
        if (Exchange != other.Exchange) return false;
        // Entries are compared position by position through their own Equals, so the same entries
        // in a different order make the requests unequal.
        if (!symbols_.Equals(other.symbols_)) return false;
        if (User != other.User) return false;
        if (Time != other.Time) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        // Empty strings and a 0 Exchange are skipped, so unset and default values hash the same,
        // matching Equals.
        if (AdminKey.Length != 0) hash ^= AdminKey.GetHashCode();
        if (Exchange != 0) hash ^= Exchange.GetHashCode();
        hash ^= symbols_.GetHashCode();
        if (User.Length != 0) hash ^= User.GetHashCode();
        if (Time.Length != 0) hash ^= Time.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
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
        // Fields are written in field-number order, 1 through 5. An empty string or a 0 Exchange
        // is left out.
        if (AdminKey.Length != 0)
        {
            // Tag 10 is field 1, length-delimited: (1 << 3) | 2. A length prefix and the UTF-8
            // bytes of the string follow.
            output.WriteRawTag(10);
            output.WriteString(AdminKey);
        }
        if (Exchange != 0)
        {
            // Tag 16 is field 2 with varint wire type: (2 << 3) | 0.
            output.WriteRawTag(16);
            output.WriteUInt32(Exchange);
        }
        // Writes one tag-26 record per entry, and nothing when Symbols is empty.
        symbols_.WriteTo(ref output, _repeated_symbols_codec);
        if (User.Length != 0)
        {
            // Tag 34 is field 4, length-delimited: (4 << 3) | 2.
            output.WriteRawTag(34);
            output.WriteString(User);
        }
        if (Time.Length != 0)
        {
            // Tag 42 is field 5, length-delimited: (5 << 3) | 2.
            output.WriteRawTag(42);
            output.WriteString(Time);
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
        int size = 0;
        if (AdminKey.Length != 0)
        {
            // Counts the one-byte tag plus the length prefix and UTF-8 bytes. Example: AdminKey
            // "abc" gives 1 + 1 + 3 = 5.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(AdminKey);
        }
        if (Exchange != 0)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeUInt32Size(Exchange);
        }
        // Sized with the same codec used for writing, so the count covers each entry's tag and
        // length prefix as well as its body.
        size += symbols_.CalculateSize(_repeated_symbols_codec);
        if (User.Length != 0)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(User);
        }
        if (Time.Length != 0)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Time);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RawTicksRequest other)
    {
        if (other == null)
        {
            return;
        }
        // A nonempty string or nonzero Exchange in other replaces the current value; empty or 0
        // leaves it as is, so a merge can never clear a field.
        if (other.AdminKey.Length != 0)
        {
            AdminKey = other.AdminKey;
        }
        if (other.Exchange != 0)
        {
            Exchange = other.Exchange;
        }
        // Appends other's entries after the existing ones instead of replacing them: merging a
        // 3-entry request into a 2-entry one leaves 5.
        symbols_.Add(other.symbols_);
        if (other.User.Length != 0)
        {
            User = other.User;
        }
        if (other.Time.Length != 0)
        {
            Time = other.Time;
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
        uint tag;
        // ReadTag returns 0 once the input is used up, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 is an end-group marker; returning here gives control back to the reader
            // of the enclosing group.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    // Unmatched tags are stored instead of dropped, so InternalWriteTo emits them
                    // again.
                    _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                {
                    AdminKey = input.ReadString();
                    break;
                }
                case 16:
                {
                    // A repeated tag 16 overwrites the previous value, so the last one read wins.
                    Exchange = input.ReadUInt32();
                    break;
                }
                case 26:
                {
                    // Every tag-26 occurrence adds entries and never clears the list, so entries
                    // spread across the input build up in the order read.
                    symbols_.AddEntriesFrom(ref input, _repeated_symbols_codec);
                    break;
                }
                case 34:
                {
                    User = input.ReadString();
                    break;
                }
                case 42:
                {
                    Time = input.ReadString();
                    break;
                }
            }
        }
    }
}
