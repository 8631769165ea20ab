/*
 * Hosts the trading tables in one window and keeps its size, position, state, selected table and
 * open flag in TablesWidgetConfig. The constructor gives each table a view model and, for most
 * tables, a header panel view model that the header panel shares. It also applies the saved size
 * and marks the window open. Opening restores the saved position, and each Bounds change resizes
 * the tables. Closing saves the layout and disposes the tables. Key events go to HotKeysManager
 * before the base window sees them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Controls.Tables;
using TradeApp.Controls.Tables.TradingTables.FinResults;
using TradeApp.Controls.Tables.TradingTables.Positions;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Windows.Tables;

public partial class TradingTablesWindow : BaseWindow, IWindow 
{
    public TradingTablesWindow()
    {
        InitializeComponent();
        
        // The table's ViewModel is read right after its DataContext is set, so the panel view
        // model is built from it and then shared with the header panel.
        FinResultsTable.DataContext = new FinResultsTableViewModel(FinResultsTable);
        FinResultsTable.ViewModel.PanelViewModel = new FinResultsHeaderPanelViewModel(FinResultsTable.ViewModel);
        FinResultsHeaderPanel.DataContext = FinResultsTable.ViewModel.PanelViewModel;

        // The accounts table gets a view model only in the prop product, yet ChangeSizes and
        // OnClosed still use the control either way.
        if (ProductContext.Current.IsProp)
        {
            AccountsTable.DataContext = new AccountsTableViewModel(AccountsTable);
        }

        PositionsTable.DataContext = new PositionsTableViewModel(PositionsTable);
        PositionsTable.ViewModel.PanelViewModel = new PositionsHeaderPanelViewModel(PositionsTable.ViewModel);
        PositionsHeaderPanel.DataContext = PositionsTable.ViewModel.PanelViewModel;
        
        OrdersTable.DataContext = new OrdersTableViewModel(OrdersTable);
        OrdersTable.ViewModel.PanelViewModel = new OrdersHeaderPanelViewModel(OrdersTable.ViewModel);
        OrdersHeaderPanel.DataContext =  OrdersTable.ViewModel.PanelViewModel;
        
        DealsTable.DataContext = new DealsTableViewModel(DealsTable);
        DealsTable.ViewModel.PanelViewModel = new DealsHeaderPanelViewModel(DealsTable.ViewModel);
        DealsHeaderPanel.DataContext =  DealsTable.ViewModel.PanelViewModel;

        // Equity has no separate panel view model; its header panel binds to the table's own view
        // model.
        EquityTable.DataContext = new EquityTableViewModel(true);
        EquityHeaderPanel.DataContext = EquityTable.DataContext;

        DataContext = new TablesWindowViewModel(this);
        PropertyChanged += OnPropertyChanged!;

        Width = TablesWidgetConfig.TablesWidth;
        Height = TablesWidgetConfig.TablesHeight;

        // OnClosed clears this flag unless the program is shutting down.
        TablesWidgetConfig.IsOpened = true;

        this.Opened += OnOpened;
    }

    private void StandardTitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The check matches the exact Panel type, not subclasses. A press whose source is a Grid,
        // for example, does not start a drag.
        if (e.Source?.GetType() != typeof(Panel)) return;
        BeginMoveDrag(e);
    }

    private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Bounds changes on every resize, so the table heights and orientation follow the window.
        if (string.Equals(args.Property.Name, nameof(Bounds)))
        {
            ChangeSizes();
        }
    }

    private void ChangeSizes()
    {
        ViewModel?.UpdateControlsOrientation(Width);
        // Every table is 70 shorter than the window, for example 530 in a 600-high window.
        FinResultsTable.Height = Height - 70;
        AccountsTable.Height = Height - 70;
        PositionsTable.Height = Height - 70;
        OrdersTable.Height = Height - 70;
        DealsTable.Height = Height - 70;
        EquityTable.Height = Height - 70;
    }
    
    HotkeyType IWindow.HotkeyType => HotkeyType.Tables;
    
    public override void Show()
    {
        base.Show();
        // Sizes are applied once after showing, without waiting for a Bounds change.
        ViewModel?.TablesWindowInitialized();
        ChangeSizes();
    }
    
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Events already handled by a child are skipped. Hotkeys get the next chance, and the base
        // handler runs only if no hotkey consumed the key.
        if (e.Handled) return;

        e.Handled = HotKeysManager.OnKeyUp(e);
        if (e.Handled) return;

        base.OnKeyUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Handled) return;

        e.Handled = HotKeysManager.OnKeyDown(e);
        if (e.Handled) return;

        base.OnKeyDown(e);
    }
    
    internal TablesWindowViewModel? ViewModel => DataContext as TablesWindowViewModel;

    private void OnOpened(object? a, EventArgs b)
    {
        // This restores the position that OnClosing saves.
        Position = TablesWidgetConfig.TablesPosition;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        TablesWidgetConfig.TablesPosition = Position;
        
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // With no view model or no selection, the saved table falls back to Accounts in prop and
        // to FinResults otherwise.
        TablesWidgetConfig.ActiveTable = ViewModel?.SelectedTable 
                                                    ?? (ProductContext.Current.IsProp ? TableType.Accounts : TableType.FinResults);
        TablesWidgetConfig.TablesWidth = Width;
        TablesWidgetConfig.TablesHeight = Height;
        TablesWidgetConfig.TablesState = WindowState;

        // During shutdown IsOpened stays true.
        if(!ProgramCore.IsShutdown)
        {
            TablesWidgetConfig.IsOpened = false;
        }
        
        (PositionsHeaderPanel.DataContext as PositionsHeaderPanelViewModel)?.Dispose();
        
        // Each table control is disposed, including the accounts table even when it never got a
        // view model.
        OrdersTable.Dispose();
        PositionsTable.Dispose();
        FinResultsTable.Dispose();
        AccountsTable.Dispose();
        DealsTable.Dispose();
        EquityTable.Dispose();
        // The widget made its equity view model: it lets go of the connections' events with the widget.
        (EquityTable.DataContext as EquityTableViewModel)?.Dispose();

        base.OnClosed(e);
    }
}
