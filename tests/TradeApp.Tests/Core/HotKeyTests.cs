using Avalonia.Input;
using TradeApp.Core.HotKeys;

namespace TradeApp.Tests.Core;

/// <summary>
/// Hot keys are stored in hotkeys.db as their text and matched against pressed keys.
/// </summary>
public class HotKeyTests
{
    [Fact]
    public void StoredTextReadsBackAsTheSameHotKey()
    {
        HotKey[] hotKeys =
        [
            new(Key.A, KeyModifiers.Control),
            new(Key.Add, KeyModifiers.Control),
            new(Key.D5, KeyModifiers.Alt | KeyModifiers.Shift),
            new(Key.F2, KeyModifiers.None),
            new(Key.LeftShift, KeyModifiers.Control),
        ];

        foreach (var hotKey in hotKeys)
            Assert.Equal(hotKey, HotKey.Parse(hotKey.ToString()));

        Assert.Equal("Control + +", new HotKey(Key.Add, KeyModifiers.Control).ToString());
        Assert.Null(HotKey.Parse(" "));
    }

    [Fact]
    public void APressedModifierKeyMatchesItsModifier()
    {
        var pressed = new HotKey(Key.RightCtrl, KeyModifiers.Shift);

        Assert.Equal(new HotKey(Key.None, KeyModifiers.Control | KeyModifiers.Shift), pressed);
        Assert.NotEqual(new HotKey(Key.A, KeyModifiers.Control), new HotKey(Key.A, KeyModifiers.None));
    }
}
