using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls;
using TradeApp.Controls.MainWindow;
using TradeApp.Core;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>The help menu's About window (job 28), as the main window header's help menu opens it: the program's version and its header.</summary>
public sealed class AboutWindowTests
{
    [AvaloniaFact]
    public async Task TheHelpMenusAboutItemOpensTheAboutWindowWithTheProgramsVersion()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var host = (MainWindow)window.Host!;
        Dispatcher.UIThread.RunJobs();
        var header = host.GetVisualDescendants().OfType<HeaderPanel>().Single();
        using var log = new ViewLog();

        HeadlessSetup.Click(header.AboutButton);
        var help = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
        HeadlessSetup.Click(help.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == "AboutMenuItem").MainBtn);
        // The header sends the request through the docking manager's message loop, which posts the dialog.
        var about = await HeadlessSetup.UntilAsync(() => host.OwnedWindows.OfType<AboutWindow>().FirstOrDefault());

        Assert.Contains(about.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == $"TradeApp {ProgramCore.Version}");
        about.Close();
        log.AssertNone();
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }
}
