/*
 * Window whose text block shows a symbol's title. The text is empty when the symbol or its title
 * is null, and the parameterless constructor passes null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Windows.Tables.Watchlist
{
    internal sealed partial class DragDropSymbolWindow : Window
    {
        public DragDropSymbolWindow() : this(null!)
        {
        }

        public DragDropSymbolWindow(Symbol symbol)
        {
            InitializeComponent();

            SymbolTextBlock.Text = symbol?.Title ?? string.Empty;
        }
    }
}
