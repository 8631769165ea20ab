/*
 * Builds a GateIoOrderBookUpdate from spot and futures order book socket messages. It copies the
 * first and last update ids and treats a null IsSnapshot as false. Bids and asks both go through
 * ConvertOrderBookEntry with a size multiplier, which is 1 for spot and the symbol's contract
 * value for futures.
 */
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;

internal static class GateOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this GateIoSpotOrderBookMessage gateOrderbook, Symbol symbol)
    {
        return new GateIoOrderBookUpdate
        {
            FirstUpdateId = gateOrderbook.FirstUpdateId,
            LastUpdateId = gateOrderbook.LastUpdateId,
            IsSnapshot = gateOrderbook.IsSnapshot == true,
            Bids = GateIo.REST.GateIoOrderBookEntry.ConvertOrderBookEntry(symbol, gateOrderbook.Bids, 1),
            Asks = GateIo.REST.GateIoOrderBookEntry.ConvertOrderBookEntry(symbol, gateOrderbook.Asks, 1),
        };
    }

    /// <summary>
    /// The symbol's ContractValue is passed as the multiplier. When it is null,
    /// GetValueOrDefault(1) makes the futures entries convert the same way as spot entries.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(this GateIoFuturesOrderBookMessage gateOrderbook, Symbol symbol)
    {
        return new GateIoOrderBookUpdate
        {
            FirstUpdateId = gateOrderbook.FirstUpdateId,
            LastUpdateId = gateOrderbook.LastUpdateId,
            IsSnapshot = gateOrderbook.IsSnapshot == true,
            Bids = GateIo.REST.GateIoOrderBookEntry.ConvertOrderBookEntry(symbol,
                gateOrderbook.Bids,
                symbol.ContractValue.GetValueOrDefault(1)),
            Asks = GateIo.REST.GateIoOrderBookEntry.ConvertOrderBookEntry(symbol, 
                gateOrderbook.Asks,
                symbol.ContractValue.GetValueOrDefault(1)),
        };
    }
}
