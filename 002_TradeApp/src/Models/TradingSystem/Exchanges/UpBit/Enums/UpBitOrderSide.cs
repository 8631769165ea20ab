/*
 * UpBit order side, with BID for buying and ASK for selling.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Enums;

public enum UpBitOrderSide
{
    BID,
    ASK,
}
