/*
 * Authorization contract with listen-key creation and pinging, plus an activity flag.
 */
namespace TradeApp.TradingSystem.Interfaces;

internal interface IAuthorizable
{
bool IsActive { get; }

Task<bool>
PingListenKeyAsync(string listenKey);

Task<string?>
CreateListenKeyAsync();

Task<bool> AuthorizeAsync();
}
