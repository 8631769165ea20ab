/*
 * Pairs an int SymbolId and a Symbol string with a list of RawTicksRange entries, forming the
 * record that RawTicksRequest collects in its Symbols list. Parsing runs through Parser or
 * MergeFrom(CodedInputStream) into InternalMergeFrom. Output runs through WriteTo into
 * InternalWriteTo, and CalculateSize must count the same bytes. A 0 or empty-string scalar is
 * neither written nor merged, while the Ranges list always appends on merge and on read.
 * Unrecognised tags are held in _unknownFields and written back.
 */
namespace Braroro.OpenInterest.Protos;

[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class RawTicksSymbolRanges : global::Google.Protobuf.IMessage<RawTicksSymbolRanges>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// Each parse starts from a new empty instance made by this factory, so parsed messages never
    /// share a Ranges list.
    /// </summary>
    private static readonly global::Google.Protobuf.MessageParser<RawTicksSymbolRanges> _parser = new global::Google.Protobuf.MessageParser<RawTicksSymbolRanges>(() => new RawTicksSymbolRanges());
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.MessageParser<RawTicksSymbolRanges> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        // Takes entry 34 from the reflection class's list of message types.
        get { return OpeninterestReflection.Descriptor.MessageTypes[34]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor
    {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksSymbolRanges()
    {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksSymbolRanges(RawTicksSymbolRanges other) : this()
    {
        symbolId_ = other.symbolId_;
        symbol_ = other.symbol_;
        // Ranges is cloned so the copy owns a separate list; the Symbol string is shared, which is
        // harmless because strings are immutable.
        ranges_ = other.ranges_.Clone();
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksSymbolRanges Clone()
    {
        return new RawTicksSymbolRanges(this);
    }

    public const int SymbolIdFieldNumber = 1;
    private int symbolId_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int SymbolId
    {
        get { return symbolId_; }
        set { symbolId_ = value; }
    }

    public const int SymbolFieldNumber = 2;
    /// <summary>
    /// Defaults to an empty string, which is treated as unset when writing, hashing and merging.
    /// </summary>
    private string symbol_ = "";

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Symbol
    {
        get { return symbol_; }
        // Null is refused, so the Length checks elsewhere never see a null Symbol.
        set { symbol_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int RangesFieldNumber = 3;
    /// <summary>
    /// Tag 26 is field 3, length-delimited: (3 &lt;&lt; 3) | 2. It is the same number
    /// RawTicksRequest uses for its list, because both lists are field 3 of their messages.
    /// </summary>
    private static readonly global::Google.Protobuf.FieldCodec<RawTicksRange> _repeated_ranges_codec
        = global::Google.Protobuf.FieldCodec.ForMessage(26, RawTicksRange.Parser);
    /// <summary>
    /// The list is readonly with a getter only: contents can change, but the instance read and
    /// written by the codec stays the same.
    /// </summary>
    private readonly global::Google.Protobuf.Collections.RepeatedField<RawTicksRange> ranges_ = new global::Google.Protobuf.Collections.RepeatedField<RawTicksRange>();

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.RepeatedField<RawTicksRange> Ranges
    {
        get { return ranges_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as RawTicksSymbolRanges);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RawTicksSymbolRanges other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (SymbolId != other.SymbolId) return false;
        if (Symbol != other.Symbol) return false;
        // The range lists must match entry by entry and in the same order.
        if (!ranges_.Equals(other.ranges_)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        // SymbolId 0 and an empty Symbol add nothing to the hash, matching how Equals sees unset
        // fields.
        if (SymbolId != 0) hash ^= SymbolId.GetHashCode();
        if (Symbol.Length != 0) hash ^= Symbol.GetHashCode();
        hash ^= ranges_.GetHashCode();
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
        // A SymbolId of 0 is omitted. A negative int32 is sign-extended to a ten-byte varint.
        if (SymbolId != 0)
        {
            // Tag 8 is field 1 with varint wire type: (1 << 3) | 0.
            output.WriteRawTag(8);
            output.WriteInt32(SymbolId);
        }
        if (Symbol.Length != 0)
        {
            // Tag 18 is field 2, length-delimited: (2 << 3) | 2.
            output.WriteRawTag(18);
            output.WriteString(Symbol);
        }
        // Writes each range as a tag-26 record holding a length and the range's bytes, and writes
        // nothing for an empty list.
        ranges_.WriteTo(ref output, _repeated_ranges_codec);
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
        if (SymbolId != 0)
        {
            // One tag byte plus the varint length: SymbolId 1 gives 1 + 1 = 2, while SymbolId -1
            // gives 1 + 10 = 11 because of sign extension.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt32Size(SymbolId);
        }
        if (Symbol.Length != 0)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Symbol);
        }
        size += ranges_.CalculateSize(_repeated_ranges_codec);
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RawTicksSymbolRanges other)
    {
        if (other == null)
        {
            return;
        }
        // A 0 SymbolId or empty Symbol in other keeps the current value, so merging cannot reset
        // either field.
        if (other.SymbolId != 0)
        {
            SymbolId = other.SymbolId;
        }
        if (other.Symbol.Length != 0)
        {
            Symbol = other.Symbol;
        }
        // Appends other's ranges after the existing ones; a merge never shortens the list.
        ranges_.Add(other.ranges_);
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
        // The loop ends when ReadTag returns 0 at the end of the input.
        while ((tag = input.ReadTag()) != 0)
        {
            // An end-group tag (wire type 4) stops reading this message and returns to the
            // enclosing group's reader.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    // Tags not listed below are kept, not discarded, and go back out through
                    // InternalWriteTo.
                    _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                {
                    SymbolId = input.ReadInt32();
                    break;
                }
                case 18:
                {
                    Symbol = input.ReadString();
                    break;
                }
                case 26:
                {
                    // Each tag-26 record adds ranges in the order read; earlier entries are never
                    // replaced.
                    ranges_.AddEntriesFrom(ref input, _repeated_ranges_codec);
                    break;
                }
            }
        }
    }
}
