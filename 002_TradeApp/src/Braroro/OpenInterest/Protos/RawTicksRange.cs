/*
 * Holds a pair of 64-bit integers, FromMs and ToMs, as a protobuf message; RawTicksSymbolRanges
 * carries these in its Ranges list. Bytes come in through Parser or MergeFrom(CodedInputStream),
 * which hands off to InternalMergeFrom. They go out through WriteTo, which hands off to
 * InternalWriteTo, and CalculateSize predicts the byte count of that same output. Tags the class
 * does not recognise are kept in _unknownFields, so they survive a read-then-write round trip and
 * also count in equality and hashing. No ordering between the two values is checked here.
 */
namespace Braroro.OpenInterest.Protos;

[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class RawTicksRange : global::Google.Protobuf.IMessage<RawTicksRange>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// The factory builds a fresh empty instance for each parse, so two parsed messages never share
    /// field storage.
    /// </summary>
    private static readonly global::Google.Protobuf.MessageParser<RawTicksRange> _parser = new global::Google.Protobuf.MessageParser<RawTicksRange>(() => new RawTicksRange());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in, which is why every use of it
    /// checks for null first.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.MessageParser<RawTicksRange> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        // Takes entry 35 from the message types listed by the reflection class; RawTicksRequest
        // and RawTicksSymbolRanges take entries 33 and 34 of the same list.
        get { return OpeninterestReflection.Descriptor.MessageTypes[35]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor
    {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksRange()
    {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksRange(RawTicksRange other) : this()
    {
        fromMs_ = other.fromMs_;
        toMs_ = other.toMs_;
        // Unknown fields go through UnknownFieldSet.Clone instead of being shared by reference
        // with the source.
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksRange Clone()
    {
        return new RawTicksRange(this);
    }

    public const int FromMsFieldNumber = 1;
    private long fromMs_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long FromMs
    {
        get { return fromMs_; }
        set { fromMs_ = value; }
    }

    public const int ToMsFieldNumber = 2;
    private long toMs_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long ToMs
    {
        get { return toMs_; }
        set { toMs_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as RawTicksRange);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RawTicksRange other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        // Compares field by field, so two messages with equal FromMs and ToMs still differ when
        // their unknown fields differ.
        if (FromMs != other.FromMs) return false;
        if (ToMs != other.ToMs) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        // Zero values are left out of the hash, so an unset field and one set to 0 hash alike,
        // which agrees with Equals, where both read as 0.
        if (FromMs != 0L) hash ^= FromMs.GetHashCode();
        if (ToMs != 0L) hash ^= ToMs.GetHashCode();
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
        // A value of 0 is not written at all; on reading, the field then keeps its default of 0,
        // so the round trip still yields 0.
        if (FromMs != 0L)
        {
            // Tag 8 is field 1 with varint wire type: (1 << 3) | 0.
            output.WriteRawTag(8);
            output.WriteInt64(FromMs);
        }
        if (ToMs != 0L)
        {
            // Tag 16 is field 2 with varint wire type: (2 << 3) | 0.
            output.WriteRawTag(16);
            output.WriteInt64(ToMs);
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
        if (FromMs != 0L)
        {
            // The leading 1 is the one-byte tag. This sum must follow the same skip rules as
            // InternalWriteTo, or a length prefix taken from it will not match the bytes written.
            // Example: FromMs = 300 needs a two-byte varint, giving 1 + 2 = 3.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt64Size(FromMs);
        }
        if (ToMs != 0L)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt64Size(ToMs);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RawTicksRange other)
    {
        if (other == null)
        {
            return;
        }
        // Only nonzero values overwrite, so merging a message whose FromMs is 0 keeps this one's
        // value: 5 merged with 0 stays 5.
        if (other.FromMs != 0L)
        {
            FromMs = other.FromMs;
        }
        if (other.ToMs != 0L)
        {
            ToMs = other.ToMs;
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
        // ReadTag returns 0 at the end of the input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group; returning here hands control back to whoever
            // reads the enclosing group.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    // Unmatched tags are stored instead of dropped, so InternalWriteTo writes them
                    // back out.
                    _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                {
                    // If tag 8 appears more than once, each read overwrites the last, so the final
                    // occurrence wins.
                    FromMs = input.ReadInt64();
                    break;
                }
                case 16:
                {
                    ToMs = input.ReadInt64();
                    break;
                }
            }
        }
    }
}
