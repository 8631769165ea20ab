using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;

namespace TradeApp.Tests.Core;

/// <summary>
/// Saving the configuration of a Crypto profile to an archive, and the operations the restarted
/// program applies to the profile's settings before it opens them.
/// </summary>
public sealed class ConfigurationArchiveTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("core-config-").FullName;
    private readonly CryptoProfileFileOperations _files;
    private readonly string _settings;

    public ConfigurationArchiveTests()
    {
        var profiles = new CryptoProfileContext(_root);
        _settings = profiles.Select("trader@example.com", AppAuthorizationServerType.Prod).SettingsPath;
        Directory.CreateDirectory(_settings);
        _files = new CryptoProfileFileOperations(profiles, (_, exception) => Assert.Null(exception));
    }

    public void Dispose() => Directory.Delete(_root, true);

    private void Write(string file, string text) => File.WriteAllText(Path.Combine(_settings, file), text);

    private string Read(string file) => File.ReadAllText(Path.Combine(_settings, file));

    [Fact]
    public void ASavedConfigurationIsLoadedBackOnRestart()
    {
        Write("layout.db", "layout 1");
        Write("general_config.db", "general 1");
        Write("hotkeys.db", "hotkeys 1");
        var archive = Path.Combine(_root, "saved.tac");
        _files.ExportConfiguration(archive);

        Write("layout.db", "layout 2");
        Write("general_config.db", "general 2");
        Write("hotkeys.db", "hotkeys 2");
        Write("layout.db-wal", "stale log");
        var operation = CryptoProfileOperation.Parse(["/layout_path:::" + archive])!;
        _files.ApplyStartupOperation(operation);

        Assert.Equal("layout 1", Read("layout.db"));
        Assert.Equal("general 1", Read("general_config.db"));
        Assert.Equal("hotkeys 1", Read("hotkeys.db"));
        Assert.False(File.Exists(Path.Combine(_settings, "layout.db-wal")));
    }

    [Fact]
    public void ResetDropsOnlyTheLayoutAndTradingViewTakesItsLayout()
    {
        Write("layout.db", "layout");
        Write("general_config.db", "general");
        _files.ApplyStartupOperation(CryptoProfileOperation.Parse(["/layout_reset:::true:::login:::secret"])!);

        Assert.False(File.Exists(Path.Combine(_settings, "layout.db")));
        Assert.Equal("general", Read("general_config.db"));

        Write("layoutTV.db", "tv layout");
        _files.ApplyStartupOperation(CryptoProfileOperation.Parse(["/tv_layout_path:::" + Path.Combine(_settings, "layoutTV.db")])!);
        Assert.Equal("tv layout", Read("layout.db"));
        Assert.Equal("tv layout", Read("layoutTV.db"));
    }
}
