using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using TradeApp.Controls;
using TradeApp.Tests.Windows;

namespace TradeApp.Tests.Controls;

/// <summary>
/// The settings pages' own inputs (switch with caption, hinted number box, caption with info
/// mark) bind their parts to the control around them; each loads in a window and shows what it is
/// given.
/// </summary>
public sealed class InputControlsTests
{
    [AvaloniaFact]
    public void TheSettingsInputsLoadAndBindToTheirOwnProperties()
    {
        using var log = new ViewLog();
        var toggle = new ToggleSwitchExtended { Text = "Sound", IsChecked = true };
        var number = new NumericUpDownHintable { Text = "Volume", Number = 5m, Maximum = 10m };
        var info = new TextBlockInfo();
        var window = new Window { Content = new StackPanel { Children = { toggle, number, info } } };

        window.Show();

        Assert.Contains(toggle.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == "Sound");
        Assert.Contains(number.GetVisualDescendants().OfType<NumericUpDown>(), x => x.Value == 5m && x.Maximum == 10m);
        window.Close();
        log.AssertNone();
    }
}
