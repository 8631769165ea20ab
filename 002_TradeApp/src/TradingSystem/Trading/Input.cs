/*
 * Defines the request messages passed to the trading layer: cancelling one order, cancelling
 * orders for a symbol on one exchange connection, cancelling all orders, placing an order, placing
 * a spot close order, modifying orders, and closing a position, plus event args that carry a
 * changed financial result. Most requests carry an optional SourceID alongside their payload.
 */
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal sealed class InputCancelOrder(Order order)
{
    public Order Order { get; set; } = order;
    /// <summary>
    /// Read through from Order on every access, so assigning a different Order also changes this
    /// ID.
    /// </summary>
    public string ClientOrderID => Order.ClientID;
    public string SourceID { get; set; }
}

internal sealed class InputCancelOrders(Symbol symbol, Guid exchangeConnectionID, string? sourceID = null)
{
    public Symbol Symbol { get; set; } = symbol;
    public Guid ExchangeConnectionID { get; set; } = exchangeConnectionID;
    /// <summary>
    /// Stays null when no source is passed to the constructor.
    /// </summary>
    public string SourceID { get; set; } = sourceID;
}

internal sealed class InputCancelAllOrders()
{
}

internal sealed class InputPlaceOrder(Order order)
{
    public Order Order { get; set; } = order;
    public string SourceID { get; set; }

    /// <summary>
    /// Позиция, к которой привязаны отменяемые ордера
    /// </summary>
    public Position RelatedPosition { get; set; }
}

internal sealed class InputPlaceSpotCloseOrder(Order order)
{
    public Order Order { get; set; } = order;
    public string SourceID { get; set; }

    /// <summary>
    /// Позиция, к которой привязаны отменяемые ордера
    /// </summary>
    public Position RelatedPosition { get; set; }
}

internal sealed class InputModifyOrders(List<Order> orders, List<Order> originalOrders)
{
    public List<Order> ModifiedOrders { get; init; } = orders;
    public List<Order> OriginalOrders { get; init; } = originalOrders;
    public string SourceID { get; set; }

    #region Вычисляемые свойства
    /// <summary>
    /// Taken from the first modified order only, so the list must not be empty, or reading this
    /// throws, and all orders are assumed to share one symbol type.
    /// </summary>
    public SymbolType SymbolType => ModifiedOrders[0].Symbol.Type;
    /// <summary>
    /// Also read from the first modified order, with the same non-empty requirement.
    /// </summary>
    public Guid ExchangeConnectionID => ModifiedOrders[0].ExchangeConnectionID;
    #endregion

}

/// <summary>
/// Сообщение для закрытия позиции
/// </summary>
/// <param name="position">Позиция для закрытия</param>
internal sealed class InputClosePositionMessage(Position position, string sourceID = null)
{
    internal Position Position { get; set; } = position;

    internal string SourceID { get; set; } = sourceID;
}
#region finance
internal sealed class FinancialResultChangedEventArgs(decimal financialResult) : EventArgs
{
    /// <summary>
    /// Handler delegate nested here so subscribers receive the new decimal result through these
    /// args.
    /// </summary>
    public delegate void FinancialResultChangedEventHandler(object sender, FinancialResultChangedEventArgs e);
    public decimal FinancialResult { get; } = financialResult;
}
#endregion
