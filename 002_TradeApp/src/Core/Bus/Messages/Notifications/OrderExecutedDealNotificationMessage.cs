namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Уведомление исполнения сделки.
/// </summary>
internal readonly struct OrderExecutedDealNotificationMessage
{
    /// <param name="deal">Новая сделка.</param>
    /// <param name="symbol">Инструмент торгов.</param>
    /// <param name="isReversal">Флаг разворота позиции.</param>
    /// <param name="closingFillClientOrderId">ClientOrderId ордера, отработавшего закрывающий fill.</param>
    public OrderExecutedDealNotificationMessage(
        TradeApp.Models.TradingSystem.Deal deal,
        TradeApp.Models.TradingSystem.Symbol symbol,
        bool isReversal,
        string? closingFillClientOrderId)
    {
        Deal = deal;
        Symbol = symbol;
        IsReversal = isReversal;
        ClosingFillClientOrderId = closingFillClientOrderId;
    }

    public TradeApp.Models.TradingSystem.Deal Deal { get; init; }

    public TradeApp.Models.TradingSystem.Symbol Symbol { get; init; }

    /// <summary>
    /// Supplied by the sender; nothing here derives it from Deal or Symbol.
    /// </summary>
    public bool IsReversal { get; init; }

    /// <summary>
    /// Stored as given with no check, so handlers must handle null here.
    /// </summary>
    public string? ClosingFillClientOrderId { get; init; }
}
