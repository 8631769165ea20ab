namespace TradeApp.TradingSystem.Exchanges.Binance;

/// <summary>
/// Outcome of initializing the Binance exchange: whether initialization succeeded and whether trading is allowed.
/// </summary>
internal sealed record BinanceInitializationResult (bool Result, bool CanTrade);
