using System.Runtime.CompilerServices;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Mocks;
using TradeApp.Core.Product;

namespace TradeApp.Tests.TradingSystem;

/// <summary>
/// ProgramCore and TradingCore start for real on first use once an Avalonia application exists
/// (the headless one does): before any test runs, both are put in the test mode their switches
/// offer, with the product read from the program's own manifest and an empty configuration.
/// </summary>
internal static class TestModeSetup
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        ProgramCoreTestSwitch.IsTestMode = true;
        TradingCoreTestSwitch.IsTestMode = true;
        if (!ProductContext.IsInitialized)
            ProductContext.Initialize();
        ProgramCore.ConfigureForTesting(ProgramCore.LogManager, ProgramCore.BusService, ProgramCore.Notifier, new ConfigManager());
    }
}
