/*
 * Turns one asset balance from a connection into a grid row. The constructor copies the connection
 * id, the asset name and the total, available and locked balances. It passes only AssetType
 * through its setter, to fill the type title. Fee and FinRes start at zero and can be set later
 * through their setters. Setting FinRes recalculates the brush from the value's sign.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.Tables.TradingTables;

internal sealed class FinancialResultRecord : ViewModelBase
{
    private AssetType m_assetType;
    private string m_connectionName = string.Empty;
    private decimal m_fee;
    private decimal m_totalBalance;
    private decimal m_availableBalance;
    private decimal m_lockedBalance;
    private decimal m_finRes;
    private SolidColorBrush m_financialResultBrush;
    private string m_symbolTypeTitle = string.Empty;

    /// <summary>
    /// The connection id and asset name are fixed at construction and are read through getters
    /// only.
    /// </summary>
    private readonly Guid m_connectionId;
    private readonly string m_assetName;

    private int m_rowID;
    private DataGridRow? m_row;

    public FinancialResultRecord(Asset asset, string connectionName)
    {
        m_connectionId = asset.ConnectionId;
        m_connectionName = connectionName;
        m_assetName = asset.Name;
        m_totalBalance = asset.TotalBalance;
        m_availableBalance = asset.AvailableBalance;
        m_lockedBalance = asset.LockedBalance;
        // Goes through the setter so that SymbolTypeTitle gets the type's label.
        AssetType = asset.Type;
        // The constructor leaves FinRes at zero, so the brush is set directly to the zero brush to
        // match.
        m_financialResultBrush = ColorsUtility.ZeroValueBrush;
    }

    public int RowID
    {
        get => m_rowID;
        set => m_rowID = value;
    }

    public Guid ConnectionID
    {
        get => m_connectionId;
    }

    public AssetType AssetType
    {
        get => m_assetType;
        set
        {
            RaiseAndSetIfChanged(ref m_assetType, value);
            SymbolTypeTitle = m_assetType.GetLabel();
        }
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

    public string AssetName
    {
        get => m_assetName;
    }

    public decimal Fee
    {
        get => m_fee;
        set => RaiseAndSetIfChanged(ref m_fee, value);
    }

    public decimal TotalBalance
    {
        get => m_totalBalance;
        set => RaiseAndSetIfChanged(ref m_totalBalance, value);
    }

    public decimal AvailableBalance
    {
        get => m_availableBalance;
        set => RaiseAndSetIfChanged(ref m_availableBalance, value);
    }

    public decimal LockedBalance
    {
        get => m_lockedBalance;
        set => RaiseAndSetIfChanged(ref m_lockedBalance, value);
    }

    public decimal FinRes
    {
        get => m_finRes;
        set
        {
            RaiseAndSetIfChanged(ref m_finRes, value);

            // Math.Sign on a decimal returns -1, 0 or 1. Negative, zero and positive results each
            // get their own brush.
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

    /// <summary>
    /// RowID and Row are plain fields that raise no notifications.
    /// </summary>
    public DataGridRow? Row
    {
        get => m_row;
        set => m_row = value;
    }
}
