using Avalonia.Headless.XUnit;
using TradeApp.Tests.Windows;
using TradeApp.ViewModels.Controls.Settings.Hotkeys;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// Hot keys (job 19): the watchlist's clone is listed on the watchlist's page and the trade tape's
/// settings on the DOM's page (with the DOM's other commands that serve the tape), where a key is given to them.
/// </summary>
public sealed class HotkeyPagesTests
{
    [AvaloniaFact]
    public async Task TheWatchlistCloneAndTheTapeSettings_AreListedOnTheHotKeyPages()
    {
        await HeadlessSetup.SignInAsync();
        Assert.Contains(new WatchListHotkeysSettingsViewModel().Items, x => x.Title == "CloneWatchlistCommand");
        Assert.Contains(new DOMHotkeysSettingsViewModel().ActionItems, x => x.Title == "OpenTradeTapeSettingsCommand");
    }
}
