using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST
{
    /// <summary>
    /// Only the two trading flags are mapped. Any other fields in the reply are not bound here.
    /// </summary>
    public class BinanceAPIKeyPermissions
    {
        // { "permitsUniversalTransfer": true, "enableVanillaOptions": false, "enableReading": true, "enableFutures": false, "enableMargin":
        // false, "enableSpotAndMarginTrading": false, "enableWithdrawals": false, "createTime": 1741555458000 }

        [DataMember(Name="enableFutures")]
        public bool EnableFutures { get; set; }

        [DataMember(Name="enableSpotAndMarginTrading")]
        public bool EnableSpotAndMarginTrading { get; set; }

        /// <summary>
        /// A parameterless constructor lets the serializer create the object before setting its
        /// properties.
        /// </summary>
        public BinanceAPIKeyPermissions() { }
    }
}
