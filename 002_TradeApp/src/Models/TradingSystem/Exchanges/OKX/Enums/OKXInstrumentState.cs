/*
 * OKX instrument trading states, with Unknown as the default zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

internal enum OKXInstrumentState
{
    Unknown,
    live,
    suspend,
    preopen,
    test
}
