using grpc = global::Grpc.Core;

namespace Braroro.OpenInterest.Protos
{
#region Messages
[System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class RawTicksChunk : Google.Protobuf.IMessage<RawTicksChunk>, Google.Protobuf.IMessage,  System.IEquatable<RawTicksChunk>, Google.Protobuf.IDeepCloneable<RawTicksChunk>, Google.Protobuf.IBufferMessage
{
    private static readonly Google.Protobuf.MessageParser<RawTicksChunk> _parser = new Google.Protobuf.MessageParser<RawTicksChunk>(() => new RawTicksChunk());
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<RawTicksChunk> Parser { get { return _parser; } }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get { return global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.MessageTypes[36]; }
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return Descriptor; }
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksChunk() {
      timeUs_ = new Google.Protobuf.Collections.RepeatedField<long>();
      oiCoin_ = new Google.Protobuf.Collections.RepeatedField<double>();
      oiUsdt_ = new Google.Protobuf.Collections.RepeatedField<double>();
      isSynthetic_ = new Google.Protobuf.Collections.RepeatedField<uint>();
      isBackfill_ = new Google.Protobuf.Collections.RepeatedField<uint>();
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksChunk(RawTicksChunk other) : this() {
      symbolId_ = other.symbolId_;
      rangeIndex_ = other.rangeIndex_;
      rangeDone_ = other.rangeDone_;
      timeUs_ = other.timeUs_.Clone();
      oiCoin_ = other.oiCoin_.Clone();
      oiUsdt_ = other.oiUsdt_.Clone();
      isSynthetic_ = other.isSynthetic_.Clone();
      isBackfill_ = other.isBackfill_.Clone();
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RawTicksChunk Clone() {
      return new RawTicksChunk(this);
    }
    /// <summary>Field number for the "symbol_id" field.</summary>
    public const int SymbolIdFieldNumber = 1;
    private int symbolId_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int SymbolId {
      get { return symbolId_; }
      set {
        symbolId_ = value;
      }
    }
    /// <summary>Field number for the "range_index" field.</summary>
    public const int RangeIndexFieldNumber = 2;
    private uint rangeIndex_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint RangeIndex {
      get { return rangeIndex_; }
      set {
        rangeIndex_ = value;
      }
    }
    /// <summary>Field number for the "range_done" field.</summary>
    public const int RangeDoneFieldNumber = 3;
    private bool rangeDone_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool RangeDone {
      get { return rangeDone_; }
      set {
        rangeDone_ = value;
      }
    }
    /// <summary>Field number for the "time_us" field.</summary>
    public const int TimeUsFieldNumber = 4;
    private static readonly Google.Protobuf.FieldCodec<long> _repeated_timeUs_codec = Google.Protobuf.FieldCodec.ForInt64(34);
    private readonly Google.Protobuf.Collections.RepeatedField<long> timeUs_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Google.Protobuf.Collections.RepeatedField<long> TimeUs {
      get { return timeUs_; }
    }
    /// <summary>Field number for the "oi_coin" field.</summary>
    public const int OiCoinFieldNumber = 5;
    private static readonly Google.Protobuf.FieldCodec<double> _repeated_oiCoin_codec = Google.Protobuf.FieldCodec.ForDouble(42);
    private readonly Google.Protobuf.Collections.RepeatedField<double> oiCoin_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Google.Protobuf.Collections.RepeatedField<double> OiCoin {
      get { return oiCoin_; }
    }
    /// <summary>Field number for the "oi_usdt" field.</summary>
    public const int OiUsdtFieldNumber = 6;
    private static readonly Google.Protobuf.FieldCodec<double> _repeated_oiUsdt_codec = Google.Protobuf.FieldCodec.ForDouble(50);
    private readonly Google.Protobuf.Collections.RepeatedField<double> oiUsdt_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Google.Protobuf.Collections.RepeatedField<double> OiUsdt {
      get { return oiUsdt_; }
    }
    /// <summary>Field number for the "is_synthetic" field.</summary>
    public const int IsSyntheticFieldNumber = 7;
    private static readonly Google.Protobuf.FieldCodec<uint> _repeated_isSynthetic_codec = Google.Protobuf.FieldCodec.ForUInt32(58);
    private readonly Google.Protobuf.Collections.RepeatedField<uint> isSynthetic_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Google.Protobuf.Collections.RepeatedField<uint> IsSynthetic {
      get { return isSynthetic_; }
    }
    /// <summary>Field number for the "is_backfill" field.</summary>
    public const int IsBackfillFieldNumber = 8;
    private static readonly Google.Protobuf.FieldCodec<uint> _repeated_isBackfill_codec = Google.Protobuf.FieldCodec.ForUInt32(66);
    private readonly Google.Protobuf.Collections.RepeatedField<uint> isBackfill_;
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Google.Protobuf.Collections.RepeatedField<uint> IsBackfill {
      get { return isBackfill_; }
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as RawTicksChunk);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RawTicksChunk other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SymbolId != other.SymbolId) return false;
      if (RangeIndex != other.RangeIndex) return false;
      if (RangeDone != other.RangeDone) return false;
      if(!timeUs_.Equals(other.timeUs_)) return false;
      if(!oiCoin_.Equals(other.oiCoin_)) return false;
      if(!oiUsdt_.Equals(other.oiUsdt_)) return false;
      if(!isSynthetic_.Equals(other.isSynthetic_)) return false;
      if(!isBackfill_.Equals(other.isBackfill_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (SymbolId != 0) hash ^= SymbolId.GetHashCode();
      if (RangeIndex != 0) hash ^= RangeIndex.GetHashCode();
      if (RangeDone != false) hash ^= RangeDone.GetHashCode();
      hash ^= timeUs_.GetHashCode();
      hash ^= oiCoin_.GetHashCode();
      hash ^= oiUsdt_.GetHashCode();
      hash ^= isSynthetic_.GetHashCode();
      hash ^= isBackfill_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      if (SymbolId != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(SymbolId);
      }
      if (RangeIndex != 0) {
        output.WriteRawTag(16);
        output.WriteUInt32(RangeIndex);
      }
      if (RangeDone != false) {
        output.WriteRawTag(24);
        output.WriteBool(RangeDone);
      }
      timeUs_.WriteTo(ref output, _repeated_timeUs_codec);
      oiCoin_.WriteTo(ref output, _repeated_oiCoin_codec);
      oiUsdt_.WriteTo(ref output, _repeated_oiUsdt_codec);
      isSynthetic_.WriteTo(ref output, _repeated_isSynthetic_codec);
      isBackfill_.WriteTo(ref output, _repeated_isBackfill_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (SymbolId != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(SymbolId);
      }
      if (RangeIndex != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt32Size(RangeIndex);
      }
      if (RangeDone != false) {
        size += 1 + 1;
      }
      size += timeUs_.CalculateSize(_repeated_timeUs_codec);
      size += oiCoin_.CalculateSize(_repeated_oiCoin_codec);
      size += oiUsdt_.CalculateSize(_repeated_oiUsdt_codec);
      size += isSynthetic_.CalculateSize(_repeated_isSynthetic_codec);
      size += isBackfill_.CalculateSize(_repeated_isBackfill_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RawTicksChunk other) {
      if (other == null) {
        return;
      }
      if (other.SymbolId != 0) {
        SymbolId = other.SymbolId;
      }
      if (other.RangeIndex != 0) {
        RangeIndex = other.RangeIndex;
      }
      if (other.RangeDone != false) {
        RangeDone = other.RangeDone;
      }
      timeUs_.Add(other.timeUs_);
      oiCoin_.Add(other.oiCoin_);
      oiUsdt_.Add(other.oiUsdt_);
      isSynthetic_.Add(other.isSynthetic_);
      isBackfill_.Add(other.isBackfill_);
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            SymbolId = input.ReadInt32();
            break;
          }
          case 16: {
            RangeIndex = input.ReadUInt32();
            break;
          }
          case 24: {
            RangeDone = input.ReadBool();
            break;
          }
          case 34:
          case 32: {
            timeUs_.AddEntriesFrom(ref input, _repeated_timeUs_codec);
            break;
          }
          case 42:
          case 41: {
            oiCoin_.AddEntriesFrom(ref input, _repeated_oiCoin_codec);
            break;
          }
          case 50:
          case 49: {
            oiUsdt_.AddEntriesFrom(ref input, _repeated_oiUsdt_codec);
            break;
          }
          case 58:
          case 56: {
            isSynthetic_.AddEntriesFrom(ref input, _repeated_isSynthetic_codec);
            break;
          }
          case 66:
          case 64: {
            isBackfill_.AddEntriesFrom(ref input, _repeated_isBackfill_codec);
            break;
          }
        }
      }
    }
}
#endregion
#region Services
[System.Diagnostics.DebuggerNonUserCode]
[System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
public static class TerminalStreamService
{
    static readonly string __ServiceName = "history.TerminalStreamService";
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(Google.Protobuf.IMessage message, Grpc.Core.SerializationContext context)
    {
        #if !GRPC_DISABLE_FAST_SERIALIZATION
        if (message is Google.Protobuf.IBufferMessage)
        {
            context.SetPayloadLength(message.CalculateSize());
            Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
            context.Complete();
            return;
        }
        #endif
        context.Complete(Google.Protobuf.MessageExtensions.ToByteArray(message));
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
        public static readonly bool IsBufferMessage = System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(Grpc.Core.DeserializationContext context, Google.Protobuf.MessageParser<T> parser) where T : Google.Protobuf.IMessage<T>
    {
        #if !GRPC_DISABLE_FAST_SERIALIZATION
        if (__Helper_MessageCache<T>.IsBufferMessage)
        {
            return parser.ParseFrom(context.PayloadAsReadOnlySequence());
        }
        #endif
        return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly Grpc.Core.Marshaller<global::Braroro.OpenInterest.Protos.TerminalRequest> __Marshaller_history_TerminalRequest = Grpc.Core.Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Braroro.OpenInterest.Protos.TerminalRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly Grpc.Core.Marshaller<global::Braroro.OpenInterest.Protos.TerminalResponse> __Marshaller_history_TerminalResponse = Grpc.Core.Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Braroro.OpenInterest.Protos.TerminalResponse.Parser));

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly Grpc.Core.Method<global::Braroro.OpenInterest.Protos.TerminalRequest, global::Braroro.OpenInterest.Protos.TerminalResponse> __Method_OpenTerminalStream = new Grpc.Core.Method<global::Braroro.OpenInterest.Protos.TerminalRequest, global::Braroro.OpenInterest.Protos.TerminalResponse>(
        Grpc.Core.MethodType.DuplexStreaming,
        __ServiceName,
        "OpenTerminalStream",
        __Marshaller_history_TerminalRequest,
        __Marshaller_history_TerminalResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
        get { return global::Braroro.OpenInterest.Protos.OpeninterestReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of TerminalStreamService</summary>
    [Grpc.Core.BindServiceMethod(typeof(TerminalStreamService), "BindService")]
    public abstract class TerminalStreamServiceBase
    {
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::System.Threading.Tasks.Task OpenTerminalStream(grpc::IAsyncStreamReader<global::Braroro.OpenInterest.Protos.TerminalRequest> requestStream, grpc::IServerStreamWriter<global::Braroro.OpenInterest.Protos.TerminalResponse> responseStream, grpc::ServerCallContext context)
        {
            throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.Unimplemented, ""));
        }

    }

    /// <summary>Client for TerminalStreamService</summary>
    public class TerminalStreamServiceClient : grpc::ClientBase<TerminalStreamServiceClient>
    {
        /// <summary>Creates a new client for TerminalStreamService</summary>
        /// <param name="channel">The channel to use to make remote calls.</param>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public TerminalStreamServiceClient(grpc::ChannelBase channel) : base(channel)
        {
        }
        /// <summary>Creates a new client for TerminalStreamService that uses a custom <c>CallInvoker</c>.</summary>
        /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public TerminalStreamServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
        {
        }
        /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected TerminalStreamServiceClient() : base()
        {
        }
        /// <summary>Protected constructor to allow creation of configured clients.</summary>
        /// <param name="configuration">The client configuration.</param>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected TerminalStreamServiceClient(ClientBaseConfiguration configuration) : base(configuration)
        {
        }

        /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
        /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
        /// <param name="cancellationToken">An optional token for canceling the call.</param>
        /// <returns>The call object.</returns>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncDuplexStreamingCall<global::Braroro.OpenInterest.Protos.TerminalRequest, global::Braroro.OpenInterest.Protos.TerminalResponse> OpenTerminalStream(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
        {
            return OpenTerminalStream(new grpc::CallOptions(headers, deadline, cancellationToken));
        }
        /// <param name="options">The options for the call.</param>
        /// <returns>The call object.</returns>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncDuplexStreamingCall<global::Braroro.OpenInterest.Protos.TerminalRequest, global::Braroro.OpenInterest.Protos.TerminalResponse> OpenTerminalStream(grpc::CallOptions options)
        {
            return CallInvoker.AsyncDuplexStreamingCall(__Method_OpenTerminalStream, null, options);
        }
        /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected override TerminalStreamServiceClient NewInstance(ClientBaseConfiguration configuration)
        {
            return new TerminalStreamServiceClient(configuration);
        }
    }

    /// <summary>Builds a server definition bound to the given implementation.</summary>
    /// <param name="serviceImpl">The implementation that handles incoming calls.</param>
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(TerminalStreamServiceBase serviceImpl)
    {
        return grpc::ServerServiceDefinition.CreateBuilder()
            .AddMethod(__Method_OpenTerminalStream, new grpc::DuplexStreamingServerMethod<global::Braroro.OpenInterest.Protos.TerminalRequest, global::Braroro.OpenInterest.Protos.TerminalResponse>(serviceImpl.OpenTerminalStream))
            .Build();
    }

    /// <summary>Registers the service methods with the given binder.</summary>
    /// <param name="serviceBinder">The binder that receives the method registrations.</param>
    /// <param name="serviceImpl">The implementation that handles incoming calls.</param>
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, TerminalStreamServiceBase serviceImpl)
    {
        serviceBinder.AddMethod(__Method_OpenTerminalStream, serviceImpl == null ? null : new grpc::DuplexStreamingServerMethod<global::Braroro.OpenInterest.Protos.TerminalRequest, global::Braroro.OpenInterest.Protos.TerminalResponse>(serviceImpl.OpenTerminalStream));
    }

}
#endregion
}
