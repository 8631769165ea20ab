/*
 * Extension methods turn Coinbase trade records, in both the REST and the socket form, into Tick
 * values, and turn socket tickers into Ticker values. Price and quantity are scaled through the
 * Symbol the caller passes in.
 */
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;

internal static class CoinabseTradeMapper
{
    /// <summary>
    /// The raw size first goes through the symbol's contract value, and only then does
    /// GetLongQuantity turn it into a long. The price is converted directly, and
    /// CoinbaseEnumConverters maps the side.
    /// </summary>
    public static Tick ToTick(this REST.CoinbaseTrade coinbaseTrade, Symbol symbol)
        => new
        (
            symbol,
            symbol.GetLongPrice(coinbaseTrade.Price),
            symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(coinbaseTrade.Quantity, symbol.ContractValue)),
            coinbaseTrade.Timestamp,
            CoinbaseEnumConverters.ToOrderSide(coinbaseTrade.OrderSide));

    /// <summary>
    /// This overload repeats the REST mapping, because Socket.CoinbaseTrade is a distinct type with
    /// the same fields.
    /// </summary>
    public static Tick ToTick(this Socket.CoinbaseTrade coinbaseTrade, Symbol symbol)
        => new
        (
            symbol,
            symbol.GetLongPrice(coinbaseTrade.Price),
            symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(coinbaseTrade.Quantity, symbol.ContractValue)),
            coinbaseTrade.Timestamp,
            CoinbaseEnumConverters.ToOrderSide(coinbaseTrade.OrderSide));
    
    /// <summary>
    /// Convert WebSocket ticker to Ticker model
    /// </summary>
    public static Ticker ToTicker(this Socket.CoinbaseTicker coinbaseTicker, Symbol symbol)
    {
        // Missing inputs stay null. LastPrice is null when the last price is absent, and Turnover
        // is null when either the 24h volume or the last price is absent. Turnover multiplies the
        // unscaled values, so a volume of 10 at a price of 2500 gives 25000. Bid, ask and percent
        // change also pass through unscaled.
        return new Ticker(
            Symbol: symbol,
            LastPrice: coinbaseTicker.LastPrice.HasValue ? symbol.GetLongPrice(coinbaseTicker.LastPrice.Value) : null,
            Turnover: coinbaseTicker.Volume24H.HasValue && coinbaseTicker.LastPrice.HasValue
                ? coinbaseTicker.Volume24H.Value * coinbaseTicker.LastPrice.Value
                : null,
            PriceChangePercent: coinbaseTicker.PricePercentChange24H,
            BestBid: coinbaseTicker.BestBidPrice,
            BestAsk: coinbaseTicker.BestAskPrice,
            UpdateType: UpdateType.Delta
        );
    }
}
