/*
 * Settable shape of a Gate.io futures order, holding its identity, contract and creation time,
 * quantities, prices, fees, time in force, reduce, close and liquidation flags, and lifecycle
 * status.
 */
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;

/// <summary>
/// Futures order.
/// </summary>
internal interface IGateIoFuturesOrder
{
    long Id { get; set; }
    string Contract { get; set; }
    DateTime CreateTime { get; set; }

    decimal Quantity { get; set; }
    decimal? IcebergQuantity { get; set; }
    decimal QuantityRemaining { get; set; }

    decimal? Price { get; set; }
    decimal? FillPrice { get; set; }

    decimal? MakerFee { get; set; }
    decimal? TakerFee { get; set; }

    GateIoTimeInForce? TimeInForce { get; set; }

    long? ReferenceUserId { get; set; }
    bool IsReduceOnly { get; set; }
    bool IsClose { get; set; }
    bool IsLiquidation { get; set; }

    string? Text { get; set; }

    /// <summary>
    /// Status is required, while UpdateTime, FinishTime and FinishedAs are nullable and may be left
    /// unset.
    /// </summary>
    GateIoOrderStatus Status { get; set; }
    DateTime? UpdateTime { get; set; }
    DateTime? FinishTime { get; set; }
    GateIoOrderFinishType? FinishedAs { get; set; }
    string? AmendText { get; set; }
}
