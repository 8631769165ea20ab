using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.Windows.MainWindow;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The workspace's closing confirmations (job 4), where MainWindow's closing opens them: the last main
/// window asks to quit, a second one (a tab dragged out into its own window) asks to close its workspace.
/// </summary>
public sealed class ClosingConfirmationTests
{
    [AvaloniaFact]
    public async Task Closing_the_last_window_asks_to_quit_and_a_tab_dragged_out_closes_its_own_workspace()
    {
        await HeadlessSetup.SignInAsync();
        // The program's desktop lifetime, whose windows MainWindow counts (the headless session has none,
        // and takes none once initialized).
        var lifetimeField = typeof(Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(field => field.FieldType == typeof(IApplicationLifetime));
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        lifetimeField.SetValue(Application.Current, desktop);
        typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(desktop, null);
        // The start clears the sign-in's flag once the main window is up (App.OnFrameworkInitializationCompleted).
        var wasAuthorizing = ProgramCore.IsAuthorization;
        ProgramCore.IsAuthorization = false;
        try
        {
            var window = ProgramCore.DockingManager.CreateStartWindow()!;
            var host = Assert.IsType<MainWindow>(window.Host);
            host.Show();
            Dispatcher.UIThread.RunJobs();

            host.Close();
            var quit = await HeadlessSetup.UntilAsync(() => host.OwnedWindows.OfType<WindowClosingConfirmationWindow>().FirstOrDefault());
            HeadlessSetup.Click(quit.CancelButton);
            Assert.False(quit.IsVisible);
            Assert.True(host.IsVisible);

            // Dock drops a tab outside its window through the factory's SplitToWindow: a main window of its own.
            var factory = ProgramCore.DockingManager.GetFactory();
            var tabs = factory.GetActiveTabDocumentDock(window)!;
            factory.AddNewTab(tabs);
            var tab = tabs.VisibleDockables![^1];
            factory.SplitToWindow(tabs, tab, 100, 100, 800, 600);
            Dispatcher.UIThread.RunJobs();
            var floating = Assert.IsType<MainWindow>(factory.FindWindow(tab)!.Host);
            Assert.NotSame(host, floating);
            Assert.DoesNotContain(tab, tabs.VisibleDockables);

            floating.Close();
            var workspace = await HeadlessSetup.UntilAsync(() => floating.OwnedWindows.OfType<WorkspaceClosingConfirmationWindow>().FirstOrDefault());
            HeadlessSetup.Click(workspace.CloseWorkspaceButton);
            Assert.False(floating.IsVisible);
            Assert.True(host.IsVisible);
            factory.RemoveWindow(window);
        }
        finally
        {
            lifetimeField.SetValue(Application.Current, null);
            ProgramCore.IsAuthorization = wasAuthorizing;
        }
    }
}
