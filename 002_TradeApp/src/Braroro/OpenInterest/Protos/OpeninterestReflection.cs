#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Braroro.OpenInterest.Protos {

  /// <summary>Holder for reflection information generated from openinterest.proto</summary>
  public static class OpeninterestReflection {
    #region Descriptor
    /// <summary>
    /// Returns the descriptor built by the static constructor. The runtime runs that constructor
    /// before any static member is first used, so a reader never sees the field unassigned. If
    /// construction threw, every access raises TypeInitializationException instead of returning
    /// null.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Plain read of the backing field with no locking. This is enough because the field is
      // written once, inside type initialization, and never changes afterwards.
      get { return descriptor; }
    }
    /// <summary>
    /// Backing field assigned exactly once in the static constructor and never reassigned anywhere
    /// in this class. All message descriptors reached through it share this one FileDescriptor
    /// instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs at most once per application domain, and the runtime serializes type initialization
    /// across threads, so concurrent first readers all get the same descriptor. A failure here is
    /// not retried. Corrupt Base64, descriptor bytes the library rejects, or a type table that does
    /// not line up with the bytes leaves the class unusable for the rest of the process.
    /// </summary>
    static OpeninterestReflection() {
      // The serialized descriptor is split across many string literals that string.Concat joins
      // back together in order before Base64 decoding. Editing, reordering or dropping any piece
      // changes the decoded bytes. The result then either fails to parse or describes messages
      // that no longer match the type table passed below. Treat the bytes and that table as a
      // single unit that must change together.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJvcGVuaW50ZXJlc3QucHJvdG8SB2hpc3RvcnkigAkKD1Rlcm1pbmFsUmVx",
            "dWVzdBIPCgd2ZXJzaW9uGAEgASgJEg4KBmFwaUtleRgCIAEoCRIMCgR1c2Vy",
            "GAMgASgJEgwKBHRpbWUYBCABKAkSMwoMc3Vic2NyaWJlX29pGAogASgLMhsu",
            "aGlzdG9yeS5TdWJzY3JpYmVPaVJlcXVlc3RIABI3Cg51bnN1YnNjcmliZV9v",
            "aRgLIAEoCzIdLmhpc3RvcnkuVW5zdWJzY3JpYmVPaVJlcXVlc3RIABI5Cg91",
            "bnN1YnNjcmliZV9hbGwYDCABKAsyHi5oaXN0b3J5LlVuc3Vic2NyaWJlQWxs",
            "UmVxdWVzdEgAEjYKDmdldF9vaV9oaXN0b3J5GA0gASgLMhwuaGlzdG9yeS5H",
            "ZXRPaUhpc3RvcnlSZXF1ZXN0SAASJAoEcGluZxgOIAEoCzIULmhpc3Rvcnku",
            "UGluZ1JlcXVlc3RIABI8ChFzdGFydF9vaV9iYWNrZmlsbBgPIAEoCzIfLmhp",
            "c3RvcnkuU3RhcnRPaUJhY2tmaWxsUmVxdWVzdEgAEjoKEHN0b3Bfb2lfYmFj",
            "a2ZpbGwYECABKAsyHi5oaXN0b3J5LlN0b3BPaUJhY2tmaWxsUmVxdWVzdEgA",
            "EkUKFmdldF9vaV9iYWNrZmlsbF9zdGF0dXMYESABKAsyIy5oaXN0b3J5Lkdl",
            "dE9pQmFja2ZpbGxTdGF0dXNSZXF1ZXN0SAASPAoRc3RhcnRfb2lfdHJhbnNm",
            "ZXIYEiABKAsyHy5oaXN0b3J5LlN0YXJ0T2lUcmFuc2ZlclJlcXVlc3RIABI8",
            "ChFwYXVzZV9vaV90cmFuc2ZlchgTIAEoCzIfLmhpc3RvcnkuUGF1c2VPaVRy",
            "YW5zZmVyUmVxdWVzdEgAEj4KEnJlc3VtZV9vaV90cmFuc2ZlchgUIAEoCzIg",
            "Lmhpc3RvcnkuUmVzdW1lT2lUcmFuc2ZlclJlcXVlc3RIABI6ChBzdG9wX29p",
            "X3RyYW5zZmVyGBUgASgLMh4uaGlzdG9yeS5TdG9wT2lUcmFuc2ZlclJlcXVl",
            "c3RIABI8ChF3YXRjaF9vaV90cmFuc2ZlchgWIAEoCzIfLmhpc3RvcnkuV2F0",
            "Y2hPaVRyYW5zZmVyUmVxdWVzdEgAEkUKFmdldF9vaV90cmFuc2Zlcl9zdGF0",
            "dXMYFyABKAsyIy5oaXN0b3J5LkdldE9pVHJhbnNmZXJTdGF0dXNSZXF1ZXN0",
            "SAASRwoXc3RhcnRfb2t4X2NvbnRyYWN0c19maXgYGCABKAsyJC5oaXN0b3J5",
            "LlN0YXJ0T2t4Q29udHJhY3RzRml4UmVxdWVzdEgAEkUKFnN0b3Bfb2t4X2Nv",
            "bnRyYWN0c19maXgYGSABKAsyIy5oaXN0b3J5LlN0b3BPa3hDb250cmFjdHNG",
            "aXhSZXF1ZXN0SAASUAocZ2V0X29reF9jb250cmFjdHNfZml4X3N0YXR1cxga",
            "IAEoCzIoLmhpc3RvcnkuR2V0T2t4Q29udHJhY3RzRml4U3RhdHVzUmVxdWVz",
            "dEgAQgkKB2NvbW1hbmQiGgoMRXhjaGFuZ2VJbmZvEgoKAmlkGAEgASgNIkYK",
            "GlN1cHBvcnRlZEV4Y2hhbmdlc1Jlc3BvbnNlEigKCWV4Y2hhbmdlcxgBIAMo",
            "CzIVLmhpc3RvcnkuRXhjaGFuZ2VJbmZvIrEEChBUZXJtaW5hbFJlc3BvbnNl",
            "EjAKCm9pX2hpc3RvcnkYASABKAsyGi5oaXN0b3J5Lk9pSGlzdG9yeVJlc3Bv",
            "bnNlSAASJgoJb2lfdXBkYXRlGAIgASgLMhEuaGlzdG9yeS5PaVVwZGF0ZUgA",
            "EiMKA2FjaxgDIAEoCzIULmhpc3RvcnkuQWNrUmVzcG9uc2VIABInCgVlcnJv",
            "chgEIAEoCzIWLmhpc3RvcnkuRXJyb3JSZXNwb25zZUgAEiUKBHBvbmcYBSAB",
            "KAsyFS5oaXN0b3J5LlBvbmdSZXNwb25zZUgAEkIKE3N1cHBvcnRlZF9leGNo",
            "YW5nZXMYBiABKAsyIy5oaXN0b3J5LlN1cHBvcnRlZEV4Y2hhbmdlc1Jlc3Bv",
            "bnNlSAASMQoPb2lfdXBkYXRlX2JhdGNoGAcgASgLMhYuaGlzdG9yeS5PaVVw",
            "ZGF0ZUJhdGNoSAASPwoSb2lfYmFja2ZpbGxfc3RhdHVzGAggASgLMiEuaGlz",
            "dG9yeS5PaUJhY2tmaWxsU3RhdHVzUmVzcG9uc2VIABI/ChJvaV90cmFuc2Zl",
            "cl9zdGF0dXMYCSABKAsyIS5oaXN0b3J5Lk9pVHJhbnNmZXJTdGF0dXNSZXNw",
            "b25zZUgAEkoKGG9reF9jb250cmFjdHNfZml4X3N0YXR1cxgKIAEoCzImLmhp",
            "c3RvcnkuT2t4Q29udHJhY3RzRml4U3RhdHVzUmVzcG9uc2VIAEIJCgdwYXls",
            "b2FkIjYKElN1YnNjcmliZU9pUmVxdWVzdBIQCghleGNoYW5nZRgBIAEoDRIO",
            "CgZzeW1ib2wYAiABKAkiOAoUVW5zdWJzY3JpYmVPaVJlcXVlc3QSEAoIZXhj",
            "aGFuZ2UYASABKA0SDgoGc3ltYm9sGAIgASgJIhcKFVVuc3Vic2NyaWJlQWxs",
            "UmVxdWVzdCKKAQoTR2V0T2lIaXN0b3J5UmVxdWVzdBIQCghleGNoYW5nZRgB",
            "IAEoDRIOCgZzeW1ib2wYAiABKAkSEAoIaW50ZXJ2YWwYAyABKAkSDwoHZnJv",
            "bV9tcxgEIAEoAxINCgV0b19tcxgFIAEoAxISCgpyZXF1ZXN0X2lkGAcgASgE",
            "SgQIBhAHUgVsaW1pdCIlCgtQaW5nUmVxdWVzdBIWCg5jbGllbnRfdGltZV9t",
            "cxgBIAEoAyLLAQoNT2lDYW5kbGVQcm90bxIPCgd0aW1lX21zGAEgASgDEhEK",
            "CW9wZW5fY29pbhgCIAEoARIRCgloaWdoX2NvaW4YAyABKAESEAoIbG93X2Nv",
            "aW4YBCABKAESEgoKY2xvc2VfY29pbhgFIAEoARIRCglvcGVuX3VzZHQYBiAB",
            "KAESEQoJaGlnaF91c2R0GAcgASgBEhAKCGxvd191c2R0GAggASgBEhIKCmNs",
            "b3NlX3VzZHQYCSABKAESEQoJaXNfY2xvc2VkGAogASgIIlQKCE9pVXBkYXRl",
            "EhAKCGV4Y2hhbmdlGAEgASgNEg4KBnN5bWJvbBgCIAEoCRImCgZjYW5kbGUY",
            "AyABKAsyFi5oaXN0b3J5Lk9pQ2FuZGxlUHJvdG8iMwoNT2lVcGRhdGVCYXRj",
            "aBIiCgd1cGRhdGVzGAEgAygLMhEuaGlzdG9yeS5PaVVwZGF0ZSLCAQoRT2lI",
            "aXN0b3J5UmVzcG9uc2USEAoIZXhjaGFuZ2UYASABKA0SDgoGc3ltYm9sGAIg",
            "ASgJEhAKCGludGVydmFsGAMgASgJEg8KB2Zyb21fbXMYBCABKAMSDQoFdG9f",
            "bXMYBSABKAMSJwoHY2FuZGxlcxgHIAMoCzIWLmhpc3RvcnkuT2lDYW5kbGVQ",
            "cm90bxISCgpyZXF1ZXN0X2lkGAggASgEEg8KB2lzX2xhc3QYCSABKAhKBAgG",
            "EAdSBWxpbWl0Ih4KC0Fja1Jlc3BvbnNlEg8KB21lc3NhZ2UYASABKAkiQgoN",
            "RXJyb3JSZXNwb25zZRIMCgRjb2RlGAEgASgNEg8KB21lc3NhZ2UYAiABKAkS",
            "EgoKcmVxdWVzdF9pZBgDIAEoBCI+CgxQb25nUmVzcG9uc2USFgoOY2xpZW50",
            "X3RpbWVfbXMYASABKAMSFgoOc2VydmVyX3RpbWVfbXMYAiABKAMiTAoWU3Rh",
            "cnRPaUJhY2tmaWxsUmVxdWVzdBIRCglhZG1pbl9rZXkYASABKAkSDAoEZGF5",
            "cxgCIAEoDRIRCglleGNoYW5nZXMYAyADKA0iKgoVU3RvcE9pQmFja2ZpbGxS",
            "ZXF1ZXN0EhEKCWFkbWluX2tleRgBIAEoCSIvChpHZXRPaUJhY2tmaWxsU3Rh",
            "dHVzUmVxdWVzdBIRCglhZG1pbl9rZXkYASABKAkiqAEKGE9pQmFja2ZpbGxF",
            "eGNoYW5nZVN0YXR1cxIQCghleGNoYW5nZRgBIAEoDRINCgVzdGF0ZRgCIAEo",
            "CRIVCg1zeW1ib2xzX3RvdGFsGAMgASgNEhQKDHN5bWJvbHNfZG9uZRgEIAEo",
            "DRIWCg5zeW1ib2xzX2ZhaWxlZBgFIAEoDRIVCg10aWNrc193cml0dGVuGAYg",
            "ASgEEg8KB21lc3NhZ2UYByABKAkipAEKGE9pQmFja2ZpbGxTdGF0dXNSZXNw",
            "b25zZRINCgVzdGF0ZRgBIAEoCRIMCgRraW5kGAIgASgJEhIKCnN0YXJ0ZWRf",
            "bXMYAyABKAMSEwoLZmluaXNoZWRfbXMYBCABKAMSDAoEZGF5cxgFIAEoDRI0",
            "CglleGNoYW5nZXMYBiADKAsyIS5oaXN0b3J5Lk9pQmFja2ZpbGxFeGNoYW5n",
            "ZVN0YXR1cyJ+ChZTdGFydE9pVHJhbnNmZXJSZXF1ZXN0EhEKCWFkbWluX2tl",
            "eRgBIAEoCRIWCg5zb3VyY2VfYWRkcmVzcxgCIAEoCRIYChBzb3VyY2VfYWRt",
            "aW5fa2V5GAMgASgJEgwKBGRheXMYBCABKA0SEQoJZXhjaGFuZ2VzGAUgAygN",
            "IjsKFlBhdXNlT2lUcmFuc2ZlclJlcXVlc3QSEQoJYWRtaW5fa2V5GAEgASgJ",
            "Eg4KBmpvYl9pZBgCIAEoCSJWChdSZXN1bWVPaVRyYW5zZmVyUmVxdWVzdBIR",
            "CglhZG1pbl9rZXkYASABKAkSDgoGam9iX2lkGAIgASgJEhgKEHNvdXJjZV9h",
            "ZG1pbl9rZXkYAyABKAkiOgoVU3RvcE9pVHJhbnNmZXJSZXF1ZXN0EhEKCWFk",
            "bWluX2tleRgBIAEoCRIOCgZqb2JfaWQYAiABKAkiOgoWV2F0Y2hPaVRyYW5z",
            "ZmVyUmVxdWVzdBIRCglhZG1pbl9rZXkYASABKAkSDQoFd2F0Y2gYAiABKAgi",
            "LwoaR2V0T2lUcmFuc2ZlclN0YXR1c1JlcXVlc3QSEQoJYWRtaW5fa2V5GAEg",
            "ASgJIt4BChhPaVRyYW5zZmVyRXhjaGFuZ2VTdGF0dXMSEAoIZXhjaGFuZ2UY",
            "ASABKA0SDQoFc3RhdGUYAiABKAkSFQoNc3ltYm9sc190b3RhbBgDIAEoDRIU",
            "CgxzeW1ib2xzX2RvbmUYBCABKA0SFgoOc3ltYm9sc19mYWlsZWQYBSABKA0S",
            "GAoQcm93c190cmFuc2ZlcnJlZBgGIAEoBBIZChFieXRlc190cmFuc2ZlcnJl",
            "ZBgHIAEoBBIWCg5jdXJyZW50X3N5bWJvbBgIIAEoCRIPCgdtZXNzYWdlGAkg",
            "ASgJIosCChhPaVRyYW5zZmVyU3RhdHVzUmVzcG9uc2USDgoGam9iX2lkGAEg",
            "ASgJEg0KBXN0YXRlGAIgASgJEg4KBnJlYXNvbhgDIAEoCRIWCg5zb3VyY2Vf",
            "YWRkcmVzcxgEIAEoCRISCgpzdGFydGVkX21zGAUgASgDEhEKCXBhdXNlZF9t",
            "cxgGIAEoAxITCgtmaW5pc2hlZF9tcxgHIAEoAxIMCgRkYXlzGAggASgNEjQK",
            "CWV4Y2hhbmdlcxgJIAMoCzIhLmhpc3RvcnkuT2lUcmFuc2ZlckV4Y2hhbmdl",
            "U3RhdHVzEhgKEG5lZWRzX3NvdXJjZV9rZXkYCiABKAgSDgoGcmVzdWx0GAsg",
            "ASgJIkgKG1N0YXJ0T2t4Q29udHJhY3RzRml4UmVxdWVzdBIRCglhZG1pbl9r",
            "ZXkYASABKAkSFgoOY29pbnNfc2luY2VfbXMYAiABKAMiLwoaU3RvcE9reENv",
            "bnRyYWN0c0ZpeFJlcXVlc3QSEQoJYWRtaW5fa2V5GAEgASgJIjQKH0dldE9r",
            "eENvbnRyYWN0c0ZpeFN0YXR1c1JlcXVlc3QSEQoJYWRtaW5fa2V5GAEgASgJ",
            "IqsCCh1Pa3hDb250cmFjdHNGaXhTdGF0dXNSZXNwb25zZRINCgVzdGF0ZRgB",
            "IAEoCRIWCg5jb2luc19zaW5jZV9tcxgCIAEoAxISCgpzdGFydGVkX21zGAMg",
            "ASgDEhMKC2ZpbmlzaGVkX21zGAQgASgDEhUKDXN5bWJvbHNfdG90YWwYBSAB",
            "KA0SFAoMc3ltYm9sc19kb25lGAYgASgNEhcKD3N5bWJvbHNfc2tpcHBlZBgH",
            "IAEoDRISCgpkYXlzX3RvdGFsGAggASgNEhEKCWRheXNfZG9uZRgJIAEoDRIU",
            "Cgxyb3dzX3VwZGF0ZWQYCiABKAQSFgoOY3VycmVudF9zeW1ib2wYCyABKAkS",
            "DwoHbWVzc2FnZRgMIAEoCRIOCgZyZXN1bHQYDSABKAkiggEKD1Jhd1RpY2tz",
            "UmVxdWVzdBIRCglhZG1pbl9rZXkYASABKAkSEAoIZXhjaGFuZ2UYAiABKA0S",
            "LgoHc3ltYm9scxgDIAMoCzIdLmhpc3RvcnkuUmF3VGlja3NTeW1ib2xSYW5n",
            "ZXMSDAoEdXNlchgEIAEoCRIMCgR0aW1lGAUgASgJImEKFFJhd1RpY2tzU3lt",
            "Ym9sUmFuZ2VzEhEKCXN5bWJvbF9pZBgBIAEoBRIOCgZzeW1ib2wYAiABKAkS",
            "JgoGcmFuZ2VzGAMgAygLMhYuaGlzdG9yeS5SYXdUaWNrc1JhbmdlIi8KDVJh",
            "d1RpY2tzUmFuZ2USDwoHZnJvbV9tcxgBIAEoAxINCgV0b19tcxgCIAEoAyKp",
            "AQoNUmF3VGlja3NDaHVuaxIRCglzeW1ib2xfaWQYASABKAUSEwoLcmFuZ2Vf",
            "aW5kZXgYAiABKA0SEgoKcmFuZ2VfZG9uZRgDIAEoCBIPCgd0aW1lX3VzGAQg",
            "AygDEg8KB29pX2NvaW4YBSADKAESDwoHb2lfdXNkdBgGIAMoARIUCgxpc19z",
            "eW50aGV0aWMYByADKA0SEwoLaXNfYmFja2ZpbGwYCCADKA0yZgoVVGVybWlu",
            "YWxTdHJlYW1TZXJ2aWNlEk0KEk9wZW5UZXJtaW5hbFN0cmVhbRIYLmhpc3Rv",
            "cnkuVGVybWluYWxSZXF1ZXN0GhkuaGlzdG9yeS5UZXJtaW5hbFJlc3BvbnNl",
            "KAEwATJZChRPaVJlcGxpY2F0aW9uU2VydmljZRJBCgtHZXRSYXdUaWNrcxIY",
            "Lmhpc3RvcnkuUmF3VGlja3NSZXF1ZXN0GhYuaGlzdG9yeS5SYXdUaWNrc0No",
            "dW5rMAFCHaoCGlZhdGFnYS5PcGVuSW50ZXJlc3QuUHJvdG9zYgZwcm90bzM="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.TerminalRequest), global::Braroro.OpenInterest.Protos.TerminalRequest.Parser, new[]{ "Version", "ApiKey", "User", "Time", "SubscribeOi", "UnsubscribeOi", "UnsubscribeAll", "GetOiHistory", "Ping", "StartOiBackfill", "StopOiBackfill", "GetOiBackfillStatus", "StartOiTransfer", "PauseOiTransfer", "ResumeOiTransfer", "StopOiTransfer", "WatchOiTransfer", "GetOiTransferStatus", "StartOkxContractsFix", "StopOkxContractsFix", "GetOkxContractsFixStatus" }, new[]{ "Command" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.ExchangeInfo), global::Braroro.OpenInterest.Protos.ExchangeInfo.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.SupportedExchangesResponse), global::Braroro.OpenInterest.Protos.SupportedExchangesResponse.Parser, new[]{ "Exchanges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.TerminalResponse), global::Braroro.OpenInterest.Protos.TerminalResponse.Parser, new[]{ "OiHistory", "OiUpdate", "Ack", "Error", "Pong", "SupportedExchanges", "OiUpdateBatch", "OiBackfillStatus", "OiTransferStatus", "OkxContractsFixStatus" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.SubscribeOiRequest), global::Braroro.OpenInterest.Protos.SubscribeOiRequest.Parser, new[]{ "Exchange", "Symbol" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.UnsubscribeOiRequest), global::Braroro.OpenInterest.Protos.UnsubscribeOiRequest.Parser, new[]{ "Exchange", "Symbol" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.UnsubscribeAllRequest), global::Braroro.OpenInterest.Protos.UnsubscribeAllRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.GetOiHistoryRequest), global::Braroro.OpenInterest.Protos.GetOiHistoryRequest.Parser, new[]{ "Exchange", "Symbol", "Interval", "FromMs", "ToMs", "RequestId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.PingRequest), global::Braroro.OpenInterest.Protos.PingRequest.Parser, new[]{ "ClientTimeMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiCandleProto), global::Braroro.OpenInterest.Protos.OiCandleProto.Parser, new[]{ "TimeMs", "OpenCoin", "HighCoin", "LowCoin", "CloseCoin", "OpenUsdt", "HighUsdt", "LowUsdt", "CloseUsdt", "IsClosed" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiUpdate), global::Braroro.OpenInterest.Protos.OiUpdate.Parser, new[]{ "Exchange", "Symbol", "Candle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiUpdateBatch), global::Braroro.OpenInterest.Protos.OiUpdateBatch.Parser, new[]{ "Updates" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiHistoryResponse), global::Braroro.OpenInterest.Protos.OiHistoryResponse.Parser, new[]{ "Exchange", "Symbol", "Interval", "FromMs", "ToMs", "Candles", "RequestId", "IsLast" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.AckResponse), global::Braroro.OpenInterest.Protos.AckResponse.Parser, new[]{ "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.ErrorResponse), global::Braroro.OpenInterest.Protos.ErrorResponse.Parser, new[]{ "Code", "Message", "RequestId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.PongResponse), global::Braroro.OpenInterest.Protos.PongResponse.Parser, new[]{ "ClientTimeMs", "ServerTimeMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.StartOiBackfillRequest), global::Braroro.OpenInterest.Protos.StartOiBackfillRequest.Parser, new[]{ "AdminKey", "Days", "Exchanges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.StopOiBackfillRequest), global::Braroro.OpenInterest.Protos.StopOiBackfillRequest.Parser, new[]{ "AdminKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.GetOiBackfillStatusRequest), global::Braroro.OpenInterest.Protos.GetOiBackfillStatusRequest.Parser, new[]{ "AdminKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiBackfillExchangeStatus), global::Braroro.OpenInterest.Protos.OiBackfillExchangeStatus.Parser, new[]{ "Exchange", "State", "SymbolsTotal", "SymbolsDone", "SymbolsFailed", "TicksWritten", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse), global::Braroro.OpenInterest.Protos.OiBackfillStatusResponse.Parser, new[]{ "State", "Kind", "StartedMs", "FinishedMs", "Days", "Exchanges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.StartOiTransferRequest), global::Braroro.OpenInterest.Protos.StartOiTransferRequest.Parser, new[]{ "AdminKey", "SourceAddress", "SourceAdminKey", "Days", "Exchanges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.PauseOiTransferRequest), global::Braroro.OpenInterest.Protos.PauseOiTransferRequest.Parser, new[]{ "AdminKey", "JobId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.ResumeOiTransferRequest), global::Braroro.OpenInterest.Protos.ResumeOiTransferRequest.Parser, new[]{ "AdminKey", "JobId", "SourceAdminKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.StopOiTransferRequest), global::Braroro.OpenInterest.Protos.StopOiTransferRequest.Parser, new[]{ "AdminKey", "JobId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.WatchOiTransferRequest), global::Braroro.OpenInterest.Protos.WatchOiTransferRequest.Parser, new[]{ "AdminKey", "Watch" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.GetOiTransferStatusRequest), global::Braroro.OpenInterest.Protos.GetOiTransferStatusRequest.Parser, new[]{ "AdminKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus), global::Braroro.OpenInterest.Protos.OiTransferExchangeStatus.Parser, new[]{ "Exchange", "State", "SymbolsTotal", "SymbolsDone", "SymbolsFailed", "RowsTransferred", "BytesTransferred", "CurrentSymbol", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OiTransferStatusResponse), global::Braroro.OpenInterest.Protos.OiTransferStatusResponse.Parser, new[]{ "JobId", "State", "Reason", "SourceAddress", "StartedMs", "PausedMs", "FinishedMs", "Days", "Exchanges", "NeedsSourceKey", "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest), global::Braroro.OpenInterest.Protos.StartOkxContractsFixRequest.Parser, new[]{ "AdminKey", "CoinsSinceMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.StopOkxContractsFixRequest), global::Braroro.OpenInterest.Protos.StopOkxContractsFixRequest.Parser, new[]{ "AdminKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.GetOkxContractsFixStatusRequest), global::Braroro.OpenInterest.Protos.GetOkxContractsFixStatusRequest.Parser, new[]{ "AdminKey" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse), global::Braroro.OpenInterest.Protos.OkxContractsFixStatusResponse.Parser, new[]{ "State", "CoinsSinceMs", "StartedMs", "FinishedMs", "SymbolsTotal", "SymbolsDone", "SymbolsSkipped", "DaysTotal", "DaysDone", "RowsUpdated", "CurrentSymbol", "Message", "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.RawTicksRequest), global::Braroro.OpenInterest.Protos.RawTicksRequest.Parser, new[]{ "AdminKey", "Exchange", "Symbols", "User", "Time" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.RawTicksSymbolRanges), global::Braroro.OpenInterest.Protos.RawTicksSymbolRanges.Parser, new[]{ "SymbolId", "Symbol", "Ranges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.RawTicksRange), global::Braroro.OpenInterest.Protos.RawTicksRange.Parser, new[]{ "FromMs", "ToMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Braroro.OpenInterest.Protos.RawTicksChunk), global::Braroro.OpenInterest.Protos.RawTicksChunk.Parser, new[]{ "SymbolId", "RangeIndex", "RangeDone", "TimeUs", "OiCoin", "OiUsdt", "IsSynthetic", "IsBackfill" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
