/*
 * Represents one message sent to a terminal whose body is at most one of ten sub-messages, such as
 * a history response, a single update, a batch of updates, an acknowledgement, an error, a pong,
 * the supported exchanges or one of three status reports. The chosen sub-message sits in a single
 * object slot tagged by a PayloadOneofCase value, so assigning any member replaces whatever was
 * set before and assigning null clears it. WriteTo and MergeFrom(CodedInputStream) hand off to
 * Google.Protobuf, which calls the buffer-based InternalWriteTo and InternalMergeFrom; these emit
 * or match one length-delimited tag per case, and CalculateSize predicts the byte count. Clone,
 * Equals, GetHashCode and MergeFrom(TerminalResponse) all branch on the same case field. Fields on
 * the wire that match no case are kept in _unknownFields, so they survive a read followed by a
 * write.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Braroro.OpenInterest.Protos {
    /// <summary>
    /// Makes the debugger show the JSON text from ToString instead of the type name; nq drops the
    /// surrounding quotes.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class TerminalResponse : pb::IMessage<TerminalResponse>
    , pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser, set once in the static constructor; its factory yields empty instances
        /// that parsing then fills through InternalMergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<TerminalResponse> _parser;

        /// <summary>
        /// Holds wire fields whose tag matches no case below; it stays null until such a field is
        /// read, so every direct use checks for null and the rest goes through UnknownFieldSet
        /// helpers that take the possibly null set.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        /// <summary>Field number for the "oi_history" field.</summary>
        public const int OiHistoryFieldNumber = 1;

        /// <summary>Field number for the "oi_update" field.</summary>
        public const int OiUpdateFieldNumber = 2;

        /// <summary>Field number for the "ack" field.</summary>
        public const int AckFieldNumber = 3;

        /// <summary>Field number for the "error" field.</summary>
        public const int ErrorFieldNumber = 4;

        /// <summary>Field number for the "pong" field.</summary>
        public const int PongFieldNumber = 5;

        /// <summary>Field number for the "supported_exchanges" field.</summary>
        public const int SupportedExchangesFieldNumber = 6;

        /// <summary>Field number for the "oi_update_batch" field.</summary>
        public const int OiUpdateBatchFieldNumber = 7;

        /// <summary>Field number for the "oi_backfill_status" field.</summary>
        public const int OiBackfillStatusFieldNumber = 8;

        /// <summary>Field number for the "oi_transfer_status" field.</summary>
        public const int OiTransferStatusFieldNumber = 9;

        /// <summary>Field number for the "okx_contracts_fix_status" field.</summary>
        public const int OkxContractsFixStatusFieldNumber = 10;

        /// <summary>
        /// Single storage slot for whichever payload member is set; its runtime type must match
        /// payloadCase_, because each getter casts it based on that field alone.
        /// </summary>
        private object payload_;
        /// <summary>
        /// Discriminator for payload_; None means no payload, and it goes back to None whenever a
        /// setter receives null or ClearPayload runs.
        /// </summary>
        private PayloadOneofCase payloadCase_ = PayloadOneofCase.None;

        static TerminalResponse() {
            // Runs before any static member is read, so Parser never returns null.
            _parser = new pb::MessageParser<TerminalResponse>(() => new TerminalResponse());
        }

        /// <summary>
        /// Entry point for decoding, e.g. Parser.ParseFrom(bytes); each parse starts from a new
        /// empty message built by the factory above.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<TerminalResponse> Parser {
            get {
                return _parser;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            get {
                // Looks up this message's schema by its position in the reflection file's message
                // list; index 3 must stay aligned with the order of messages in that schema, or
                // reflection and JSON formatting would describe the wrong type.
                return global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[3];
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            // Explicit interface member, so code holding the message as IMessage gets the same
            // static descriptor.
            get { return Descriptor; }
        }

        /// <summary>
        /// Leaves payloadCase_ at None and _unknownFields null, so a new message has no payload and
        /// serializes to zero bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TerminalResponse() {
        }

        /// <summary>
        /// Deep copy: only the active case is cloned, so the copy never shares a payload object
        /// with the source and later edits to either side stay independent; with None nothing in
        /// the switch runs.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TerminalResponse(TerminalResponse other) : this() {
            switch (other.PayloadCase) {
                case PayloadOneofCase.OiHistory:
                    OiHistory = other.OiHistory.Clone();
                    break;
                case PayloadOneofCase.OiUpdate:
                    OiUpdate = other.OiUpdate.Clone();
                    break;
                case PayloadOneofCase.Ack:
                    Ack = other.Ack.Clone();
                    break;
                case PayloadOneofCase.Error:
                    Error = other.Error.Clone();
                    break;
                case PayloadOneofCase.Pong:
                    Pong = other.Pong.Clone();
                    break;
                case PayloadOneofCase.SupportedExchanges:
                    SupportedExchanges = other.SupportedExchanges.Clone();
                    break;
                case PayloadOneofCase.OiUpdateBatch:
                    OiUpdateBatch = other.OiUpdateBatch.Clone();
                    break;
                case PayloadOneofCase.OiBackfillStatus:
                    OiBackfillStatus = other.OiBackfillStatus.Clone();
                    break;
                case PayloadOneofCase.OiTransferStatus:
                    OiTransferStatus = other.OiTransferStatus.Clone();
                    break;
                case PayloadOneofCase.OkxContractsFixStatus:
                    OkxContractsFixStatus = other.OkxContractsFixStatus.Clone();
                    break;
            }

            // Copies the retained unknown fields too, so a copy re-serializes them exactly as the
            // source would.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TerminalResponse Clone() {
            // Goes through the copy constructor, so the result is a deep copy of the active
            // payload and of the unknown fields.
            return new TerminalResponse(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.OiHistoryResponse OiHistory {
            // Returns null unless this case is active, even when payload_ holds another member;
            // callers should test PayloadCase or null before dereferencing.
            get { return payloadCase_ == PayloadOneofCase.OiHistory ? (global::Braroro.OpenInterest.Protos.OiHistoryResponse) payload_ : null; }
            set {
                payload_ = value;
                // Writing payload_ drops any other member that was set; e.g. setting OiHistory
                // after Ack makes Ack return null and PayloadCase become OiHistory.
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.OiHistory;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.OiUpdate OiUpdate {
            // Shares the one slot with OiUpdateBatch, so a message carries either a single update
            // or a batch, never both.
            get { return payloadCase_ == PayloadOneofCase.OiUpdate ? (global::Braroro.OpenInterest.Protos.OiUpdate) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.OiUpdate;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.AckResponse Ack {
            get { return payloadCase_ == PayloadOneofCase.Ack ? (global::Braroro.OpenInterest.Protos.AckResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Ack;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.ErrorResponse Error {
            // Null here only means the Error case is not active; an Error case holding an empty
            // ErrorResponse still returns a non-null object.
            get { return payloadCase_ == PayloadOneofCase.Error ? (global::Braroro.OpenInterest.Protos.ErrorResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Error;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.PongResponse Pong {
            get { return payloadCase_ == PayloadOneofCase.Pong ? (global::Braroro.OpenInterest.Protos.PongResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Pong;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.SupportedExchangesResponse SupportedExchanges {
            get { return payloadCase_ == PayloadOneofCase.SupportedExchanges ? (global::Braroro.OpenInterest.Protos.SupportedExchangesResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.SupportedExchanges;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.OiUpdateBatch OiUpdateBatch {
            get { return payloadCase_ == PayloadOneofCase.OiUpdateBatch ? (global::Braroro.OpenInterest.Protos.OiUpdateBatch) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.OiUpdateBatch;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse OiBackfillStatus {
            get { return payloadCase_ == PayloadOneofCase.OiBackfillStatus ? (global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.OiBackfillStatus;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.OiTransferStatusResponse OiTransferStatus {
            get { return payloadCase_ == PayloadOneofCase.OiTransferStatus ? (global::Braroro.OpenInterest.Protos.OiTransferStatusResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.OiTransferStatus;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse OkxContractsFixStatus {
            get { return payloadCase_ == PayloadOneofCase.OkxContractsFixStatus ? (global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse) payload_ : null; }
            set {
                payload_ = value;
                payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.OkxContractsFixStatus;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PayloadOneofCase PayloadCase {
            // Read-only; the case changes only through the member setters, ClearPayload and the
            // merge paths that call those setters.
            get { return payloadCase_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPayload() {
            // Resets both fields, so the old payload object is no longer referenced and nothing is
            // written for it.
            payloadCase_ = PayloadOneofCase.None;
            payload_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // Arguments that are not a TerminalResponse become null through the as cast and so
            // compare unequal.
            return Equals(other as TerminalResponse);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(TerminalResponse other) {
            // Null is never equal, and the same reference returns true before any member is
            // compared.
            if (ReferenceEquals(other, null)) {
                return false;
            }

            if (ReferenceEquals(other, this)) {
                return true;
            }

            // Every getter yields null for an inactive case, so only the active payloads are
            // compared through their own Equals; messages with different active cases fail at the
            // first member where one side is null.
            if (!object.Equals(OiHistory, other.OiHistory)) return false;
            if (!object.Equals(OiUpdate, other.OiUpdate)) return false;
            if (!object.Equals(Ack, other.Ack)) return false;
            if (!object.Equals(Error, other.Error)) return false;
            if (!object.Equals(Pong, other.Pong)) return false;
            if (!object.Equals(SupportedExchanges, other.SupportedExchanges)) return false;
            if (!object.Equals(OiUpdateBatch, other.OiUpdateBatch)) return false;
            if (!object.Equals(OiBackfillStatus, other.OiBackfillStatus)) return false;
            if (!object.Equals(OiTransferStatus, other.OiTransferStatus)) return false;
            if (!object.Equals(OkxContractsFixStatus, other.OkxContractsFixStatus)) return false;
            // Compares the discriminator and then the retained unknown fields, so two messages
            // that differ only in unrecognised wire data are unequal.
            if (PayloadCase != other.PayloadCase) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts from 1 and XORs in only the active payload's hash, the case number and any
            // unknown fields, which keeps equal messages hashing alike.
            int hash = 1;
            if (payloadCase_ == PayloadOneofCase.OiHistory) hash ^= OiHistory.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.OiUpdate) hash ^= OiUpdate.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.Ack) hash ^= Ack.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.Error) hash ^= Error.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.Pong) hash ^= Pong.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.SupportedExchanges) hash ^= SupportedExchanges.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.OiUpdateBatch) hash ^= OiUpdateBatch.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.OiBackfillStatus) hash ^= OiBackfillStatus.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.OiTransferStatus) hash ^= OiTransferStatus.GetHashCode();
            if (payloadCase_ == PayloadOneofCase.OkxContractsFixStatus) hash ^= OkxContractsFixStatus.GetHashCode();
            // Mixing in the case number helps tell apart messages of different cases whose payload
            // hashes happen to coincide.
            hash ^= (int) payloadCase_;
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }

            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Produces JSON text for logs and the debugger view; the library meant it for
            // diagnostics.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // Hands off to the library, which calls InternalWriteTo below with a buffer-based
            // write context.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            if (payloadCase_ == PayloadOneofCase.OiHistory) {
                // Each raw tag is the field number shifted left by three, ORed with wire type 2
                // (length-delimited): 1<<3|2 = 10 here. WriteMessage then adds the length prefix
                // and the sub-message bytes.
                output.WriteRawTag(10);
                output.WriteMessage(OiHistory);
            }
            if (payloadCase_ == PayloadOneofCase.OiUpdate) {
                // 2<<3|2 = 18; the later tags follow the same rule, rising by 8 per field number.
                output.WriteRawTag(18);
                output.WriteMessage(OiUpdate);
            }
            if (payloadCase_ == PayloadOneofCase.Ack) {
                output.WriteRawTag(26);
                output.WriteMessage(Ack);
            }
            if (payloadCase_ == PayloadOneofCase.Error) {
                output.WriteRawTag(34);
                output.WriteMessage(Error);
            }
            if (payloadCase_ == PayloadOneofCase.Pong) {
                output.WriteRawTag(42);
                output.WriteMessage(Pong);
            }
            if (payloadCase_ == PayloadOneofCase.SupportedExchanges) {
                output.WriteRawTag(50);
                output.WriteMessage(SupportedExchanges);
            }
            if (payloadCase_ == PayloadOneofCase.OiUpdateBatch) {
                output.WriteRawTag(58);
                output.WriteMessage(OiUpdateBatch);
            }
            if (payloadCase_ == PayloadOneofCase.OiBackfillStatus) {
                output.WriteRawTag(66);
                output.WriteMessage(OiBackfillStatus);
            }
            if (payloadCase_ == PayloadOneofCase.OiTransferStatus) {
                output.WriteRawTag(74);
                output.WriteMessage(OiTransferStatus);
            }
            if (payloadCase_ == PayloadOneofCase.OkxContractsFixStatus) {
                // 10<<3|2 = 82, the highest tag here and still below 128.
                output.WriteRawTag(82);
                output.WriteMessage(OkxContractsFixStatus);
            }

            if (_unknownFields != null) {
                // Unknown fields go last, after the known payload, so data this code could not
                // interpret is passed on unchanged.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Must match what InternalWriteTo emits byte for byte, since the library uses this
            // count to size buffers and length prefixes.
            int size = 0;
            if (payloadCase_ == PayloadOneofCase.OiHistory) {
                // The 1 is the tag byte: every tag here is below 128 (the largest is 82), so its
                // varint fits in one byte, and ComputeMessageSize covers the length prefix plus
                // the body. For a 300-byte history body that is 1 + 2 + 300 = 303 bytes.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(OiHistory);
            }
            if (payloadCase_ == PayloadOneofCase.OiUpdate) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(OiUpdate);
            }
            if (payloadCase_ == PayloadOneofCase.Ack) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Ack);
            }
            if (payloadCase_ == PayloadOneofCase.Error) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Error);
            }
            if (payloadCase_ == PayloadOneofCase.Pong) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Pong);
            }
            if (payloadCase_ == PayloadOneofCase.SupportedExchanges) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(SupportedExchanges);
            }
            if (payloadCase_ == PayloadOneofCase.OiUpdateBatch) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(OiUpdateBatch);
            }
            if (payloadCase_ == PayloadOneofCase.OiBackfillStatus) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(OiBackfillStatus);
            }
            if (payloadCase_ == PayloadOneofCase.OiTransferStatus) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(OiTransferStatus);
            }
            if (payloadCase_ == PayloadOneofCase.OkxContractsFixStatus) {
                // Same one-byte tag cost for the last field, since 82 is still below 128.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(OkxContractsFixStatus);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }

            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(TerminalResponse other) {
            // A null source is ignored rather than clearing anything.
            if (other == null) {
                return;
            }

            // When other has no payload, no branch runs and the current payload stays as it is.
            switch (other.PayloadCase) {
                case PayloadOneofCase.OiHistory:
                    // If this message holds a different case, the getter returns null, so a fresh
                    // instance is created and the setter replaces the old payload; if the same
                    // case is active, fields merge into the existing object. E.g. this=Ack,
                    // other=Error leaves only Error; this=Error, other=Error merges the two
                    // errors.
                    if (OiHistory == null) {
                        OiHistory = new global::Braroro.OpenInterest.Protos.OiHistoryResponse();
                    }
                    OiHistory.MergeFrom(other.OiHistory);
                    break;
                case PayloadOneofCase.OiUpdate:
                    if (OiUpdate == null) {
                        OiUpdate = new global::Braroro.OpenInterest.Protos.OiUpdate();
                    }
                    OiUpdate.MergeFrom(other.OiUpdate);
                    break;
                case PayloadOneofCase.Ack:
                    if (Ack == null) {
                        Ack = new global::Braroro.OpenInterest.Protos.AckResponse();
                    }
                    Ack.MergeFrom(other.Ack);
                    break;
                case PayloadOneofCase.Error:
                    if (Error == null) {
                        Error = new global::Braroro.OpenInterest.Protos.ErrorResponse();
                    }
                    Error.MergeFrom(other.Error);
                    break;
                case PayloadOneofCase.Pong:
                    if (Pong == null) {
                        Pong = new global::Braroro.OpenInterest.Protos.PongResponse();
                    }
                    Pong.MergeFrom(other.Pong);
                    break;
                case PayloadOneofCase.SupportedExchanges:
                    if (SupportedExchanges == null) {
                        SupportedExchanges = new global::Braroro.OpenInterest.Protos.SupportedExchangesResponse();
                    }
                    SupportedExchanges.MergeFrom(other.SupportedExchanges);
                    break;
                case PayloadOneofCase.OiUpdateBatch:
                    if (OiUpdateBatch == null) {
                        OiUpdateBatch = new global::Braroro.OpenInterest.Protos.OiUpdateBatch();
                    }
                    OiUpdateBatch.MergeFrom(other.OiUpdateBatch);
                    break;
                case PayloadOneofCase.OiBackfillStatus:
                    if (OiBackfillStatus == null) {
                        OiBackfillStatus = new global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse();
                    }
                    OiBackfillStatus.MergeFrom(other.OiBackfillStatus);
                    break;
                case PayloadOneofCase.OiTransferStatus:
                    if (OiTransferStatus == null) {
                        OiTransferStatus = new global::Braroro.OpenInterest.Protos.OiTransferStatusResponse();
                    }
                    OiTransferStatus.MergeFrom(other.OiTransferStatus);
                    break;
                case PayloadOneofCase.OkxContractsFixStatus:
                    if (OkxContractsFixStatus == null) {
                        OkxContractsFixStatus = new global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse();
                    }
                    OkxContractsFixStatus.MergeFrom(other.OkxContractsFixStatus);
                    break;
            }

            // Appends other's unknown fields to this message's, starting a set when this one has
            // none.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Delegates to the library, which drives InternalMergeFrom below; reading merges into
            // the current contents instead of clearing them first.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // Reads until the input reports tag 0, which marks the end of this message's bytes.
            while ((tag = input.ReadTag()) != 0) {
            // Wire type 4 is an end-group marker; returning here lets this message be parsed as
            // the body of a group and leaves the marker for the caller to check.
            if ((tag & 7) == 4) {
              return;
            }

            switch(tag) {
                    default:
                        // Tags that match no case are kept rather than dropped, including a known
                        // field number sent with an unexpected wire type, e.g. field 1 as a varint
                        // arrives as tag 8, not 10.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        global::Braroro.OpenInterest.Protos.OiHistoryResponse subBuilder = new global::Braroro.OpenInterest.Protos.OiHistoryResponse();
                        // When the same case is already active, its contents are copied in first,
                        // so a payload field that appears twice on the wire ends up merged as
                        // protobuf requires for embedded messages; a different active case is
                        // simply replaced when the setter runs.
                        if (payloadCase_ == PayloadOneofCase.OiHistory) {
                            subBuilder.MergeFrom(OiHistory);
                        }

                        input.ReadMessage(subBuilder);
                        // Assigning after the read switches payloadCase_ only once the sub-message
                        // has parsed; if ReadMessage throws, the previous payload stays in place.
                        OiHistory = subBuilder;
                        break;
                    }
                    case 18: {
                        global::Braroro.OpenInterest.Protos.OiUpdate subBuilder = new global::Braroro.OpenInterest.Protos.OiUpdate();
                        if (payloadCase_ == PayloadOneofCase.OiUpdate) {
                            subBuilder.MergeFrom(OiUpdate);
                        }

                        input.ReadMessage(subBuilder);
                        OiUpdate = subBuilder;
                        break;
                    }
                    case 26: {
                        global::Braroro.OpenInterest.Protos.AckResponse subBuilder = new global::Braroro.OpenInterest.Protos.AckResponse();
                        if (payloadCase_ == PayloadOneofCase.Ack) {
                            subBuilder.MergeFrom(Ack);
                        }

                        input.ReadMessage(subBuilder);
                        Ack = subBuilder;
                        break;
                    }
                    case 34: {
                        global::Braroro.OpenInterest.Protos.ErrorResponse subBuilder = new global::Braroro.OpenInterest.Protos.ErrorResponse();
                        if (payloadCase_ == PayloadOneofCase.Error) {
                            subBuilder.MergeFrom(Error);
                        }

                        input.ReadMessage(subBuilder);
                        Error = subBuilder;
                        break;
                    }
                    case 42: {
                        global::Braroro.OpenInterest.Protos.PongResponse subBuilder = new global::Braroro.OpenInterest.Protos.PongResponse();
                        if (payloadCase_ == PayloadOneofCase.Pong) {
                            subBuilder.MergeFrom(Pong);
                        }

                        input.ReadMessage(subBuilder);
                        Pong = subBuilder;
                        break;
                    }
                    case 50: {
                        global::Braroro.OpenInterest.Protos.SupportedExchangesResponse subBuilder = new global::Braroro.OpenInterest.Protos.SupportedExchangesResponse();
                        if (payloadCase_ == PayloadOneofCase.SupportedExchanges) {
                            subBuilder.MergeFrom(SupportedExchanges);
                        }

                        input.ReadMessage(subBuilder);
                        SupportedExchanges = subBuilder;
                        break;
                    }
                    case 58: {
                        global::Braroro.OpenInterest.Protos.OiUpdateBatch subBuilder = new global::Braroro.OpenInterest.Protos.OiUpdateBatch();
                        if (payloadCase_ == PayloadOneofCase.OiUpdateBatch) {
                            subBuilder.MergeFrom(OiUpdateBatch);
                        }

                        input.ReadMessage(subBuilder);
                        OiUpdateBatch = subBuilder;
                        break;
                    }
                    // 8<<3|2 = 66; each case parses into a new builder and assigns it last,
                    // exactly as for the first field.
                    case 66: {
                        global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse subBuilder = new global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse();
                        if (payloadCase_ == PayloadOneofCase.OiBackfillStatus) {
                            subBuilder.MergeFrom(OiBackfillStatus);
                        }

                        input.ReadMessage(subBuilder);
                        OiBackfillStatus = subBuilder;
                        break;
                    }
                    case 74: {
                        global::Braroro.OpenInterest.Protos.OiTransferStatusResponse subBuilder = new global::Braroro.OpenInterest.Protos.OiTransferStatusResponse();
                        if (payloadCase_ == PayloadOneofCase.OiTransferStatus) {
                            subBuilder.MergeFrom(OiTransferStatus);
                        }

                        input.ReadMessage(subBuilder);
                        OiTransferStatus = subBuilder;
                        break;
                    }
                    // 10<<3|2 = 82, the last known tag; any higher field number falls through to
                    // the default branch.
                    case 82: {
                        global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse subBuilder = new global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse();
                        if (payloadCase_ == PayloadOneofCase.OkxContractsFixStatus) {
                            subBuilder.MergeFrom(OkxContractsFixStatus);
                        }

                        input.ReadMessage(subBuilder);
                        OkxContractsFixStatus = subBuilder;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Values mirror the field numbers, so (int)PayloadCase equals the wire field number of the
        /// active payload and None (0) means no payload; GetHashCode mixes this integer in.
        /// </summary>
        public enum PayloadOneofCase
        {
            None = 0,
            OiHistory = 1,
            OiUpdate = 2,
            Ack = 3,
            Error = 4,
            Pong = 5,
            SupportedExchanges = 6,
            OiUpdateBatch = 7,
            OiBackfillStatus = 8,
            OiTransferStatus = 9,
            OkxContractsFixStatus = 10
        }
    }
}

#endregion Designer generated code
