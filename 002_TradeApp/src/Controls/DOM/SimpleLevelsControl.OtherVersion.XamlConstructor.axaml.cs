/*
 * Constructs the levels user control and loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TradeApp.ViewModels.Controls.DOM;

namespace TradeApp.Controls.DOM;

public partial class SimpleLevelsControl : UserControl
{
    public SimpleLevelsControl()
    {
        InitializeComponent();
    }
}
