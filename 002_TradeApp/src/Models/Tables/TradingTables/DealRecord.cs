/*
 * Turns a closed deal into a grid row. The constructor copies the deal's symbol, times and prices,
 * keeping both the long and the decimal form of each price. It also converts the long maximum
 * quantity to a decimal through the symbol. Most values are written straight to fields, but
 * AssetType and FinRes go through their setters, which derive SymbolTypeTitle and the result
 * brush. Fee drives the formatted FeeValueString. OnTimeZoneChanged re-raises the time
 * notifications so that bound views redisplay the times.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Avalonia.Controls;
using Avalonia.Media;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.ViewModels;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Tables.TradingTables;

internal sealed class DealRecord : ViewModelBase
{
    private SymbolType m_symbolType;
    private string m_connectionName = string.Empty;
    private string m_symbolName = string.Empty;
    private DateTime m_openTime;
    private DateTime m_closeTime;
    private decimal m_openPrice;
    private decimal m_closePrice;
    private OrderSide m_side;
    private decimal m_maxQuantity;
    private decimal m_profit;
    private decimal m_fee;
    private decimal m_finRes;
    private SolidColorBrush m_financialResultBrush;
    private string m_symbolTypeTitle = string.Empty;

    /// <summary>
    /// The symbol, the format strings and the long values are fixed at construction and have no
    /// setters.
    /// </summary>
    private readonly Symbol m_symbol;
    private readonly string m_tickSizeFormat;
    private readonly string m_stepSizeFormat;
    private readonly long m_openPriceLong;
    private readonly long m_closePriceLong;
    private readonly long m_maxQuantityLong;

    private int m_rowID;
    private DataGridRow? m_row;

    public DealRecord(Deal deal, string connectionName)
    {
        m_connectionName = connectionName;

        m_symbol = deal.Symbol;
        m_symbolName = deal.Symbol.Title;
        m_tickSizeFormat = deal.Symbol.TickSizeFormatSeparated;
        m_stepSizeFormat = deal.Symbol.StepSizeFormatSeparated;
        // Assigned through the setter so that SymbolTypeTitle is filled from the type's label.
        AssetType = deal.Symbol.Type;
        m_openTime = deal.OpenTime;
        m_closeTime = deal.CloseTime;
        m_openPriceLong = deal.OpenPriceLong;
        m_closePriceLong = deal.ClosePriceLong;
        m_openPrice = deal.OpenPrice;
        m_closePrice = deal.ClosePrice;
        m_side = deal.Side;
        m_maxQuantityLong = deal.MaxQuantity;
        // The long MaxQuantity is kept as MaxQuantityLong. The decimal shown in the grid comes
        // from the symbol's GetRealQuantity conversion.
        m_maxQuantity = deal.Symbol.GetRealQuantity(deal.MaxQuantity);
        m_profit = deal.Profit;
        m_fee = deal.Fee;
        // Set last, through the setter, which also assigns FinancialResultBrush. Nothing else in
        // the constructor sets the brush.
        FinRes = deal.FinRes;
    }

    public int RowID
    {
        get => m_rowID;
        set => m_rowID = value;
    }

    /// <summary>
    /// Each set, even with an unchanged value, reassigns SymbolTypeTitle. That property raises a
    /// notification only if the label text differs.
    /// </summary>
    public SymbolType AssetType
    {
        get => m_symbolType;
        set
        {
            RaiseAndSetIfChanged(ref m_symbolType, value);
            SymbolTypeTitle = m_symbolType.GetLabel();
        }
    }

    /// <summary>
    /// NotMapped tells mapping layers that honour the attribute, such as Entity Framework, to leave
    /// this property out.
    /// </summary>
    [NotMapped]
    public Symbol Symbol
    {
        get => m_symbol;
    }

    public string SymbolTypeTitle
    {
        get => m_symbolTypeTitle;
        set => RaiseAndSetIfChanged(ref m_symbolTypeTitle, value);
    }

    public string ConnectionName
    {
        get => m_connectionName;
        set => RaiseAndSetIfChanged(ref m_connectionName, value);
    }

    public string SymbolName
    {
        get => m_symbolName;
        set => RaiseAndSetIfChanged(ref m_symbolName, value);
    }

    public string TickSizeFormat
    {
        get => m_tickSizeFormat;
    }

    public string StepSizeFormat
    {
        get => m_stepSizeFormat;
    }

    public DateTime OpenTime
    {
        get => m_openTime;
        set => RaiseAndSetIfChanged(ref m_openTime, value);
    }

    public DateTime CloseTime
    {
        get => m_closeTime;
        set => RaiseAndSetIfChanged(ref m_closeTime, value);
    }

    public long OpenPriceLong
    {
        get => m_openPriceLong;
    }

    public decimal OpenPrice
    {
        get => m_openPrice;
        set => RaiseAndSetIfChanged(ref m_openPrice, value);
    }

    public long ClosePriceLong
    {
        get => m_closePriceLong;
    }

    public decimal ClosePrice
    {
        get => m_closePrice;
        set => RaiseAndSetIfChanged(ref m_closePrice, value);
    }

    public OrderSide Side
    {
        get => m_side;
        set => RaiseAndSetIfChanged(ref m_side, value);
    }

    public long MaxQuantityLong
    {
        get => m_maxQuantityLong;
    }

    public decimal MaxQuantity
    {
        get => m_maxQuantity;
        set => RaiseAndSetIfChanged(ref m_maxQuantity, value);
    }

    public decimal Profit
    {
        get => m_profit;
        set => RaiseAndSetIfChanged(ref m_profit, value);
    }

    public decimal Fee
    {
        get => m_fee;
        set
        {
            // RaiseAndSetIfChanged returns whether the value changed, so FeeValueString is
            // re-announced only on a real change.
            if (RaiseAndSetIfChanged(ref m_fee, value))
            {
                RaisePropertyChanged(nameof(FeeValueString));
            }
        }
    }

    /// <summary>
    /// Spot fees use the commission formatter. Other types use TickSizeFormat with invariant
    /// culture, so the decimal separator does not depend on the user's locale.
    /// </summary>
    public string FeeValueString
    {
        get => m_symbolType == SymbolType.Spot ?
            NumericUtility.FormatUSDTCommission(Fee) :
            Fee.ToString(TickSizeFormat, NumericUtility.InvariantCultureInfo);
    }

    public decimal FinRes
    {
        get => m_finRes;
        set
        {
            RaiseAndSetIfChanged(ref m_finRes, value);

            // Math.Sign gives -1, 0 or 1 for a decimal, choosing the negative, zero or positive
            // brush.
            FinancialResultBrush = Math.Sign(m_finRes) switch
            {
                -1 => ColorsUtility.NegativeValueBrush,
                0 => ColorsUtility.ZeroValueBrush,
                1 => ColorsUtility.PositiveValueBrush,
                _ => throw new InvalidOperationException(nameof(m_finRes)),
            };
        }
    }

    public SolidColorBrush FinancialResultBrush
    {
        get => m_financialResultBrush;
        set => RaiseAndSetIfChanged(ref m_financialResultBrush, value);
    }

    public DataGridRow? Row
    {
        get => m_row;
        set => m_row = value;
    }

    /// <summary>
    /// Joins the fields with commas and no quoting or escaping. Times and decimals use the current
    /// culture's formatting.
    /// </summary>
    public override string ToString()
    {
        return $"{m_connectionName}," +
               $"{m_symbolName}," +
               $"{m_openTime}," +
               $"{m_closeTime}," +
               $"{m_openPrice}," +
               $"{m_closePrice}," +
               $"{m_side}," +
               $"{m_maxQuantity}," +
               $"{m_profit}," +
               $"{m_fee}," +
               $"{m_finRes}";
    }

    /// <summary>
    /// The stored times are left as they are. Raising PropertyChanged makes bindings re-read
    /// OpenTime and CloseTime and display them again.
    /// </summary>
    internal void OnTimeZoneChanged()
    {
        RaisePropertyChanged(nameof(OpenTime));
        RaisePropertyChanged(nameof(CloseTime));
    }
}
