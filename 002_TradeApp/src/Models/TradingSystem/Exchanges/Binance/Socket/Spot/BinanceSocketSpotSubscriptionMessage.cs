/*
 * Holds the reply that describes one subscription, read from the "result" object.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot
{
    internal sealed record BinanceSocketSpotSubscriptionMessage
    {
        [DataMember(Name = "result")]
        public BinanceSubscriptionInfo Subscription { get; set; }
    }
}
