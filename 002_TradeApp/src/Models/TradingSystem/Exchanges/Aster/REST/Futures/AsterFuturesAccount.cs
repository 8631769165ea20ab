using System;
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

/// <summary>
/// Aster Futures Account
/// <see href="https://developer.aster.com/docs/rest-api/account/#check-api-trading-commission-rate-user_data"/>
/// </summary>
internal sealed record AsterFuturesAccount
{
    /// <summary>
    /// Can_Trade
    /// </summary>
    [DataMember(Name = "canTrade")]
    public bool CanTrade { get; set; }

    /// <summary>
    /// Assets
    /// </summary>
    [DataMember(Name = "assets")]
    public AsterFuturesAsset[] Assets { get; set; } = Array.Empty<AsterFuturesAsset>();

    /// <summary>
    /// All of positions of current user. Polling position information when a position is open. Only symbol that is traded in the past is shown.
    /// </summary>
    [DataMember(Name = "positions")]
    public AsterFuturesPosition[] Positions { get; set; } = Array.Empty<AsterFuturesPosition>();

}
