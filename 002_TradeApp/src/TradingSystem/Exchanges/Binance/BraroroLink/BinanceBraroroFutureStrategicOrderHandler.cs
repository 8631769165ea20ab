using Newtonsoft.Json;
using System.Net.Http;
using TradeApp.Core.Interfaces;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;

/// <summary>
/// Futures order handler that only swaps the exchange type to BinanceBraroro and keeps the Binance
/// futures behaviour.
/// </summary>
internal sealed class BinanceBraroroFutureStrategicOrderHandler : BinanceFutureStrategicOrderHandler
{
    public BinanceBraroroFutureStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.BinanceBraroro)
    {
    }

}
