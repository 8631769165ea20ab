/*
 * How a global order volume is expressed: in USDT, as a percent of purchasing power, or by
 * leverage.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum GlobalVolumeModeType
    {
        [Description("GlobalVolumeModeTypeUSDT")]
        USDT,
        [Description("GlobalVolumeModeTypePercentFromPurchasingPower")]
        PercentFromPurchasingPower,
        [Description("GlobalVolumeModeTypeLeverage")]
        Leverage
    }
}
