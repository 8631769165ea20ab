using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;

namespace TradeApp.Tests.Core;

/// <summary>
/// The hourly configuration autosave (ProgramCore starts it with the profile's archive export) and
/// the clean-up of the Autosave folder when it stops.
/// </summary>
public sealed class ConfigurationAutosaveTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("core-autosave-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SavesWriteOneArchiveAMinuteAndStoppingKeepsTodayAndTheLastOfYesterday()
    {
        var profiles = new CryptoProfileContext(_root);
        var settings = profiles.Select("trader@example.com", AppAuthorizationServerType.Prod).SettingsPath;
        Directory.CreateDirectory(settings);
        foreach (var file in new[] { "layout.db", "general_config.db", "hotkeys.db" })
            File.WriteAllText(Path.Combine(settings, file), file);
        var files = new CryptoProfileFileOperations(profiles, (_, exception) => Assert.Null(exception));
        var saves = 0;
        var autosave = new ConfigurationAutosave(settings, ".tac", () => true, path => { saves++; files.ExportConfiguration(path); }, exception => throw exception);
        var now = new DateTime(2024, 3, 11, 9, 0, 0);

        autosave.Save(now.AddDays(-2));
        autosave.Save(now.AddDays(-1).AddHours(1));
        autosave.Save(now.AddDays(-1).AddHours(2));
        autosave.Save(now);
        autosave.Save(now.AddSeconds(30));
        Assert.Equal(4, saves);

        File.WriteAllText(Path.Combine(autosave.DirectoryPath, "mine.tac"), "kept");
        autosave.StopAndCleanup(now.AddHours(1));
        autosave.Save(now.AddHours(2));

        Assert.Equal(["autosave_20240310_1100.tac", "autosave_20240311_0900.tac", "mine.tac"],
            Directory.GetFiles(autosave.DirectoryPath).Select(Path.GetFileName).Order());
        Assert.Equal(4, saves);
    }

    [Fact]
    public void ADisabledOrFailedSaveLeavesNoArchive()
    {
        var errors = new List<Exception>();
        var enabled = false;
        var autosave = new ConfigurationAutosave(_root, ".tac", () => enabled,
            path => { File.WriteAllText(path, "part"); throw new IOException("disk full"); }, errors.Add);

        autosave.Save(DateTime.Now);
        Assert.False(Directory.Exists(autosave.DirectoryPath));

        enabled = true;
        autosave.Save(DateTime.Now);
        Assert.Empty(Directory.GetFiles(autosave.DirectoryPath));
        Assert.IsType<IOException>(Assert.Single(errors));
    }
}
