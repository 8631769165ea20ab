/*
 * Avalonia user control whose constructor just loads its markup-defined content.
 */
using Avalonia.Controls;

namespace TradeApp.Controls.Settings.Connections;

public partial class MarketDataViewModeControl : UserControl
{
    public MarketDataViewModeControl()
    {
        InitializeComponent();
    }
}
