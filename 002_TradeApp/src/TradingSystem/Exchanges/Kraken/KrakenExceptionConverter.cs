/*
 * Maps Kraken REST errors to application notification info for the shared
 * IExchangeExceptionConverter contract. Convert looks the exception code up in _knownExceptions.
 * If the code is absent, or no exception is given, it falls back to a new unspecified-error info.
 * The too-many-requests case has its own fixed global result, and no Kraken-specific notification
 * text is produced.
 */
using System.Collections.Generic;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kraken;

internal sealed class KrakenExceptionConverter :
    IExchangeExceptionConverter
{
    private readonly Dictionary<int, AppRestExceptionInfo> _knownExceptions;

    public KrakenExceptionConverter()
    {
        _knownExceptions = new Dictionary<int, AppRestExceptionInfo>();
    }

    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException? exception)
    {
        if (exception == null)
            return UnspecifiedAppRestException();


        return _knownExceptions.GetValueOrDefault(exception.Code) ?? UnspecifiedAppRestException();
    }

    /// <summary>
    /// Returns null and leaves bannedUntil unchanged.
    /// </summary>
    public string? FillSpecificNotification(IExchangeException apiException, string restMessage, Order order,
        ref DateTime? bannedUntil)
    {
        return null;
    }

    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null,
            NotificationOutputType.Global);
    }

    private static AppRestExceptionInfo UnspecifiedAppRestException() =>
        new(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
        {
            KnowledgeBaseLink = string.Empty
        };
}
