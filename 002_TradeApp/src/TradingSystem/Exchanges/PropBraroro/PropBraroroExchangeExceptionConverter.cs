/*
 * Maps every exchange exception and every rate-limit case to the same generic unspecified-error
 * notification with global output, without looking at the exception or the symbol type.
 */
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

internal sealed class PropBraroroExchangeExceptionConverter : IExchangeExceptionConverter
{
    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
    {
        return GetExceptionInfo();
    }
    
    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return GetExceptionInfo();
    }
    
    public string? FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
    {
        // There is no exchange-specific notification, so null is returned and bannedUntil is left
        // unchanged.
        return null;
    }
    
    
    private static AppRestExceptionInfo GetExceptionInfo()
    {
        return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global);
    }
}
