using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dock.Model.Core;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.Windows;

/// <summary>The workspace (job 4): the start window, its tabs and tab groups, as MainWindow's menu drives them.</summary>
public sealed class WorkspaceTests
{
    [AvaloniaFact]
    public async Task TheStartWindowOpensWithOneTabAndTakesANewTabAndAGroup()
    {
        await HeadlessSetup.SignInAsync();
        using var log = new ViewLog();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var factory = ProgramCore.DockingManager.GetFactory();
        var tabs = factory.GetActiveTabDocumentDock(window)!;
        Assert.Single(tabs.VisibleDockables!);

        factory.AddNewTab(tabs);
        ProgramCore.DockingManager.OpenGroupTab(window);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(3, tabs.VisibleDockables!.Count);
        Assert.IsType<TabGroupViewModel>(tabs.VisibleDockables[2]);
        log.AssertNone();
        (window.Host as Window)?.Close();
    }
}
