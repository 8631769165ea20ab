/*
 * Holds the reply to a request that lists subscriptions, read from the "result" array.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot
{
    internal sealed record BinanceSocketSpotAllSubscriptionsMessage
    {
        [DataMember(Name = "result")]
        public BinanceSubscriptionInfo[] Subscriptions { get; set; }
    }
}
