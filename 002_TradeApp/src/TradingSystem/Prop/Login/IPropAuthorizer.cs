/*
 * Authorizes a login and password against a chosen Prop environment and asynchronously returns an
 * AuthorizeResult.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.Authorization;

namespace TradeApp.TradingSystem.Prop.Login;

internal interface IPropAuthorizer
{
    Task<AuthorizeResult> AuthorizeAsync(string login, string password, PropLoginEnvironment environment);
}
