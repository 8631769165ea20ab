using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Authorization;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The update window (job 3) as the start shows it for the update the sign-in reply offers
/// (UpdateManager.SetUpdateInformation): "don't ask again" skips that version, so the next start
/// does not offer it; a newer version is offered again.
/// </summary>
public sealed class UpdateWindowTests
{
    private static void Offer(string version) => ProgramCore.UpdateManager.SetUpdateInformation(
        new UpdateInformation { UpdateVersion = version, Date = "2026-12-01", UpdateSetupFile = $"setup-{version}.exe" });

    /// <summary>What the start shows the window with (ProgramCore.ShowUpdateWindowAsync), its check box and its Cancel button.</summary>
    private static (Task<bool> Shown, CheckBox DontAsk, Button Cancel) Show()
    {
        var shown = ProgramCore.ShowUpdateWindowAsync();
        Dispatcher.UIThread.RunJobs();
        var window = ProgramCore.UpdateWindow;
        var viewModel = (UpdateWindowViewModel)window.DataContext!;
        var controls = window.GetVisualDescendants().ToList();
        return (shown, controls.OfType<CheckBox>().Single(), controls.OfType<Button>().Single(x => x.Command == viewModel.CancelCommand));
    }

    [AvaloniaFact]
    public async Task ASkippedVersionIsNotOfferedAgainANewerOneIs()
    {
        await HeadlessSetup.SignInAsync();
        Offer("9.0.1");
        var first = Show();
        Assert.True(first.DontAsk.IsVisible);
        Assert.False(first.DontAsk.IsChecked);

        ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(first.DontAsk)).Toggle();
        HeadlessSetup.Click(first.Cancel);
        // Cancelled: the start goes on to the main window.
        Assert.False(await first.Shown);
        ProgramCore.UpdateWindow.Close();

        // The next start reads the skipped version back from the settings and, offered that version
        // again, does not show the window (App's start: SkippedUpdateVersion equals UpdateVersion).
        var next = new GeneralConfig();
        using (var context = new AppConfigDBContext())
            next.LoadFromDB(context);
        Offer("9.0.1");
        Assert.Equal(ProgramCore.UpdateManager.UpdateVersion, next.SkippedUpdateVersion);

        // A newer version is offered, its "don't ask again" unchecked.
        Offer("9.0.2");
        Assert.NotEqual(ProgramCore.UpdateManager.UpdateVersion, ProgramCore.ConfigManager.General.SkippedUpdateVersion);
        var newer = Show();
        Assert.True(newer.DontAsk.IsVisible);
        Assert.False(newer.DontAsk.IsChecked);
        HeadlessSetup.Click(newer.Cancel);
        Assert.False(await newer.Shown);
        ProgramCore.UpdateWindow.Close();
    }
}
