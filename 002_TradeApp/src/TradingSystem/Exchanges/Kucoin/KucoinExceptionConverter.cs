/*
 * Maps error codes returned by the KuCoin exchange to the app's notification descriptors. The
 * constructor fills one code-keyed table from two loaders. Convert looks codes up there and falls
 * back to a generic unspecified-error descriptor for a null exception or an unknown code.
 * FillSpecificNotification builds a localized message for code 300011 only, pulling numbers out of
 * the exchange's message text and formatting them into a localized template.
 */
using TradeApp.Core;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using System.Text.RegularExpressions;

namespace TradeApp.TradingSystem.Exchanges.Kucoin;

internal sealed class KucoinExceptionConverter : IExchangeExceptionConverter
{
    /// <summary>
    /// Matches whitespace followed by an integer or decimal number; the leading whitespace is part
    /// of each match, hence the Trim when matches are collected.
    /// </summary>
    private readonly Regex rgxOnlyMoneys = new(@"\s+\d+(\.\d+)?");
    
    /// <summary>
    /// Shared by both loaders; codes must be unique across them, since Dictionary.Add throws on a
    /// duplicate key and the constructor would then fail.
    /// </summary>
    private readonly Dictionary<int, AppRestExceptionInfo> _exceptions = new();

    public KucoinExceptionConverter()
    {
        LoadExceptionsPublic();
        LoadExceptionsPrivate();
    }
    
    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
    {
        // A null exception yields the generic descriptor rather than throwing.
        if(exception == null) return GetDefaultException();

        return GetExceptionInfoForCode(_exceptions, exception.Code);
    }

    public string FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, 
        ref DateTime? bannedUntil)
    {
        if(apiException == null) 
            return null;
        
        var notification = apiException.Code switch
        {
            300011 => GetDynamicMessageFromMessage(restMessage, "ExchangeUpPriceFilterNotification", "ExchangeUpPriceThanFilterNotifcation"),
            _ => null
        };

        return notification;
    }
    
    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
    }

    private static AppRestExceptionInfo GetExceptionInfoForCode(Dictionary<int, AppRestExceptionInfo> exceptions, int code)
    {
        if(exceptions.TryGetValue(code, out var exceptionInfo))
            return exceptionInfo;

        return GetDefaultException();
    }

    private static AppRestExceptionInfo GetDefaultException()
    {
        // Builds a fresh instance on each call, so callers never share the default object.
        return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty };
    }

    private void LoadExceptionsPublic()
    {
        _exceptions.Add(100004, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 100004, NotificationOutputType.None));
        _exceptions.Add(330009, new AppRestExceptionInfo(AppNotification.ExchangeMinLeverageFilter, 330009, NotificationOutputType.Local));
        _exceptions.Add(330005, new AppRestExceptionInfo(AppNotification.ExchangeWrongMarginMode, 330005, NotificationOutputType.Local){KnowledgeBaseLink = "KBWrongMarginMode"});
        _exceptions.Add(300011, new AppRestExceptionInfo(AppNotification.ExchangeUpPriceFilter, 300011, NotificationOutputType.Local){KnowledgeBaseLink = "KBOrderNotHigher"});
        _exceptions.Add(200004, new AppRestExceptionInfo(AppNotification.ExchangeMarginNotSufficient, 200004, NotificationOutputType.Local){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"});
        _exceptions.Add(330008, new AppRestExceptionInfo(AppNotification.ExcangeExceedLeverage, 330008, NotificationOutputType.Local){KnowledgeBaseLink = "KBExceedLeverage"});
        _exceptions.Add(330012, new AppRestExceptionInfo(AppNotification.ExchangeHedgeModeError, 330012, NotificationOutputType.Global){KnowledgeBaseLink = "KBHedgeModeEnabled"});
        _exceptions.Add(400002, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 400002, NotificationOutputType.None));
    }

    private void LoadExceptionsPrivate()
    {
        _exceptions.Add(400100, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 400100, NotificationOutputType.None));
    }

    private string GetDynamicMessageFromMessage(string restMessage, string source, string template)
    {
        // For example, "price 12.5 must not exceed 10" gives matches " 12.5" and " 10", trimmed to
        // "12.5" and "10", which fill placeholders {0} and {1} of the template.
        var moneyString = rgxOnlyMoneys.Matches(restMessage);
        if(moneyString.Count == 0)
            return ProgramCore.Localizer[source];
        
        var matchesList = new List<string>();
        
        foreach(Match m in moneyString)
            matchesList.Add(m.Value.Trim());
        
        // Invariant culture keeps the formatting independent of the current culture; the matched
        // strings go in as text, unparsed.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                ProgramCore.Localizer[template],
                matchesList.ToArray());
    }
}
