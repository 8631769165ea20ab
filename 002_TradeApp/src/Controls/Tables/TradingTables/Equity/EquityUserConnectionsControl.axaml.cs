using Avalonia.Controls;

namespace TradeApp.Controls.Tables.TradingTables.Equity;

/// <summary>
/// The connection filter shown from the equity table's header: ticking a connection filters the
/// table through its view model.
/// </summary>
public partial class EquityUserConnectionsControl : UserControl
{
    public EquityUserConnectionsControl()
    {
        InitializeComponent();
    }
}
