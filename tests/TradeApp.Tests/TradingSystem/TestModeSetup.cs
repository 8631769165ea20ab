using System.Reflection;
using System.Runtime.CompilerServices;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Mocks;
using TradeApp.Core.Product;
using TradeApp.Core.SoundNotifications;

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

    /// <summary>
    /// The clock and the notification provider that ProgramCore's services start makes, for tests
    /// of connections (on the UI thread: the clock ticks on a dispatcher timer).
    /// </summary>
    internal static void StartUserServices()
    {
        const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
        lock (typeof(TestModeSetup))
        {
            if (ProgramCore.Clock is null)
                Set(nameof(ProgramCore.Clock), new Clock());
            if (ProgramCore.NotificationProvider is null)
                Set(nameof(ProgramCore.NotificationProvider), new NotificationProvider());
        }

        static void Set(string name, object value) => typeof(ProgramCore).GetProperty(name, flags)!.SetValue(null, value);
    }
}
