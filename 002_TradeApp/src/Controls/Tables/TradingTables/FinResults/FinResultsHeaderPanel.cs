using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TradeApp.Core.Converters.XAML;

namespace TradeApp.Controls.Tables.TradingTables.FinResults
{
    public partial class FinResultsHeaderPanel : UserControl
    {
        /// <summary>
        /// All header behaviour lives in the markup; the DataContext is assumed to be a
        /// FinResultsHeaderPanelViewModel, as the compiled bindings require.
        /// </summary>
        public FinResultsHeaderPanel()
        {
            InitializeComponent();
        }
    }
}
