using Braroro.Enums;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Bitget.BraroroLink;

/// <summary>Стратегические ордера Bitget спота.</summary>
internal sealed class BitgetBraroroSpotStrategicOrderHandler(StrategicOrderHandler mainHandler)
    : BitgetSpotStrategicOrderHandler(mainHandler, ExchangeType.BitgetBraroro);
