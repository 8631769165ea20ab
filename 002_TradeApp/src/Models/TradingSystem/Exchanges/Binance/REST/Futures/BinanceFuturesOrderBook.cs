#nullable enable
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Represents an order book.
/// </summary>
[DataContract]
internal sealed record BinanceFuturesOrderBook : BinanceOrderBook;
