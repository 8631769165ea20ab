/*
 * Prop transaction command kinds stored as bytes, with Unknown at zero.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;

internal enum PropBraroroTansCommandType : byte
{
    Unknown,
    PlaceOrder,
    ModifyOrder,
    CancelOrder
}
