/*
 * OKX instrument categories, with Unknown as the default zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

public enum OKXInstrumentType
{
    Unknown,
    SPOT,
    MARGIN,
    SWAP,
    FUTURES,
    OPTION,
    CONTRACTS,
}
