using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The main window's team-alert control (BraroroTeamAlertControl) shows a team alert that another
/// member sent, as the account socket raises it (BraroroTeams.RaiseAlert from "alert.get").
/// </summary>
public sealed class MainWindowTeamAlertTests
{
    [AvaloniaFact]
    public async Task AnotherMembersTeamAlert_ShowsInTheMainWindowsTeamAlertControl()
    {
        await HeadlessSetup.SignInAsync();
        var window = new MainWindow();
        window.Show();
        Assert.False(window.TeamAlertControl.IsVisible);

        TradingCore.BraroroLK.BraroroTeams.RaiseAlert(new BraroroTeamAlert { Uuid = Guid.NewGuid().ToString(), TeamUuid = "desk", Content = "Long entry" });
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.TeamAlertControl.IsVisible);
        window.Close();
    }
}
