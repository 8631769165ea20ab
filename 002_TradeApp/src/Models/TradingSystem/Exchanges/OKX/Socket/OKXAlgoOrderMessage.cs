/*
 * Socket algo order update that reuses every field of the REST algo order model.
 */
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXAlgoOrderMessage : OKXAlgoOrder
{
}
