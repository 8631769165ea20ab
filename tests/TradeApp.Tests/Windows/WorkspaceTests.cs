using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using TradeApp.Controls;
using TradeApp.Controls.Docking;
using TradeApp.Controls.MainWindow;
using TradeApp.Windows;
using Dock.Model.Core;
using Avalonia.Platform;
using Serilog;
using Serilog.Events;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Product;
using TradeApp.Core.Docking;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.TCL;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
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
        // The host's dock shows the very layout object the window owns, not a copy.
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

        // One start tab, plus the new tab and the group tab, gives 3, with the group tab last.
        Assert.Equal(3, tabs.VisibleDockables!.Count);
        Assert.IsType<TabGroupViewModel>(tabs.VisibleDockables[2]);
        // The docking manager is shared, so every test removes the windows it made.
        factory.RemoveWindow(window);
    }

    [AvaloniaFact]
    public async Task ADomAndAChartSavedWithTheLayoutComeBackAtTheNextStart()
    {
        await HeadlessSetup.SignInAsync();
        // Cleared before and after, so no earlier save can supply the DOM and chart and this save
        // does not reach later tests.
        HeadlessSetup.ForgetSavedLayout();
        var manager = ProgramCore.DockingManager;
        var window = manager.CreateStartWindow()!;
        manager.OpenDom(window);
        manager.OpenChartNew(window);
        Dispatcher.UIThread.RunJobs();

        // Closing the terminal saves the layout (MainWindow.CloseApp); the next start loads it.
        var factory = manager.GetFactory();
        factory.SaveToDB(false, true);
        // A fresh factory loads the saved layout as the next start would.
        var restored = new DockFactory();
        restored.LoadFromDB(null);

        var documents = restored.MainLayout!.Windows!.SelectMany(x => DockFactory.FindAllWindowDocuments(x.Layout)).ToList();
        Assert.Contains(documents, x => x is DomViewModel);
        Assert.Contains(documents, x => x is ChartViewModelNew);
        // Copied first, so removing windows does not change the sequence being walked.
        foreach (var host in restored.MainLayout.Windows.ToList())
            restored.RemoveWindow(host);
        factory.RemoveWindow(window);
        HeadlessSetup.ForgetSavedLayout();
    }

    /// <summary>The main window as the user resized it comes back at that size at the next start.</summary>
    [AvaloniaFact]
    public async Task TheStartWindowsSizeComesBackAtTheNextStart()
    {
        await HeadlessSetup.SignInAsync();
        HeadlessSetup.ForgetSavedLayout();
        var manager = ProgramCore.DockingManager;
        var window = manager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        // The user drags the window's edge: the platform reports the new size (IWindowImpl.Resize, internal to Avalonia).
        var platform = ((Window)window.Host!).PlatformImpl!;
        // The User reason marks this as a resize made by the user, as an edge drag would be.
        typeof(IWindowImpl).GetMethod("Resize")!.Invoke(platform, [new Size(1200, 700), WindowResizeReason.User]);
        Dispatcher.UIThread.RunJobs();

        var factory = manager.GetFactory();
        factory.SaveToDB(false, true);
        var restored = new DockFactory();
        restored.LoadFromDB(null);

        // The restored window must keep width 1200 and height 700.
        Assert.Contains(restored.MainLayout!.Windows!, x => (x.Width, x.Height) == (1200, 700));
        foreach (var host in restored.MainLayout.Windows.ToList())
            restored.RemoveWindow(host);
        factory.RemoveWindow(window);
        HeadlessSetup.ForgetSavedLayout();
    }

    /// <summary>A configuration loaded from the settings restarts with its archive as the layout
    /// argument: the start imports it (Crypto after the sign-in, Prop before the settings are read)
    /// and opens its layout, and logs no error.</summary>
    [AvaloniaFact]
    public async Task ALoadedConfigurationOpensItsLayoutWithoutAnError()
    {
        await HeadlessSetup.SignInAsync();
        var manager = ProgramCore.DockingManager;
        var factory = manager.GetFactory();
        var product = ProductContext.Current;
        var logger = Log.Logger;
        List<string> errors = [];
        // The filter records every message at Error or above and returns false, so nothing is
        // written and only the messages are collected.
        Log.Logger = new LoggerConfiguration().Filter.ByIncludingOnly(x =>
        {
            if (x.Level >= LogEventLevel.Error)
                errors.Add(x.MessageTemplate.Text);
            return false;
        }).CreateLogger();
        try
        {
            // Each product makes the whole round trip from its own cleared layout.
            foreach (var id in new[] { ProductCatalog.CryptoProductId, ProductCatalog.PropProductId })
            {
                HeadlessSetup.ForgetSavedLayout();
                var window = manager.CreateStartWindow()!;
                manager.OpenDom(window);
                Dispatcher.UIThread.RunJobs();
                factory.SaveToDB(true, true);
                factory.RemoveWindow(window);
                // The product saves and imports its archive; the windows open in the Crypto product
                // (the Prop one's need its exchange, which these tests do not start).
                ProductContext.InitializeForTests(ProductCatalog.GetProfile(id));
                // Each archive goes into a new temporary folder, so the two products' files never
                // share a path.
                var archive = Path.Combine(Directory.CreateTempSubdirectory("configuration-").FullName, "saved" + ConfigurationFile.Extension);
                ConfigurationFile.SaveConfiguration(archive);
                // Cleared after the archive is saved, so the DOM found later can only come from
                // importing it.
                HeadlessSetup.ForgetSavedLayout();

                // Passes the archive as the layout argument a restart would receive.
                Interpreter.Apply(["/layout_path:::" + archive]);
                if (ProductContext.Current.IsCrypto)
                    Program.ApplyCryptoStartupOperation();
                else
                    Program.ApplyStartupOperation(ProgramCore.SavingManager.SettingsPath);
                // The product in use at the start is restored before the window opens, as the
                // comment above requires.
                ProductContext.InitializeForTests(product);
                // Windows that exist before the start are noted, so only the new ones are checked
                // and removed.
                var before = factory.MainLayout!.Windows!.ToList();
                manager.CreateStartWindow();
                var started = factory.MainLayout.Windows!.Except(before).ToList();

                Assert.Contains(started.SelectMany(x => DockFactory.FindAllWindowDocuments(x.Layout)), x => x is DomViewModel);
                foreach (var opened in started)
                    factory.RemoveWindow(opened);
            }
            // Checked after both products, so an error from either one fails the test.
            Assert.Empty(errors);
        }
        finally
        {
            Log.Logger = logger;
            ProductContext.InitializeForTests(product);
            // Cleared so later starts in other tests do not import this archive.
            Program.StartupLayoutPath = null;
            HeadlessSetup.ForgetSavedLayout();
        }
    }

    /// <summary>A connection added in the session takes its exchange's market data place in a tab
    /// group's picker, which then lists that exchange's groups.</summary>
    [AvaloniaFact]
    public async Task ATabGroupsPickerTakesAConnectionAddedInTheSession()
    {
        await HeadlessSetup.SignInAsync();
        await StandInExchange.StartAsync();
        var manager = ProgramCore.DockingManager;
        var window = manager.CreateStartWindow()!;
        manager.OpenGroupTab(window);
        Dispatcher.UIThread.RunJobs();
        var group = (TabGroupViewModel)manager.GetFactory().GetActiveTabDocumentDock(window)!.VisibleDockables![^1];
        // Added after the group exists, so the picker has to take up a connection that was unknown
        // when the group was made.
        var connection = TradingCore.ExchangeStorage[ExchangeType.Binance].AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "added", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        try
        {
            Assert.True(await connection.ConnectAsync());
            await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected);

            group.OpenGroupsSelector();
            // Runs dispatcher jobs for 2 seconds in 20 ms steps, giving the picker time to list
            // the exchange's groups.
            for (var end = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < end; await Task.Delay(20))
                Dispatcher.UIThread.RunJobs();

            var picker = group.GroupsSelectorViewModel;
            Assert.Contains(picker.SelectedConnections, x => x.Connection == connection);
            Assert.NotEmpty(picker.ObservableGroups!);
        }
        finally
        {
            // The picker's menu is closed before the connection is removed.
            ProgramCore.ContextMenuManager.CloseContextMenu();
            await ExchangeTestKit.RemoveConnectionAsync(connection);
            manager.GetFactory().RemoveWindow(window);
        }
    }

    [AvaloniaFact]
    public async Task ATabDraggedOutGetsAWindowWithMenuHeaderAndTabsThatOpensDocuments()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var factory = ProgramCore.DockingManager.GetFactory();
        var tabs = factory.GetActiveTabDocumentDock(window)!;
        factory.AddNewTab(tabs);
        var tab = tabs.VisibleDockables![^1];

        // Dock drops a tab outside its window through the factory's SplitToWindow (with its window options).
        factory.SplitToWindow(tabs, tab, 100, 100, 800, 600, null);
        Dispatcher.UIThread.RunJobs();

        var floating = factory.FindWindow(tab)!;
        var host = Assert.IsType<MainWindow>(floating.Host);
        Assert.Single(host.GetVisualDescendants().OfType<MenuPanel>());
        Assert.Single(host.GetVisualDescendants().OfType<HeaderPanel>());
        // The dragged tab must be the active one in its new window.
        Assert.Same(tab, factory.GetActiveTabDocumentDock(floating)!.ActiveDockable);
        ProgramCore.DockingManager.OpenGroupTab(floating);
        Assert.IsType<TabGroupViewModel>(factory.GetActiveTabDocumentDock(floating)!.VisibleDockables![^1]);
        factory.RemoveWindow(floating);
        factory.RemoveWindow(window);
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
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>The tabs picker beside the tab strip lists each tab of the window, paired with its own document.</summary>
    [AvaloniaFact]
    public async Task TheTabsPickerListsEveryTabWithItsDocument()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var host = (MainWindow)window.Host!;
        // Shown, then rendered and laid out, so the tab strip and its items exist before they are
        // searched.
        host.Show();
        var factory = ProgramCore.DockingManager.GetFactory();
        var tabs = factory.GetActiveTabDocumentDock(window)!;
        factory.AddNewTab(tabs);
        factory.AddNewTab(tabs);
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        host.UpdateLayout();
        var strip = host.GetVisualDescendants().OfType<DocumentTabStrip>().Single(x => x.DataContext == tabs);

        var listed = TradeApp.ViewModels.DocumentTabsSelectorWindowViewModel.GetTabs(tabs, strip, false);
        // Every tab must be listed in tab order, each paired with the strip item whose DataContext
        // is that tab.
        Assert.Equal(tabs.VisibleDockables!, listed.Select(x => x.Dockable));
        Assert.All(listed, x => Assert.Same(x.Dockable, x.TabStripItem.DataContext));
        factory.RemoveWindow(window);
    }

    [AvaloniaFact]
    public async Task ATabsMenuRenamesClonesAndClosesAllTabs()
    {
        await HeadlessSetup.SignInAsync();
        HeadlessSetup.ForgetSavedLayout();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var host = (MainWindow)window.Host!;
        host.Show();
        var factory = ProgramCore.DockingManager.GetFactory();
        var tabs = factory.GetActiveTabDocumentDock(window)!;
        var tab = (TabDocumentViewModel)tabs.VisibleDockables![0];
        // The DOM goes into the first tab, so the clone can be checked for a DOM of its own.
        ProgramCore.DockingManager.OpenDom(window);
        void Choose(TabDocumentViewModel tab, string item)
        {
            // A right click on the tab's header opens its menu.
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            host.UpdateLayout();
            var header = host.GetVisualDescendants().OfType<TabDocumentStripItemControl>().First(x => x.DataContext == tab);
            // A mouse of its own: the headless mouse may still be held by another test's window.
            var tabItem = header.FindAncestorOfType<DocumentTabStripItem>()!;
            // The press lands 5, 5 inside the header, translated into the host's coordinates.
            tabItem.RaiseEvent(new PointerPressedEventArgs(tabItem, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), host,
                header.TranslatePoint(new Point(5, 5), host)!.Value, 0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.RightButtonPressed), KeyModifiers.None));
            var menu = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
            HeadlessSetup.Click(menu.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == item).MainBtn);
        }

        var renaming = false;
        ((INotifyPropertyChanged)tab).PropertyChanged += (_, e) => renaming |= e.PropertyName == nameof(tab.IsRenamingMode) && tab.IsRenamingMode;
        Choose(tab, "RenameTabMenuItem");
        Assert.True(renaming);
        // Switched off so the next menu opens on a tab that is not being renamed.
        tab.IsRenamingMode = false;

        Choose(tab, "CloneTabMenuItem");
        // The clone is expected right after the original, at index 1.
        var copy = Assert.IsType<TabDocumentViewModel>(tabs.VisibleDockables[1]);
        Assert.NotSame(tab, copy);
        // The clone must carry its own DOM, not share the original's.
        Assert.Single(DockFactory.FindAllWindowDocuments(copy).OfType<DomViewModel>());

        Choose(copy, "CloseAllTabsMenuItem");
        var confirmation = await HeadlessSetup.UntilAsync(() => host.OwnedWindows.OfType<MessageBox>().FirstOrDefault());
        HeadlessSetup.Click(confirmation.YesButton);
        // One new empty tab stays.
        var left = Assert.IsType<TabDocumentViewModel>(Assert.Single(tabs.VisibleDockables));
        // The tab left behind is a new one, neither the original nor the clone.
        Assert.DoesNotContain(left, new[] { tab, copy });
        factory.RemoveWindow(window);
    }
}
