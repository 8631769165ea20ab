using Avalonia.Controls;

namespace TradeApp.Controls.Settings;

public partial class ExchangeGlobalAutoTakeStopControl : UserControl
{
    public ExchangeGlobalAutoTakeStopControl()
    {
        InitializeComponent();
    }

}
