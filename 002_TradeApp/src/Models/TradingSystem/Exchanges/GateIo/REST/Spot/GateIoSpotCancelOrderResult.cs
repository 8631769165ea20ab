using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// Gate.io cancel spot order model
/// </summary>
internal sealed record GateIoSpotCancelOrderResult
{
    /// <summary>
    /// Gets or sets the operation success or failure
    /// </summary>
    [DataMember(Name = "succeeded")]
    public bool Succeeded { get; set; }

    /// <summary>
    /// Gets or sets the error message
    /// </summary>
    [DataMember(Name = "message")]
    public string? ErrorMessage { get; set; }
}
