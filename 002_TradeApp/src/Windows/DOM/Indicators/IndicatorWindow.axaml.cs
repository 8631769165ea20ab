using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Core;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Indicators;

public partial class IndicatorWindow : BaseWindow
{
    private DOMWindow? _owner;

    public IndicatorWindow()
    {
        InitializeComponent();

        DataContext = new IndicatorWindowViewModel(DomViewModel.TradingIndicator);
        ProgramCore.ThemesManager.OnAppThemeChanged += ChangeTheme;
    }

    internal void UpdateOwner(DOMWindow owner)
    {
        this._owner = owner;
    }

    internal void UpdateState()
    {
        (DataContext as IndicatorWindowViewModel)?.UpdateState(DomViewModel.TradingIndicator);
    }

    protected override void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
    {
        ProgramCore.ThemesManager.OnAppThemeChanged -= ChangeTheme;
        base.OnClosing(e);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        _owner?.Focus();
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        e.Handled = HotKeysManager.OnKeyUp(e);
        if (e.Handled)
        {
            return;
        }
        
        base.OnKeyUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.Handled = HotKeysManager.OnKeyDown(e);
        if (e.Handled)
        {
            return;
        }
        
        base.OnKeyDown(e);
    }

    private void ChangeTheme(object? sender, System.EventArgs a)
    {
        Background = Avalonia.Media.Brushes.Transparent;
    }
}
