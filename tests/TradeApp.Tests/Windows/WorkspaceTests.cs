using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls.MainWindow;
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
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        // The host is the program's main window with its own markup (the dock it shows the layout in).
        var host = Assert.IsType<MainWindow>(window.Host);
        Assert.Same(window.Layout, host.MainDock.Layout);
        // Its tab strip carries the window's menu and header panels.
        Assert.Single(host.GetVisualDescendants().OfType<MenuPanel>());
        Assert.Single(host.GetVisualDescendants().OfType<HeaderPanel>());
        var factory = ProgramCore.DockingManager.GetFactory();
        var tabs = factory.GetActiveTabDocumentDock(window)!;
        Assert.Single(tabs.VisibleDockables!);

        factory.AddNewTab(tabs);
        ProgramCore.DockingManager.OpenGroupTab(window);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(3, tabs.VisibleDockables!.Count);
        Assert.IsType<TabGroupViewModel>(tabs.VisibleDockables[2]);
        (window.Host as Window)?.Close();
    }

    [AvaloniaFact]
    public async Task ADomAndAChartSavedWithTheLayoutComeBackAtTheNextStart()
    {
        await HeadlessSetup.SignInAsync();
        var manager = ProgramCore.DockingManager;
        var window = manager.CreateStartWindow()!;
        manager.OpenDom(window);
        manager.OpenChartNew(window);
        Dispatcher.UIThread.RunJobs();

        // Closing the terminal saves the layout (MainWindow.CloseApp); the next start loads it.
        manager.GetFactory().SaveToDB(false, true);
        var restored = new DockFactory().LoadFromDB(null)!;

        var documents = restored.Layout!.VisibleDockables!.OfType<IDock>().SelectMany(Flatten).ToList();
        Assert.Single(documents.OfType<DomViewModel>());
        Assert.Single(documents.OfType<ChartViewModelNew>());
        (window.Host as Window)?.Close();
        (restored.Host as Window)?.Close();
    }

    [AvaloniaFact]
    public async Task TheTabStripsPlusAddsATab()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var host = (MainWindow)window.Host!;
        Dispatcher.UIThread.RunJobs();
        var tabs = ProgramCore.DockingManager.GetFactory().GetActiveTabDocumentDock(window)!;
        var count = tabs.VisibleDockables!.Count;

        // The docking library's "+" beside the tabs runs the tab dock's CreateDocument.
        HeadlessSetup.Click(host.GetVisualDescendants().OfType<Button>().Single(button => button.Command == tabs.CreateDocument));

        Assert.Equal(count + 1, tabs.VisibleDockables.Count);
        Assert.IsType<TabDocumentViewModel>(tabs.VisibleDockables[^1]);
        host.Close();
    }

    private static IEnumerable<IDockable> Flatten(IDockable dockable)
        => dockable is IDock { VisibleDockables: { } children } ? children.SelectMany(Flatten).Prepend(dockable) : [dockable];
}
