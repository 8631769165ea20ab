/*
 * Holds the current infrastructure connection state, which is null until Set runs; volatile access
 * lets any thread see the latest assigned instance.
 */
using System.Threading;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal static class PropInfrastructureContext
{
    private static PropInfrastructureConnectionState? _current;

    internal static PropInfrastructureConnectionState? Current => Volatile.Read(ref _current);

    internal static void Set(PropInfrastructureConnectionState state) => Volatile.Write(ref _current, state);
}
