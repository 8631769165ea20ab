/*
 * Code-behind for a user control; its constructor only loads the control's layout.
 */
using Avalonia.Controls;

namespace TradeApp.Controls.Tables.TradingTables.Orders;

public partial class OrdersHeaderPanel : UserControl
{
    public OrdersHeaderPanel()
    {
        InitializeComponent();
    }
}
