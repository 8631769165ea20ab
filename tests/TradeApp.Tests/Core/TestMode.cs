using System.Runtime.CompilerServices;
using TradeApp.Core.Mocks;

namespace TradeApp.Tests.Core;

/// <summary>
/// ProgramCore's own test switch, set before any test runs: a test that reaches ProgramCore (its
/// logger, for one) does not start the terminal.
/// </summary>
internal static class TestMode
{
#pragma warning disable CA2255 // the switch must be set before ProgramCore's static constructor runs
    [ModuleInitializer]
    internal static void Set() => ProgramCoreTestSwitch.IsTestMode = true;
#pragma warning restore CA2255
}
