/*
 * Subscribes or unsubscribes a symbol for given subscription types, requests an order book
 * snapshot, or drops every subscription, each returning a boolean result.
 */
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.MarketData;

internal interface IPropMarketDataSubscriptionService
{
    Task<bool> SubscribeAsync(Symbol symbol, SubscriptionType subscriptionTypes);

    Task<bool> UnsubscribeAsync(Symbol symbol, SubscriptionType subscriptionTypes);

    Task<bool> RequestOrderBookSnapshotAsync(Symbol symbol);

    Task<bool> UnsubscribeAllAsync();
}
