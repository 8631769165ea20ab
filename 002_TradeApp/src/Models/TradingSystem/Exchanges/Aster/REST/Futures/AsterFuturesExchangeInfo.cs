using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

/// <summary>
/// Aster Futures Exchange Info
/// <see href="https://developer.aster.com/docs/rest-api/market-data/#exchange-information-market_data"/>
/// </summary>
internal sealed record AsterFuturesExchangeInfo
{
    /// <summary>
    /// Symbols
    /// </summary>
    [DataMember(Name = "symbols")]
    public AsterFuturesSymbol[] Symbols { get; set; } = Array.Empty<AsterFuturesSymbol>();
}
