/*
 * Authorizes a login and password against a chosen login environment, returning the result
 * asynchronously.
 */
using System.Threading.Tasks;
using TradeApp.Models.Authorization;
using TradeApp.Core.Enums;

namespace TradeApp.TradingSystem.Prop.Login;

interface IPropBraroroAuthorizer
{
    Task<AuthorizeResult> AuthorizeAsync(string login, string password,
        PropBraroroLoginEnvironment environment);
}
