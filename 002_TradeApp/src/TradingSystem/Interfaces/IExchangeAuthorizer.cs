/*
 * Issues and tracks a listen key for each authorizable connection: authorize, look up, refresh an
 * expired key, or remove one.
 */
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IExchangeAuthorizer{
    Task<IListenKey> AuthorizeAsync(IAuthorizable authorizableConnection);

    IListenKey? GetListenKey(IAuthorizable authorizableConnection);
    Task<IListenKey?> RefreshExpiredAsync(IListenKey expiredKey);
    void RemoveListenKey(IAuthorizable authorizableConnection);
}
