namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

/// <summary>
/// RiskTier
/// </summary>
internal interface IKucoinFuturesRiskTier
{
    /// <summary>
    /// Currency symbol
    /// </summary>
    string Symbol { get; set; }
    
    /// <summary>Notional Value (margin tier)</summary>
    decimal RiskLimitValue { get; set; }

    /// <summary>Maximum leverage for given risk limit level</summary>
    decimal MaxLeverage { get; set; }
}
