/*
 * Logs in with credentials, an application name and a version for a Prop environment and yields a
 * LoginResponse; the cancellation token is optional.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;

internal interface IPropBraroroLoginService
{
    Task<LoginResponse> LoginAsync(string login, string password, string appName, string version,
        PropBraroroLoginEnvironment environment, CancellationToken cancellationToken = default);
}
