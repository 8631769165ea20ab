using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls.Docking;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.TradingSystem;
using TradeApp.Core.Docking;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The workspace's documents (job 4): a document put into a window's dock shows its own tab header
/// and its view.
/// </summary>
public sealed class DockDocumentsTests
{
    [AvaloniaFact]
    public void A_dom_put_into_the_dock_shows_its_tab_header_and_its_view()
    {
        // The settings of a first start, and the services a DOM uses once the user has signed in.
        ProgramCore.ConfigManager.General.InitializeDefault();
        TestModeSetup.StartUserServices();
        ExchangeTestKit.EnsureExchanges();
        var factory = new DockFactory();
        // A fresh workspace, as DockingManager.CreateStartWindow makes one without a saved layout.
        var window = factory.CreateWindow(true);
        factory.AddWindow(factory.MainLayout!, window);
        factory.OnFocusedDockableChanged(DockFactory.FindActiveDockable<ITabDocument>(window.Layout!));
        window.Present(false);

        var dom = (DomViewModel)factory.CreateWindowDocument<DomViewModel>(window)!;
        var host = (MainWindow)window.Host!;
        for (int frame = 0; frame < 3; frame++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            host.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
        }

        var tree = host.GetVisualDescendants().ToList();
        Assert.Same(dom, tree.OfType<DOMTab>().Single().DataContext);
        Assert.Contains(tree, control => control.GetType() == dom.WindowType && ReferenceEquals(control, dom.OwnerControl));
        Assert.Single(tree.OfType<TabDocumentStripItemControl>());
        factory.RemoveWindow(window);
        Assert.False(host.IsVisible);
    }

    /// <summary>
    /// A DOM the dock presents again (its tab moved to another dock): the view it builds then replaces
    /// and disposes the first one, and takes the DOM's settings with the paints the DOM keeps for its views.
    /// </summary>
    [AvaloniaFact]
    public void A_dom_presented_again_takes_its_paints_from_the_dom()
    {
        ProgramCore.ConfigManager.General.InitializeDefault();
        TestModeSetup.StartUserServices();
        ExchangeTestKit.EnsureExchanges();
        var dom = new DomViewModel { Title = "DOM", CanFloat = false, HasOwnCloseButton = true };
        var window = new Window { Width = 800, Height = 600, Content = new DocumentViewLocator().Build(dom), DataContext = dom };
        window.Show();
        window.Content = new DocumentViewLocator().Build(dom);
        Dispatcher.UIThread.RunJobs();
        Assert.All(dom.TextPaints.Values, paint => Assert.NotEqual(IntPtr.Zero, paint.Handle));
        window.Close();
        dom.Dispose();
    }
}
