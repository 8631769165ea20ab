using Avalonia.Headless.XUnit;
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Tests.Windows;
using TradeApp.Windows.Tables.Watchlist.Commands;

namespace TradeApp.Tests.Core;

/// <summary>
/// The hot keys the settings bind: HotKeysManager finds the program's commands, keeps one key a
/// command within a window type, saves them to hotkeys.db and reads them back on the next start.
/// </summary>
public sealed class HotKeyStorageTests
{
    [AvaloniaFact]
    public async Task ABoundKeyIsSavedAndFoundAfterTheNextStart()
    {
        await HeadlessSetup.SignInAsync();
        var manager = new HotKeysManager();
        var ctrlF = new HotKey(Key.F, KeyModifiers.Control);

        Assert.Null(manager.SetKey(ctrlF, manager[typeof(FindInstrumentCommand)]));
        manager.SaveToDB(false, throwOnError: true);
        var restarted = new HotKeysManager();

        var find = restarted[HotkeyType.Watchlist, ctrlF];
        Assert.IsType<FindInstrumentCommand>(find);
        // Another command of the window type cannot take the key: the holder is returned.
        Assert.Same(find, restarted.SetKey(ctrlF, restarted[typeof(ChooseWatchlistInstrumentCommand)]));
        Assert.Same(find, restarted[HotkeyType.Watchlist, ctrlF]);
    }
}
