using Braroro.Enums;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;

/// <summary>
/// Spot order handler for the BinanceBraroro exchange type, with Binance spot behaviour.
/// </summary>
internal sealed class BinanceBraroroSpotStrategicOrderHandler : BinanceSpotStrategicOrderHandler
{
    public BinanceBraroroSpotStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.BinanceBraroro)
    {
    }
}
