/*
 * Units for a local volume: lots, USDT, purchasing-power percent or leverage.
 */
namespace TradeApp.Core.Enums
{
    internal enum LocalVolumeModeType
    {
        Lot,
        USDT,
        PercentFromPurchasingPower,
        Leverage
    }
}
