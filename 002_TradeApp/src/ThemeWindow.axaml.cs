using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp;

public partial class ThemeWindow : Window
{
    public ThemeWindow()
    {
        InitializeComponent();

        DataContext = new ThemeWindowViewModel();
    }

    private void OnBorderDOMSettingsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
