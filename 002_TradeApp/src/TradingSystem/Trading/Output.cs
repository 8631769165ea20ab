/*
 * Defines the result messages the trading layer sends back: a connection status report for one
 * symbol type, results of cancel-all and single-order cancels, a cancel-modify wrapper for an
 * order, and event args carrying the open order count.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

/// <summary>
/// Сообщение о статусе подключения к бирже.
/// </summary>
/// <param name="UserConnection">Подключение для торговли пользователя.</param>
/// <param name="ConnectionStatus">Статус подключения.</param>
/// <param name="SymbolType">Тип символа.</param>
internal sealed record ExchangeUserConnectionStatusMessage(IExchangeUserConnection UserConnection, SymbolType SymbolType, ConnectionStatus ConnectionStatus);

internal sealed class OutputCancelAllOrders()
{
    public bool IsSuccess { get; set; }
}

internal sealed class OutputCancelModifyOrder(Order order)
{
    public Order Order { get; set; } = order;
}

internal sealed class OutputCancelOrder()
{
    /// <summary>
    /// Falls back to an empty string while CancelOrder is unset, so readers never get null.
    /// </summary>
    public string ClientOrderID => CancelOrder?.ClientID ?? string.Empty;
    public Order CancelOrder { get; set; }
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Set separately from IsSuccess; nothing in this class links the two flags.
    /// </summary>
    public bool OrderNotExist { get; set; }
}

internal sealed class OrdersAmountChangedEventArgs(int openOrdersAmount) : EventArgs
{
    public delegate void OrdersAmountChangedEventHandler(object sender, OrdersAmountChangedEventArgs e);
    /// <summary>
    /// Open order count captured when the args are created; it cannot change afterwards.
    /// </summary>
    public int OpenOrdersAmount { get; } = openOrdersAmount;
}
