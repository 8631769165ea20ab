/*
 * Describes one futures contract from the exchange: its name, quanto multiplier, price step, order
 * size limits, status, leverage range, funding interval and launch time. SpanJson fills each
 * property from the snake_case key in its DataMember attribute. Properties that carry a
 * JsonCustomSerializer are parsed by that converter, and the two bools and FundingInterval are
 * read directly.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// Futures contract descriptor.
/// Wire keys are snake_case and decimals arrive as JSON strings, so the
/// string converters are used for them.
/// </summary>
[DataContract]
internal sealed record GateIoFuturesContract
{
  /// <summary>
  /// Because this is a const, its value is copied into each caller when that caller is compiled.
  /// Callers must be rebuilt for a change to this value to take effect.
  /// </summary>
  internal const long DefaultFundingInterval = 28800000;

  /// <summary>
  /// This is a one-element array, so it can be passed straight to string.Split. The readonly
  /// modifier fixes the reference only, so callers can still overwrite the char in it.
  /// </summary>
  internal static readonly char[] NameSeparator = { '_' };

  [DataMember(Name = "name")]
  [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
  public string Name
  {
    get;
    set;
  } = string.Empty;

  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  [DataMember(Name = "quanto_multiplier")]
  public decimal Multiplier
  {
    get;
    set;
  }

  [DataMember(Name = "order_price_round")]
  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  public decimal OrderPriceStep
  {
    get;
    set;
  }

  [DataMember(Name = "order_size_min")]
  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  public decimal MinOrderQuantity
  {
    get;
    set;
  }

  [DataMember(Name = "order_size_max")]
  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  public decimal MaxOrderQuantity
  {
    get;
    set;
  }

  /// <summary>
  /// The wire sends status as a string, which the converter maps to a GateIoContractStatus member.
  /// </summary>
  [DataMember(Name = "status")]
  [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoContractStatus>))]
  public GateIoContractStatus Status
  {
    get;
    set;
  }

  [JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
  [DataMember(Name = "leverage_min")]
  public int MinLeverage
  {
    get;
    set;
  }

  [JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
  [DataMember(Name = "leverage_max")]
  public int MaxLeverage
  {
    get;
    set;
  }

  [DataMember(Name = "enable_decimal")]
  public bool IsDecimalSupport
  {
    get;
    set;
  }

  /// <summary>
  /// This has no custom converter, so the key must hold a JSON number or null. If the key is null
  /// or missing, the property stays null.
  /// </summary>
  [DataMember(Name = "funding_interval")]
  public long? FundingInterval
  {
    get;
    set;
  }

  /// <summary>Unix timestamp as a long; null when absent.</summary>
  [DataMember(Name = "launch_time")]
  [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
  public DateTime? LaunchTime
  {
    get;
    set;
  }
}
