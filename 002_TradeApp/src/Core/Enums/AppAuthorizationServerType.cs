/*
 * Selects which authorization server environment the app works against.
 */
namespace TradeApp.Core.Enums
{
    internal enum AppAuthorizationServerType
    {
        Prod,
        Stage,
        DevTest,
        Sandbox
    }
}
