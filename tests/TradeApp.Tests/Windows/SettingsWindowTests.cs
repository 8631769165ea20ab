using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls.MainWindow;
using TradeApp.Core;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>The settings window (job 18) as the main window header's gear opens it, page by page.</summary>
public sealed class SettingsWindowTests
{
    [AvaloniaFact]
    public async Task TheGearOpensOneSettingsWindowWhosePagesAllLoad()
    {
        await HeadlessSetup.SignInAsync();
        var host = (MainWindow)ProgramCore.DockingManager.CreateStartWindow()!.Host!;
        Dispatcher.UIThread.RunJobs();
        var header = host.GetVisualDescendants().OfType<HeaderPanel>().Single();

        HeadlessSetup.Click(header.SettingsButton);
        var window = Assert.IsType<SettingsWindow>(SettingsWindow.Instance);
        HeadlessSetup.Click(header.SettingsButton);
        Assert.Same(window, SettingsWindow.Instance);

        var tabs = window.TabSettings;
        for (int i = 0; i < tabs.ItemCount; i++)
        {
            tabs.SelectedIndex = i;
            Dispatcher.UIThread.RunJobs();
            Assert.NotNull(((TabItem)tabs.Items[i]!).Content);
        }
        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Null(SettingsWindow.Instance);
        host.Close();
    }
}
