/*
 * Shows one open position of an exchange account as a trading-table row. The constructor copies
 * identity and display data from the position's symbol and then calls UpdatePositon. UpdatePositon
 * recomputes average price, quantity and unrealized profit from the Position and refreshes the
 * price and quantity formats; calling it again updates the same record. Raw long values are kept
 * beside their decimal forms, and setting Pnl picks the brush that matches its sign.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Avalonia.Controls;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.ViewModels;
using static TradeApp.Core.Utils.ColorsUtility;

namespace TradeApp.Models.Tables.TradingTables;

internal sealed class PositionRecord : ViewModelBase
{
    [NotMapped]
    public Symbol Symbol { get; }
    public ExchangeAccount Account { get; }
    public Position Position { get; }

    private Braroro.Enums.SymbolType _assetType;
    public Braroro.Enums.SymbolType AssetType
    {
        get => _assetType;
        set
        {
            this.RaiseAndSetIfChanged(ref _assetType, value);
            // Setting AssetType also rebuilds SymbolTypeTitle from the type label, even when the
            // type did not change.
            SymbolTypeTitle = _assetType.GetLabel();
        }
    }

    private string _symbolTypeTitle;
    public string SymbolTypeTitle
    {
        get => _symbolTypeTitle;
        set => this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
    }

    private string _tickSizeFormat;
    public string TickSizeFormat
    {
        get => _tickSizeFormat;
        set => this.RaiseAndSetIfChanged(ref _tickSizeFormat, value);
    }

    private string _stepSizeFormat;
    public string StepSizeFormat
    {
        get => _stepSizeFormat;
        set => this.RaiseAndSetIfChanged(ref _stepSizeFormat, value);
    }

    /// <summary>
    /// This is taken from the account's owner on every read and is not stored.
    /// </summary>
    public Guid ConnectionID => Account.Owner.ID;

    /// <summary>
    /// This hashes Position.Symbol on every get, not the Symbol stored at construction.
    /// </summary>
    public int SymbolHashCode => Position.Symbol.GetHashCode();

    private string _connectionName;
    public string ConnectionName
    {
        get => _connectionName;
        set => this.RaiseAndSetIfChanged(ref _connectionName, value);
    }

    private string _symbolName;
    public string SymbolName
    {
        get => _symbolName;
        set => this.RaiseAndSetIfChanged(ref _symbolName, value);
    }

    /// <summary>
    /// Holds the raw value returned by the position; AveragePrice holds its conversion through
    /// Symbol.GetRealPrice, and this setter raises no notification.
    /// </summary>
    private long _averagePriceLong;
    public long AveragePriceLong { get => _averagePriceLong; private set => _averagePriceLong = value; }
    private decimal _averagePrice;
    public decimal AveragePrice
    {
        get => _averagePrice;
        set => this.RaiseAndSetIfChanged(ref _averagePrice, value);
    }

    private long _quantityLong;
    public long QuantityLong { get => _quantityLong; private set => _quantityLong = value; }
    private decimal _quantity;
    public decimal Quantity
    {
        get => _quantity;
        set => this.RaiseAndSetIfChanged(ref _quantity, value);
    }

    private decimal _pnl;
    public decimal Pnl
    {
        get => _pnl;
        set
        {
            this.RaiseAndSetIfChanged(ref _pnl, value);
            // The brush is chosen after every assignment, even when RaiseAndSetIfChanged saw no
            // change, so a first update with zero Pnl still sets PnlBrush. For example, -3.2 gives
            // Math.Sign -1 and NegativeValueBrush, and 0 gives ZeroValueBrush.
            switch (Math.Sign(_pnl))
            {
                case 1:
                    PnlBrush = PositiveValueBrush;
                    break;
                case -1:
                    PnlBrush = NegativeValueBrush;
                    break;
                default:
                    PnlBrush = ZeroValueBrush;
                    break;
            }
        }
    }

    private SolidColorBrush _pnlBrush;
    public SolidColorBrush PnlBrush
    {
        get => _pnlBrush;
        set => this.RaiseAndSetIfChanged(ref _pnlBrush, value);
    }

    /// <summary>
    /// The button starts enabled, and nothing in this class disables it.
    /// </summary>
    private bool _isCloseButtonEnabled = true;
    public bool IsCloseButtonEnabled
    {
        get => _isCloseButtonEnabled;
        set => this.RaiseAndSetIfChanged(ref _isCloseButtonEnabled, value);
    }

    public PositionRecord(ExchangeAccount account, Position position, string connectionName) : base()
    {
        // The string fields are emptied before the setters run so that none is null; _pnlBrush is
        // set only by the Pnl setter during UpdatePositon.
        _connectionName = string.Empty;
        _symbolName = string.Empty;
        _symbolTypeTitle = string.Empty;
        _tickSizeFormat = string.Empty;
        _stepSizeFormat = string.Empty;
        Account = account;
        Position = position;
        ConnectionName = connectionName;
        // Symbol is fixed here, while UpdatePositon and SymbolHashCode read Position.Symbol each
        // time.
        Symbol = Position.Symbol;
        SymbolName = Position.Symbol.Title;
        AssetType = Position.Symbol.Type;
        TickSizeFormat = Position.Symbol.TickSizeFormatSeparated;
        StepSizeFormat = Position.Symbol.StepSizeFormatSeparated;
        UpdatePositon();
    }

    private int _rowID;
    public int RowID { get => _rowID; set => _rowID = value; }
    public DataGridRow Row { get; set; } = null!;

    public void UpdatePositon()
    {
        // The CalculateAveragePrice setting is read on each call, so a changed setting applies
        // from the next update; the same setting feeds the profit calculation below.
        AveragePriceLong = Position.GetAveragePrice(ProgramCore.ConfigManager.Trade.CalculateAveragePrice);
        AveragePrice = Position.Symbol.GetRealPrice(AveragePriceLong);
        QuantityLong = Position.Quantity;
        Quantity = Position.Symbol.GetRealQuantity(QuantityLong);
        Pnl = Position.GetUnrealizedProfit(ProgramCore.ConfigManager.Trade.CalculateAveragePrice, ProfitDisplayType.Money);
        // The formats are re-read from the position's symbol on every update, not only at
        // construction.
        TickSizeFormat = Position.Symbol.TickSizeFormatSeparated;
        StepSizeFormat = Position.Symbol.StepSizeFormatSeparated;
    }
}
