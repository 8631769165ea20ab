using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// Результат создания заявки на спотовом рынке GateIo
/// </summary>
internal sealed record GateIoSpotOrderResult : GateIoSpotOrder
{
    /// <summary>
    /// Результат создания ордера
    /// </summary>
    [DataMember(Name = "succeeded")]
    public bool Succeeded { get; set; }

    /// <summary>
    /// Код ошибки создания
    /// </summary>
    [DataMember(Name = "label")]
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Описание ошибки
    /// </summary>
    [DataMember(Name = "message")]
    public string? ErrorMessage { get; set; }
}
