using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.TCL;

namespace TradeApp.Tests.Core;

/// <summary>
/// The arguments Program.Main hands to TCL.Interpreter when the terminal restarts itself, and
/// the configuration operation they leave for the start.
/// </summary>
public sealed class CommandLineInterpreterTests : IDisposable
{
    private readonly string _settings = Directory.CreateTempSubdirectory("core-cmd-").FullName;

    public void Dispose()
    {
        // Program's restart state is static; Dispose resets it and consumes any pending operation
        // before deleting the folder.
        Program.ClearRestored();
        Program.IsRestarted = false;
        Program.ApplyStartupOperation(_settings);
        Directory.Delete(_settings, true);
    }

    [Fact]
    public void ANewConfigurationRestartKeepsTheSignInAndDropsTheLayoutOnce()
    {
        var layout = Path.Combine(_settings, "layout.db");
        File.WriteAllText(layout, "layout");
        File.WriteAllText(Path.Combine(_settings, "general_config.db"), "general");

        // As the configuration settings ask for it, with RestartApplication's own process id.
        Interpreter.Apply(["/layout_reset:::True:::trader@example.com:::c2VjcmV0", "/restart:::" + Environment.ProcessId]);

        Assert.True(Program.IsRestarted);
        Assert.Equal((true, "trader@example.com", "c2VjcmV0"), (Program.RestoredIsAutologin, Program.RestoredLogin, Program.RestoredPassword));
        // The reset deletes only layout.db and keeps general_config.db.
        Program.ApplyStartupOperation(_settings);
        Assert.False(File.Exists(layout));
        Assert.True(File.Exists(Path.Combine(_settings, "general_config.db")));

        // The operation runs once; a later layout survives the next start.
        File.WriteAllText(layout, "new layout");
        Program.ApplyStartupOperation(_settings);
        Assert.True(File.Exists(layout));
    }

    [Fact]
    public void AnOperationBoundToAnotherAccountWaitsForThatAccount()
    {
        var profiles = new CryptoProfileContext(_settings);
        var mine = profiles.GetPaths("trader@example.com", AppAuthorizationServerType.Prod);
        var other = profiles.GetPaths("other@example.com", AppAuthorizationServerType.Prod);
        File.WriteAllText(Path.Combine(_settings, "layoutTV.db"), "tv layout");

        // BindToProfile ties the operation to the other account's paths.
        Interpreter.Apply([.. CryptoProfileOperation.BindToProfile(["/tv_layout_path:::" + Path.Combine(_settings, "layoutTV.db")], other)]);

        Assert.True(Program.UseTradingViewChartsAfterRestart);
        // Another account's pending operation gives null here.
        Assert.Null(Program.GetCryptoStartupOperation(mine));
        Assert.Equal(CryptoProfileOperationKind.TradingView, Program.GetCryptoStartupOperation(other)!.Kind);
        Program.UseTradingViewChartsAfterRestart = false;
    }
}
