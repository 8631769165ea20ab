/*
 * Two signature versions, V1 and V2, implicitly numbered 0 and 1.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum BraroroSignatureVersion
{
    V1,
    V2
}
