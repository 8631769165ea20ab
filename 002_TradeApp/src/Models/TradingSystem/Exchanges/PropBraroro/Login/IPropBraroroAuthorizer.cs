/*
 * Authorizes a login and password against a chosen Prop environment and returns an
 * AuthorizeResult.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.Authorization;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;

internal interface IPropBraroroAuthorizer
{
    Task<AuthorizeResult> AuthorizeAsync(string login, string password, PropBraroroLoginEnvironment environment);
}
