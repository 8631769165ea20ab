/*
 * Tracks which trading table the tables window shows and how the window's menu and header panels
 * are laid out at the current width. One selection is held in mSelectedTable; SelectedTable and
 * six radio-style boolean properties all write it. Each write raises notifications for every
 * related property and reruns UpdateControlsOrientation with the owner's width. The boolean flags
 * read false until TablesWindowInitialized is called. The constructor maps a remembered table onto
 * one valid for the product mode.
 */
namespace TradeApp.ViewModels;

using Avalonia;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows.Tables;

internal sealed class TablesWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Read for Width, RenderScaling and the header panels, including from the constructor path
    /// through the SelectedTable setter, so it must already expose those members when passed in.
    /// </summary>
    private readonly TradingTablesWindow mOwner;
    /// <summary>
    /// Captured once in the constructor and never refreshed afterwards.
    /// </summary>
    private readonly bool mIsPropMode;
    private TableType mSelectedTable;

    public bool IsPropMode =>
        mIsPropMode;

    public TableType SelectedTable
    {
        get => mSelectedTable;
        set
        {
            // An unchanged value returns early, so no notifications are raised and no relayout
            // runs.
            if (mSelectedTable == value)
            {
                return;
            }

            mSelectedTable = value;
            RaisePropertyChanged(nameof (SelectedTable));
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsEquity));
            // The width thresholds depend on the table, so the layout is recomputed for the new
            // selection.
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    /// <summary>
    /// While false, every Is* getter returns false, so no radio option reads as checked before
    /// TablesWindowInitialized.
    /// </summary>
    private bool mInitialized;

    // FinRes недоступен в PROP
    public bool IsFinRes
    {
        get => mSelectedTable == TableType.FinResults && mInitialized;
        set
        {
            // Setting false is ignored, because a table is only deselected when another flag is
            // set true; setting true on an already selected flag also returns.
            if (this.IsFinRes == value || !value)
            {
                return;
            }

            // Writes the field directly, bypassing the SelectedTable setter, so every notification
            // is raised here by hand.
            mSelectedTable = TableType.FinResults;
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsEquity));
            RaisePropertyChanged(nameof (SelectedTable));
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    public bool IsAccounts
    {
        get => mSelectedTable == TableType.Accounts && mInitialized;
        set
        {
            if (this.IsAccounts == value || !value)
            {
                return;
            }

            mSelectedTable = TableType.Accounts;
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsEquity));
            RaisePropertyChanged(nameof (SelectedTable));
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    public bool IsPositions
    {
        get => mSelectedTable == TableType.Positions && mInitialized;
        set
        {
            if (this.IsPositions == value || !value)
            {
                return;
            }

            mSelectedTable = TableType.Positions;
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsEquity));
            RaisePropertyChanged(nameof (SelectedTable));
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    public bool IsOrders
    {
        get => mSelectedTable == TableType.Orders && mInitialized;
        set
        {
            if (this.IsOrders == value || !value)
            {
                return;
            }

            mSelectedTable = TableType.Orders;
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (IsEquity));
            RaisePropertyChanged(nameof (SelectedTable));
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    public bool IsDeals
    {
        get => mSelectedTable == TableType.Deals && mInitialized;
        set
        {
            if (this.IsDeals == value || !value)
            {
                return;
            }

            mSelectedTable = TableType.Deals;
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsEquity));
            RaisePropertyChanged(nameof (SelectedTable));
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    public bool IsEquity
    {
        get => mSelectedTable == TableType.Equity && mInitialized;
        set
        {
            if (this.IsEquity == value || !value)
            {
                return;
            }

            mSelectedTable = TableType.Equity;
            RaisePropertyChanged(nameof (IsEquity));
            RaisePropertyChanged(nameof (IsFinRes));
            RaisePropertyChanged(nameof (IsAccounts));
            RaisePropertyChanged(nameof (IsPositions));
            RaisePropertyChanged(nameof (IsOrders));
            RaisePropertyChanged(nameof (IsDeals));
            RaisePropertyChanged(nameof (SelectedTable));
            UpdateControlsOrientation(mOwner.Width);
        }
    }

    private bool mIsTablesMenu;

    /// <summary>
    /// Written only by UpdateControlsOrientation; RaiseAndSetIfChanged notifies only when the value
    /// actually changes.
    /// </summary>
    internal bool IsTablesMenuExtended
    {
        get => mIsTablesMenu;
        set => this.RaiseAndSetIfChanged(ref mIsTablesMenu, value, nameof (IsTablesMenuExtended));
    }

    internal HeaderPanelViewModel HeaderViewModel { get; } =
        new HeaderPanelViewModel(true, false, false);

    public TablesWindowViewModel(TradingTablesWindow owner)
    {
        mOwner = owner;
        mIsPropMode = ProductContext.Current.IsProp;
        TableType eTableType = TablesWidgetConfig.ActiveTable;

        // In PROP mode a remembered FinResults becomes Accounts, and in the other mode Accounts
        // becomes FinResults, so each mode opens on a table it offers.
        if (mIsPropMode && eTableType == TableType.FinResults)
        {
            eTableType = TableType.Accounts;
        }
        else if (!mIsPropMode && eTableType == TableType.Accounts)
        {
            // PROP-remembered Accounts → в Crypto падаем на FinResults
            eTableType = TableType.FinResults;
        }

        // Goes through the setter so the notifications and layout run, except when the table
        // equals the field's default value, where the setter returns early.
        this.SelectedTable = eTableType;
    }

    internal void TablesWindowInitialized()
    {
        // The flag is set before notifying so that bindings re-reading the getters now see the
        // real selection.
        mInitialized = true;
        RaisePropertyChanged(nameof (IsFinRes));
        RaisePropertyChanged(nameof (IsAccounts));
        RaisePropertyChanged(nameof (IsDeals));
        RaisePropertyChanged(nameof (IsPositions));
        RaisePropertyChanged(nameof (IsOrders));
        RaisePropertyChanged(nameof (IsEquity));
        RaisePropertyChanged(nameof (SelectedTable));
    }

    internal void UpdateControlsOrientation(double width)
    {
        // On macOS the thresholds use scale 1.0; elsewhere they are multiplied by the owner's
        // RenderScaling.
        double dRenderScaling = ProgramCore.IsMacOS ? 1.0 : mOwner.RenderScaling;
        // Stays 0 for a table not handled below, which makes the menu extended for any positive
        // width.
        int iWidthToCompress = 0;

        switch (this.SelectedTable)
        {
            case TableType.FinResults:
                iWidthToCompress = 660;
                mOwner.FinResultsHeaderPanel.IsVisible = width > 400;
                break;

            case TableType.Accounts:
                iWidthToCompress = 660;
                break;

            case TableType.Positions:
                iWidthToCompress = 680;
                mOwner.PositionsHeaderPanel.IsVisible = width > 410;
                break;

            case TableType.Orders:
                iWidthToCompress = 560;
                break;

            case TableType.Deals:
                iWidthToCompress = 680;
                mOwner.DealsHeaderPanel.IsVisible = width > 420;
                break;

            case TableType.Equity:
                // Equity needs more room when its legend is visible: 960 instead of 760 for the
                // menu, and 710 instead of 510 for the header.
                iWidthToCompress = mOwner.EquityHeaderPanel.LegendPanel.IsVisible ? 960 : 760;
                mOwner.EquityHeaderPanel.IsVisible = mOwner.EquityHeaderPanel.LegendPanel.IsVisible ? width > 710 : width > 510;
                break;
        }

        // Only the menu threshold is scaled; the header panel checks above compare the raw width.
        // For example, Orders at scaling 1.5 gives 560 × 1.5 = 840, so a width of 800 collapses
        // the menu and 900 extends it.
        this.IsTablesMenuExtended = width > iWidthToCompress * dRenderScaling;
    }
}
