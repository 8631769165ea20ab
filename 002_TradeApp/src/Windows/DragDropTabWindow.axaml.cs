/*
 * Avalonia window that loads its markup layout, then binds a view model created from the tab
 * title.
 */
using Avalonia.Controls;
using TradeApp.ViewModels.Docking;

namespace TradeApp.Windows;

public partial class DragDropTabWindow : Window
{
    public DragDropTabWindow(string tabTitle)
    {
        InitializeComponent();
        DataContext = new DragDropTabWindowViewModel(tabTitle);
    }
}
