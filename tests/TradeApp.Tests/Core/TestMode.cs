using System.Runtime.CompilerServices;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Mocks;
using TradeApp.Core.Product;

namespace TradeApp.Tests.Core;

/// <summary>
/// Set before any test runs: ProgramCore's own test switch, so a test that reaches ProgramCore
/// (its logger, for one) does not start the terminal; the product the build names (its
/// product.manifest.json), as the start loads it; and a data folder of the tests' own
/// (XDG_DATA_HOME), so the program's data folder (SavingManager) is never the user's, with a
/// Crypto account signed in there.
/// </summary>
internal static class TestMode
{
#pragma warning disable CA2255 // both must be set before ProgramCore's static constructor and SavingManager run
    [ModuleInitializer]
    internal static void Set()
    {
        ProgramCoreTestSwitch.IsTestMode = true;
        if (!ProductContext.IsInitialized)
            ProductContext.Initialize();
        var data = Directory.CreateTempSubdirectory("tradeapp-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(data, true); }
            catch (IOException) { }
        };
        ProgramCore.SavingManager.CryptoProfile.Select("tests@example.com", AppAuthorizationServerType.Prod);
    }
#pragma warning restore CA2255
}
