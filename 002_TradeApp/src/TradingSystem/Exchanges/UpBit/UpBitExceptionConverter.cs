/*
 * Maps UpBit REST errors to app notification info. A null exception, or any code not found in the
 * private code map, gives a global unspecified-error result; the constructor leaves that map
 * empty.
 */
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.UpBit;

internal sealed class UpBitExceptionConverter : IExchangeExceptionConverter
{
    private readonly Dictionary<int, AppRestExceptionInfo> _exchangeCodeMap = new();

    public UpBitExceptionConverter()
    {
    }

    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException? exception)
    {
        if (exception == null)
            return GetUnspecifiedException();

        return GetByCode(_exchangeCodeMap, exception.Code);
    }

    /// <summary>
    /// There is no UpBit-specific text: this always returns null and leaves bannedUntil unchanged.
    /// </summary>
    public string? FillSpecificNotification(IExchangeException? apiException, string restMessage, Order order,
        ref DateTime? bannedUntil)
    {
        return null;
    }

    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null,
            NotificationOutputType.Global);
    }

    /// <summary>
    /// Looks the code up in the given map and falls back to the unspecified error when it is
    /// absent.
    /// </summary>
    private static AppRestExceptionInfo GetByCode(Dictionary<int, AppRestExceptionInfo> exceptionMap, int code)
    {
        if (exceptionMap.TryGetValue(code, out var exceptionInfo))
            return exceptionInfo;

        return GetUnspecifiedException();
    }

    /// <summary>
    /// Builds a new instance on every call, with an empty knowledge-base link.
    /// </summary>
    private static AppRestExceptionInfo GetUnspecifiedException()
    {
        return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
        {
            KnowledgeBaseLink = string.Empty
        };
    }
}
