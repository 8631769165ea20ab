/*
 * Turns one portfolio into a row that a data grid can bind to. The constructor copies fixed
 * identifiers and names into readonly fields. It then passes the money figures through the
 * property setters, so each setter's RaiseAndSetIfChanged can notify bound views when a later
 * update changes a value. Setting FinRes also picks the result brush from the value's sign. The
 * board name is cleaned once, when the row is built, by dropping every "MOEX" word.
 */
using System;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Media;

using TradeApp.Core.Utils;
using TradeApp.ViewModels;

using Braroro.Enums;
using Braroro.Utils;

using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

namespace TradeApp.Models.Tables.TradingTables;

internal sealed class AccountRecord : ViewModelBase
{
    private decimal m_availableBalance;
    private decimal m_buyingPower;
    private decimal m_freeMargin;
    private decimal m_usedMargin;
    private decimal m_balance;
    private decimal m_drawdown;
    private SolidColorBrush m_financialResultBrush;

    /// <summary>
    /// The identifiers and names never change after construction, so they have getters only and
    /// raise no notifications.
    /// </summary>
    private readonly int m_accountId;
    private readonly int m_boardId;
    private readonly string m_accountName;
    private readonly string m_boardName;

    private int m_rowID;
    private DataGridRow? m_row;

    /// <summary>
    /// Throws ArgumentNullException if portfolio is null. The names are not checked, and
    /// FormatBoardName dereferences boardName.
    /// </summary>
    internal AccountRecord(PropBraroroPortfolio portfolio, string accountName, string boardName)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        m_accountId = portfolio.AccountId;
        m_boardId = portfolio.BoardId;
        m_accountName = accountName;
        m_boardName = FormatBoardName(boardName);

        Balance = portfolio.Balance;
        Drawdown = portfolio.Drawdown;
        BuyingPower = portfolio.BuyingPower;
        FreeMargin = portfolio.FreeMargin;
        UsedMargin = portfolio.UsedMargin;
        // FinRes is assigned through its setter so that the setter also gives FinancialResultBrush
        // a value. m_financialResultBrush has no initializer.
        FinRes = portfolio.FinRes;
    }

    public int AccountId
    {
        get => m_accountId;
    }

    public int BoardId
    {
        get => m_boardId;
    }
    
    public string AccountName
    {
        get => m_accountName;
    }

    public string BoardName
    {
        get => m_boardName;
    }

    public decimal Balance
    {
        get => m_balance;
        set => RaiseAndSetIfChanged(ref m_balance, value);
    }

    public decimal Drawdown
    {
        get => m_drawdown;
        set => RaiseAndSetIfChanged(ref m_drawdown, value);
    }

    public decimal BuyingPower
    {
        get => m_buyingPower;
        set => RaiseAndSetIfChanged(ref m_buyingPower, value);
    }

    public decimal FreeMargin
    {
        get => m_freeMargin;
        set => RaiseAndSetIfChanged(ref m_freeMargin, value);
    }

    public decimal UsedMargin
    {
        get => m_usedMargin;
        set => RaiseAndSetIfChanged(ref m_usedMargin, value);
    }

    /// <summary>
    /// FinRes is stored in the field m_availableBalance. The brush is recalculated on every set,
    /// even when the value does not change.
    /// </summary>
    public decimal FinRes
    {
        get => m_availableBalance;
        set
        {
            RaiseAndSetIfChanged(ref m_availableBalance, value);

            // Math.Sign on a decimal returns only -1, 0 or 1, so only these three arms can match.
            FinancialResultBrush = Math.Sign(m_availableBalance) switch
            {
                -1 => ColorsUtility.NegativeValueBrush,
                0 => ColorsUtility.ZeroValueBrush,
                1 => ColorsUtility.PositiveValueBrush,
                _ => throw new InvalidOperationException(nameof(m_availableBalance)),
            };
        }
    }

    public SolidColorBrush FinancialResultBrush
    {
        get => m_financialResultBrush;
        set => RaiseAndSetIfChanged(ref m_financialResultBrush, value);
    }

    /// <summary>
    /// RowID and Row are plain fields with no change notification.
    /// </summary>
    public int RowID
    {
        get => m_rowID;
        set => m_rowID = value;
    }

    public DataGridRow? Row
    {
        get => m_row;
        set => m_row = value;
    }

    /// <summary>
    /// Splits on spaces, trims each part and skips empty parts. It drops parts equal to "MOEX" in
    /// any case, then joins the rest with single spaces. Example: " moex  Futures " becomes
    /// ["moex", "Futures"], then ["Futures"], giving "Futures". A word such as "MOEXF" is kept.
    /// </summary>
    internal static string FormatBoardName(string boardName)
    {
        return string.Join(' ', boardName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !string.Equals(part, "MOEX", StringComparison.OrdinalIgnoreCase)));
    }
}
