using System.Collections.Generic;
using TradeApp.Models.Notification;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

/// <summary>
/// класс для хранения информации об исключении при вызове REST API биржи
/// </summary>
/// <param name="appNotification">внутреннее уведомление приложения</param>
/// <param name="exchangeId">Id экземпляра биржи</param>
/// <param name="outputType">Тип вывода уведомления</param>
sealed class AppRestExceptionInfo(AppNotification appNotification, object exchangeId = null, NotificationOutputType outputType = NotificationOutputType.Global)
{
    public AppNotification AppNotification { get; init; } = appNotification;
    /// <summary>
    /// Exchange id is kept as object, so callers must agree on its runtime type.
    /// </summary>
    public object ExchangeID { get; init; } = exchangeId;
    public NotificationOutputType OutputType { get; init; } = outputType;
    /// <summary>
    /// Holds the translated text of AppNotification; empty until set.
    /// </summary>
    public string NotificationMessage { get; set; } = string.Empty; // перевод внутреннего уведомления приложения
    public string KnowledgeBaseLink { get; set; }
    public bool IsSilent { get; set; } = false;
    /// <summary>
    /// Null until set, so readers must check before use.
    /// </summary>
    public List<object> LogParams { get; set; } = null;

    public AppRestExceptionInfo(AppNotification appNotification, object exchangeId, NotificationOutputType outputType, bool isSilent)
        : this(appNotification, exchangeId, outputType)
    {
        // The primary constructor leaves IsSilent false; this overload is the only constructor
        // that sets it.
        IsSilent = isSilent;
    }
}
