/*
 * Logs in to a chosen Prop environment with credentials, application name and version, returning a
 * LoginResponse; the cancellation token may be omitted.
 */
using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login;

internal interface IPropLoginService
{
    Task<LoginResponse> LoginAsync(
        string login,
        string password,
        string appName,
        string version,
        PropLoginEnvironment environment,
        CancellationToken cancellationToken = default);
}
