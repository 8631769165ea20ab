using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

/// <summary>
/// One channel argument of a socket request, and the "arg" echoed back in replies and pushes.
/// </summary>
internal sealed class OKXSocketArgs
{
    [DataMember(Name = "channel")]
    public string Channel { get; set; } = string.Empty;

    [DataMember(Name = "instType")]
    public OKXInstrumentType? InstrumentType { get; set; }

    [DataMember(Name = "instId")]
    public string? Symbol { get; set; }

    /// <summary>
    /// JSON text sent as a string value.
    /// </summary>
    [DataMember(Name = "extraParams")]
    public string? ExtraParams { get; set; }
}
