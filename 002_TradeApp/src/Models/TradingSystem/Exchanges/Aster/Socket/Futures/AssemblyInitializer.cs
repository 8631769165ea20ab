using System.Runtime.CompilerServices;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;

/// <summary>
/// The socket message constructors call this before touching their fields, so the assembly's
/// module initializer has run before the first message is built.
/// </summary>
internal static class AssemblyInitializer
{
    internal static void EnsureInitialized() =>
        RuntimeHelpers.RunModuleConstructor(typeof(AssemblyInitializer).Module.ModuleHandle);
}
