using Braroro.Enums;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Bitget.BraroroLink;

/// <summary>Стратегические ордера Bitget (фьючерсы).</summary>
internal sealed class BitgetBraroroFutureStrategicOrderHandler(StrategicOrderHandler mainHandler)
    : BitgetFutureStrategicOrderHandler(mainHandler, ExchangeType.BitgetBraroro);
