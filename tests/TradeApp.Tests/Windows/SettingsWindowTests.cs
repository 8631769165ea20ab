using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>The settings window (job 18) as the header's gear opens it, page by page.</summary>
public sealed class SettingsWindowTests
{
    [AvaloniaFact]
    public async Task TheGearOpensOneSettingsWindowWhosePagesAllLoad()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();

        SettingsWindow.ShowInstance(null, owner, 0);
        var window = Assert.IsType<SettingsWindow>(SettingsWindow.Instance);
        SettingsWindow.ShowInstance(null, owner, 1);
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
        owner.Close();
    }
}
