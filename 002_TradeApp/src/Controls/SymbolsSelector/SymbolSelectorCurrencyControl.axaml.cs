/*
 * Loads the control's XAML-defined layout when it is constructed and adds no other logic.
 */
using Avalonia.Controls;

namespace TradeApp.Controls.SymbolsSelector;

public partial class SymbolSelectorCurrencyControl : UserControl
{
    public SymbolSelectorCurrencyControl()
    {
        InitializeComponent();
    }
}
