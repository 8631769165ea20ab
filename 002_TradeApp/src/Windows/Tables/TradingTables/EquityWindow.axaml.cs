using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Controls.Tables.TradingTables.Equity;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Windows.Tables.TradingTables;

internal sealed partial class EquityWindow : UserControl, IWindow
{
    public EquityWindow()
    {
        InitializeComponent();
    }

    public EquityTable TableControl => EquityTable;
    public HotkeyType HotkeyType => HotkeyType.EquityTable;
    
    private EquityTableViewModel? ViewModel { get; set; }

    public void Dispose()
    {
        if (ViewModel is not null && Equals(ViewModel?.OwnerControl, this))
        {
            ViewModel.UnsubscribeFromChartEvents();
            ViewModel.OwnerControl = null;
            ViewModel = null!;
        }

        EquityTable.Dispose();
        GC.SuppressFinalize(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        ViewModel = DataContext as EquityTableViewModel;
        HeaderPanel.DataContext = ViewModel;

        base.OnDataContextChanged(e);
    }
}
