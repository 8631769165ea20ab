using System.IO.Compression;
using Avalonia.Headless.XUnit;
using TradeApp.Core;
using TradeApp.Tests.Windows;

namespace TradeApp.Tests.Core;

/// <summary>
/// The support report of the help menu: the layout, the hot keys and the newest logs of the
/// program's data folder, with a note of the version, in one archive.
/// </summary>
public sealed class SupportReportTests
{
    [AvaloniaFact]
    public async Task TheReportHoldsTheLayoutAndTheNewestLogs()
    {
        await HeadlessSetup.SignInAsync();
        File.WriteAllText(Path.Combine(ProgramCore.SavingManager.SettingsPath, "layout.db"), "layout");
        for (var day = 1; day <= 6; day++)
        {
            var log = Path.Combine(ProgramCore.SavingManager.LogsPath, $"log-2024010{day}.clef");
            File.WriteAllText(log, "{}");
            File.SetLastWriteTime(log, new DateTime(2024, 1, day));
        }

        var report = Path.Combine(Directory.CreateTempSubdirectory("core-report-").FullName, "report.zip");
        ProgramCore.ExportSupportReport(report);
        // The text stood in for the session's layout.db, which later saves of the layout must find a database.
        HeadlessSetup.ForgetSavedLayout();

        using var archive = ZipFile.OpenRead(report);
        var names = archive.Entries.Select(entry => entry.FullName).ToList();
        Assert.Contains("layout.db", names);
        Assert.Contains("report.txt", names);
        // The five newest logs: the session's own and the newest of these.
        var logs = names.Where(name => name.EndsWith(".clef", StringComparison.Ordinal)).ToList();
        Assert.Equal(5, logs.Count);
        Assert.Contains("log-20240106.clef", logs);
        Assert.DoesNotContain("log-20240101.clef", logs);
        Directory.Delete(Path.GetDirectoryName(report)!, true);
    }
}
