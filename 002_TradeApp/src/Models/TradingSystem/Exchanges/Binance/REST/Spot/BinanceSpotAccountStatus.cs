/*
 * An empty sealed record with no properties, so every instance holds no data.
 */
using Braroro.JSON;

#pragma warning disable CA1056
#pragma warning disable CA1819

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

internal sealed record BinanceSpotAccountStatus
{
    public BinanceSpotAccountStatus()
    {
    }
}
