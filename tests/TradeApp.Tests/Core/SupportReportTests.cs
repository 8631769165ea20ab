using System.IO.Compression;
using TradeApp.Core;

namespace TradeApp.Tests.Core;

/// <summary>
/// The support report of the help menu: the layout, the hot keys and the newest logs of the
/// program's data folder, with a note of the version, in one archive.
/// </summary>
public sealed class SupportReportTests
{
    [Fact]
    public void TheReportHoldsTheLayoutAndTheNewestLogs()
    {
        File.WriteAllText(Path.Combine(ProgramCore.SavingManager.SettingsPath, "layout.db"), "layout");
        for (var day = 1; day <= 6; day++)
        {
            var log = Path.Combine(ProgramCore.SavingManager.LogsPath, $"log-2024010{day}.clef");
            File.WriteAllText(log, "{}");
            File.SetLastWriteTime(log, new DateTime(2024, 1, day));
        }

        var report = Path.Combine(Directory.CreateTempSubdirectory("core-report-").FullName, "report.zip");
        ProgramCore.ExportSupportReport(report);

        using var archive = ZipFile.OpenRead(report);
        var names = archive.Entries.Select(entry => entry.FullName).ToList();
        Assert.Contains("layout.db", names);
        Assert.Contains("report.txt", names);
        Assert.Equal(["log-20240102.clef", "log-20240103.clef", "log-20240104.clef", "log-20240105.clef", "log-20240106.clef"],
            names.Where(name => name.EndsWith(".clef", StringComparison.Ordinal)).Order());
        Directory.Delete(Path.GetDirectoryName(report)!, true);
    }
}
