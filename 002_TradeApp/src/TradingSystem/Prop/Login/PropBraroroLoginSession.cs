using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// Process-lifetime holder of the validated Braroro Login response needed by downstream Prop services. Populated by
/// <see cref="PropBraroroAuthorizer"/> on a successful exchange.
/// </summary>
internal static class PropBraroroLoginSession
{
    /// <summary>
    /// Reads and writes are not synchronized. Set replaces the whole reference in one step.
    /// </summary>
    internal static LoginResponse? Current { get; private set; }

    internal static void Set(LoginResponse? response)
    {
        Current = response;
    }
}
