using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.ViewModels.Controls.SymbolsSelector;

namespace TradeApp.Controls.SymbolsSelector;

/// <summary>
/// The symbol picker shown in a menu: its view model filters the symbols and takes the choice.
/// As a reactive view it activates its view model while it is shown, which builds the list.
/// </summary>
internal sealed partial class SymbolsSelectorControl : TradeAppReactiveUserControl<SymbolsSelectorViewModel>
{
    public SymbolsSelectorControl()
    {
        InitializeComponent();
        // Enter takes the highlighted symbol (the best hit while a search text is typed).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && SymbolsLb.SelectedItem is SymbolViewModel symbol)
                ViewModel?.UpdateSymbol(symbol);
        }, RoutingStrategies.Bubble, true);
    }

    private SymbolsSelectorViewModel? ViewModel => DataContext as SymbolsSelectorViewModel;

    /// <summary>
    /// Called when the menu holding the picker opens: the filters are read again from the
    /// settings, the search box takes the focus and the chosen symbol is brought into view.
    /// </summary>
    internal void OnOpen()
    {
        ViewModel?.UpdateProperties();
        InvokeFocusFilterTextBox();
        if (SymbolsLb.SelectedItem is { } selected)
            SymbolsLb.ScrollIntoView(selected);
    }

    internal void InvokeFocusFilterTextBox() => Dispatcher.UIThread.Post(() => FilterTextBox.Focus());
}
