namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
/// <summary>
/// The names are lowercase, post_only with an underscore, matching the exchange strings; Unknown is
/// 0.
/// </summary>
enum BitgetTimeInForce
{
    Unknown = 0,
    gtc = 1, //normal limit order, defaulted: Keep open until fully executed.
    ioc = 2, //Immediate execution and cancellation of any unfilled portion.
    fok = 3, //Order fills immediately in full; otherwise, it is canceled.
    post_only = 4, //Order will only be placed if it adds liquidity, otherwise canceled.
}
