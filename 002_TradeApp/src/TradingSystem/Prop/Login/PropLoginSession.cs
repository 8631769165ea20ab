/*
 * Holds the current login response as process-wide static state; null means none is set.
 */
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal static class PropLoginSession
    {
        internal static LoginResponse? Current { get; private set; }

        internal static void Set(LoginResponse? response)
        {
            Current = response;
        }
    }
}
