using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>The help menu's About window (job 28): the program's version and its header.</summary>
public sealed class AboutWindowTests
{
    [AvaloniaFact]
    public async Task TheAboutWindowShowsTheProgramsVersion()
    {
        await HeadlessSetup.SignInAsync();
        using var log = new ViewLog();
        var window = new AboutWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == $"TradeApp {ProgramCore.Version}");
        window.Close();
        log.AssertNone();
    }
}
