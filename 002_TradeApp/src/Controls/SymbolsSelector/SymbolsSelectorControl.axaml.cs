using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
        // A click on the row already highlighted takes it too: the list's selection (bound to the
        // view model's choice) does not change then. Seen before the list handles the press.
        SymbolsLb.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is SymbolViewModel symbol && ReferenceEquals(symbol, SymbolsLb.SelectedItem))
                ViewModel?.UpdateSymbol(symbol);
        }, RoutingStrategies.Tunnel);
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
