/*
 * Holds process-wide, replaceable references to the current connection state and to optional
 * instrument and account sources. They are written and read with volatile access, so other threads
 * see the published values.
 */
using System.Threading;
using TradeApp.TradingSystem.Prop.Accounts;
using TradeApp.TradingSystem.Prop.Instruments;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal static class PropBraroroInfrastructureContext
{
    private static PropBraroroInfrastructureConnectionState? currentState;
    private static IPropBraroroInstrumentSource? instrumentSource;
    private static IPropAccountSource? accountSource;

    internal static PropBraroroInfrastructureConnectionState? Current => Volatile.Read(ref currentState);

    internal static IPropBraroroInstrumentSource? InstrumentSource => Volatile.Read(ref instrumentSource);

    internal static IPropAccountSource? AccountSource => Volatile.Read(ref accountSource);

    /// <summary>
    /// Every call replaces all three references, so omitting a source clears any earlier one. The
    /// sources are written before the state, so a thread that reads the new Current sees sources at
    /// least that new.
    /// </summary>
    internal static void Set(
        PropBraroroInfrastructureConnectionState state,
        IPropBraroroInstrumentSource? instrumentSource = null,
        IPropAccountSource? accountSource = null)
    {
        Volatile.Write(ref PropBraroroInfrastructureContext.accountSource, accountSource);
        Volatile.Write(ref PropBraroroInfrastructureContext.instrumentSource, instrumentSource);
        Volatile.Write(ref currentState, state);
    }
}
