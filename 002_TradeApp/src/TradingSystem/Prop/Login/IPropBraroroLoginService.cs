/*
 * Performs a login with credentials, application name, version and target environment; the
 * cancellation token is optional and defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Prop.Login.Data;
using TradeApp.Core.Enums;

namespace TradeApp.TradingSystem.Prop.Login;

internal interface IPropBraroroLoginService
{
    Task<LoginResponse> LoginAsync(
        string login,
        string password,
        string appName,
        string version,
        PropBraroroLoginEnvironment environment,
        CancellationToken cancellationToken = default);
}
