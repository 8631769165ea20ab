using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using TradeApp.Core.Localization;

namespace TradeApp.Controls.Tables.TradingTables.Positions;

public partial class PositionsHeaderPanel : UserControl
{
    public PositionsHeaderPanel()
    {
        InitializeComponent();
    }

}
