using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Equity;

/// <summary>
/// The equity chart of the trading tables and of the equity window: once loaded it hands its
/// chart to the equity view model, which draws the PnL and fee series on it.
/// </summary>
internal sealed partial class EquityTable : UserControl, IDisposable
{
    public EquityTable()
    {
        InitializeComponent();
    }

    private EquityTableViewModel? ViewModel => DataContext as EquityTableViewModel;

    public void Dispose()
    {
        ViewModel?.UnsubscribeFromChartEvents();
        GC.SuppressFinalize(this);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ViewModel?.OnLoaded(EquityChart);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A view model set after loading gets the chart at once.
        if (IsLoaded)
            ViewModel?.OnLoaded(EquityChart);
    }
}
