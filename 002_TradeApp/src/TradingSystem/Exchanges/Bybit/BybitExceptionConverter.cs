/*
 * Turns Bybit API error codes and messages into AppRestExceptionInfo values that tell the app
 * which notification to show and where to show it. The constructor fills one dictionary from three
 * fill methods. Convert tries that dictionary first, then checks the message for a rate-limit
 * phrase, then handles code 10001 by its message text, and otherwise falls back to a generic
 * unspecified error. A separate static path, ProcessRestrictedLocationException, recognises
 * location-restriction codes. It marks the exchange's market data provider as disabled the first
 * time, logs it and publishes a notification.
 */
using System;
using System.Collections.Generic;
using TradeApp.Core.Enums;
using global::Braroro.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

using TradeApp.Core;
/// <summary>
/// Implements the exchange converter interface for Bybit. All per-code results are built once in
/// the constructor, and Convert returns the stored instances for those codes, so callers share
/// them.
/// </summary>
internal sealed class BybitExceptionConverter : IExchangeExceptionConverter
{
    /// <summary>
    /// Keyed by the Bybit error code. Each stored entry passes that same code as its second
    /// constructor argument. Entries built on the fly in Convert pass null there instead.
    /// </summary>
    private readonly Dictionary<int, AppRestExceptionInfo> _exceptions = [];

    /// <summary>
    /// All three fill methods call Dictionary.Add on the same map, so a code may appear in only one
    /// of them. Adding a code that is already present throws ArgumentException and fails
    /// construction of the converter.
    /// </summary>
    public BybitExceptionConverter()
    {
        FillExceptionLexemes();
        FillRestExceptionLexemes();
        FillFootprints();
    }

    /// <summary>
    /// Checked only by ProcessRestrictedLocationException. Neither code is in _exceptions, so
    /// Convert sends them to the default branch. It returns the unspecified error unless the
    /// message starts with "access too frequent".
    /// </summary>
    internal static int[] RestrictedLocationCodes { get; } = [-315112, 10024];

    /// <summary>
    /// Lookup order decides the result: dictionary hit, then the rate-limit message, then the code
    /// switch. For example, code 110004 returns its stored entry whatever the message says. Code
    /// 55555 with message "Access too frequent. Try later" returns ExchangeTooManyVisits with
    /// Global output. The symbolType argument does not affect the result.
    /// </summary>
    public AppRestExceptionInfo? Convert(SymbolType symbolType, IExchangeException? exception)
    {
        // A missing exception still produces a usable result: the same generic error that unknown
        // codes get, not null.
        if (exception == null)
        {
            return GetUnspecifiedError();
        }

        // The dictionary wins over the message checks. Code 10006 is stored, so it returns its own
        // entry and knowledge-base anchor, not the on-the-fly rate-limit entry built below. Code
        // 10001 is deliberately absent from the map, so it reaches the message-driven branch of
        // the switch.
        return _exceptions.TryGetValue(exception.Code, out var lexeme)
            ? lexeme
            : !string.IsNullOrEmpty(exception.Message) && exception.Message.StartsWith("access too frequent", StringComparison.OrdinalIgnoreCase)
                ? new AppRestExceptionInfo(AppNotification.ExchangeTooManyVisits, null, NotificationOutputType.Global){KnowledgeBaseLink = "BybitExceptionTooMuchRequests"}
                : exception.Code switch
                {
                    10001 => string.IsNullOrEmpty(exception.Message) ? new AppRestExceptionInfo(AppNotification.ExchangeInvalidRequest, null, NotificationOutputType.Local) :
                                exception.Message.StartsWith("symbol is not supported", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeSymbolIsNotSupported, null, NotificationOutputType.Local){KnowledgeBaseLink = "BybitExceptionSymbolNotSupported"} :
                                exception.Message.Contains("buy position should lower than", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeStopOrderRejected, null, NotificationOutputType.Local){KnowledgeBaseLink = "KBStopOrderDeclined"} :
                                exception.Message.Contains("sell position should greater ", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeStopOrderRejected, null, NotificationOutputType.Local){KnowledgeBaseLink = "KBStopOrderDeclined"} :
                                exception.Message.StartsWith("position idx not match position mode", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeHedgingModeEnabled, null, NotificationOutputType.Global){KnowledgeBaseLink = "KBHedgeModeEnabled"} :
                                exception.Message.StartsWith("the number of contracts exceeds maximum limit ", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeLargeOrderQuantity, null, NotificationOutputType.Local) {KnowledgeBaseLink = "BybitExceptionContractsLimit"} :
                                exception.Message.StartsWith("unmatched IP", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeUnmatchedIP, null, NotificationOutputType.Global){KnowledgeBaseLink = "KBIPNotLinked"} :
                                exception.Message.StartsWith("usdc perpetual", StringComparison.OrdinalIgnoreCase) ? new AppRestExceptionInfo(AppNotification.ExchangeUSDCtoUTA, null, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty} :
                                new AppRestExceptionInfo(AppNotification.ExchangeInvalidRequest, null, NotificationOutputType.Local),
                    _ => GetUnspecifiedError(),
                };
    }

    /// <summary>
    /// Adds no Bybit-specific text: the result is always null, and bannedUntil is left exactly as
    /// the caller passed it.
    /// </summary>
    public string? FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
    {
        return null;
    }

    /// <summary>
    /// Builds a new instance on every call, with Global output and the same rate-limit
    /// knowledge-base anchor that Convert uses for "access too frequent" messages.
    /// </summary>
    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global){KnowledgeBaseLink = "BybitExceptionTooMuchRequests"};
    }

    /// <summary>
    /// Returns whether the error was a location restriction, so the caller can tell this case apart
    /// from others. The return value does not depend on whether this call was the first to flag the
    /// provider.
    /// </summary>
    internal static bool ProcessRestrictedLocationException(IExchange exchange, DefaultRestException ex)
    {
        // A DefaultRestException without an ApiException can never match, so it goes straight to
        // the false branch.
        if (ex.ApiException != null && RestrictedLocationCodes.Contains(ex.ApiException.Code))
        {
            // The flag on the market data provider acts as a once-only guard. The first
            // restricted-location error sets it, logs the event and publishes the notification.
            // Later ones skip all three steps but still return true. Nothing in this method clears
            // the flag.
            if (!exchange.MarketDataProvider.IsDisabledByRestrictedLocation)
            {
                // The flag is set before logging and publishing, so a second call that reaches
                // this check afterwards sees true and does not publish again.
                exchange.MarketDataProvider.IsDisabledByRestrictedLocation = true;

                // Logs with the exchange type so the entry names the exchange that was restricted.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeRestrictedArea, exchange.Type);

                // NotificationType.Both is combined with the exchange and the KBRestrictedLocation
                // anchor through the fluent builder. The same AppNotification value is passed to
                // both the log call and the notifier.
                var settings = new NotificationSettings(NotificationType.Both)
                    .WithExchange(exchange.Type)
                    .WithKBAnchor("KBRestrictedLocation");

                ProgramCore.Notifier.Publish(AppNotification.ExchangeRestrictedArea, settings);
            }
            // True here means only that the code matched RestrictedLocationCodes. It is returned
            // even when the provider was already flagged earlier.
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Shared fallback for a null exception and for codes that neither the dictionary nor the
    /// message checks recognise. Its second argument is null because no specific code is tied to
    /// it.
    /// </summary>
    private static AppRestExceptionInfo GetUnspecifiedError()
    {
        return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global);
    }

    /// <summary>
    /// Holds the 170xxx codes plus -1. Several codes share one notification: 170132–170134 and
    /// 170192–170194 all map to ExchangePriceFilter. Each code keeps its own entry because the code
    /// is stored inside it.
    /// </summary>
    private void FillFootprints()
    {
        // Code -1 has its own entry with NotificationOutputType.None, so it never reaches the
        // unspecified-error fallback, which uses Global output.
        _exceptions.Add(-1, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, -1, NotificationOutputType.None));
        _exceptions.Add(170001, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 170001, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170005, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 170005, NotificationOutputType.Local){KnowledgeBaseLink = "KBOrdersLimitExceeded"});
        _exceptions.Add(170007, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 170007, NotificationOutputType.None));
        _exceptions.Add(170032, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 170032, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170033, new AppRestExceptionInfo(AppNotification.ExchangeCrossMarginDisabled, 170033, NotificationOutputType.None));
        _exceptions.Add(170037, new AppRestExceptionInfo(AppNotification.ExchangeCrossMarginForCoinDisabled, 170037, NotificationOutputType.None));
        _exceptions.Add(170131, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 170131, NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"});
        _exceptions.Add(170132, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 170132, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170133, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 170133, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170134, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 170134, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170135, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170135, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170136, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170136, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170137, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170137, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        // 170124 sits out of numeric order but is still a separate key. Insertion order does not
        // affect lookups, only uniqueness matters.
        _exceptions.Add(170124, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170124, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170140, new AppRestExceptionInfo(AppNotification.ExchangeMinLotFilter, 170140, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170149, new AppRestExceptionInfo(AppNotification.ExchangeCreateOrderRejected, 170149, NotificationOutputType.None));
        _exceptions.Add(170150, new AppRestExceptionInfo(AppNotification.ExchangeCancelOrderRejected, 170150, NotificationOutputType.None));
        _exceptions.Add(170151, new AppRestExceptionInfo(AppNotification.ExchangeMarketClosed, 170151, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170157, new AppRestExceptionInfo(AppNotification.ExchangeSymbolTradingDisabled, 170157, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170191, new AppRestExceptionInfo(AppNotification.ExchangeCancelOrderRejected, 170191, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170192, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 170192, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170193, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 170193, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170194, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 170194, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170197, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170197, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170198, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170198, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170199, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170199, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170200, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 170200, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170222, new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 170222, NotificationOutputType.None));
        _exceptions.Add(170228, new AppRestExceptionInfo(AppNotification.ExchangeMaxOrderExceeded, 170228, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170234, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 170234, NotificationOutputType.None));
        _exceptions.Add(170201, new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabled, 170201, NotificationOutputType.None));
        _exceptions.Add(170203, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 170203, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170204, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 170204, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170206, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 170206, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170208, new AppRestExceptionInfo(AppNotification.ExchangeMaxStopOrderLimit, 170208, NotificationOutputType.Local){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(170241, new AppRestExceptionInfo(AppNotification.ExchangeRiskDisclosureSign, 170241, NotificationOutputType.Global){KnowledgeBaseLink = "BybitException170241"});
    }

    /// <summary>
    /// Holds the 10002–10016 codes. Code 10001 is not added here, which is what lets Convert
    /// inspect its message text instead.
    /// </summary>
    private void FillExceptionLexemes()
    {
        _exceptions.Add(10002, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 10002, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(10003, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 10003, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(10004, new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, 10004, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(10005, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKeyPermission, 10005, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(10006, new AppRestExceptionInfo(AppNotification.ExchangeTooManyVisits, 10006, NotificationOutputType.Global){KnowledgeBaseLink = "KBTooManyRequests"});
        _exceptions.Add(10007, new AppRestExceptionInfo(AppNotification.ExchangeNoTradingPermissions, 10007, NotificationOutputType.Global){KnowledgeBaseLink = "KBNoTradingPermissions"});
        _exceptions.Add(10008, new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabledBySymbol, 10008, NotificationOutputType.Local){KnowledgeBaseLink = "KBTradingDisabledBySymbol"});
        _exceptions.Add(10009, new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabled, 10009, NotificationOutputType.None));
        _exceptions.Add(10016, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 10016, NotificationOutputType.None));
    }

    /// <summary>
    /// Holds the 30xxx, 33xxx and 110xxx codes, plus two outside those ranges. Codes 110004, 110007
    /// and 110012 all map to ExchangeBalanceNotSufficient with the same knowledge-base anchor.
    /// </summary>
    private void FillRestExceptionLexemes()
    {
        _exceptions.Add(30135, new AppRestExceptionInfo(AppNotification.ExchangeLeverageRatio, 30135, NotificationOutputType.Global){KnowledgeBaseLink = "BybitException30135"});
        _exceptions.Add(30136, new AppRestExceptionInfo(AppNotification.ExchangeLeverageRatio, 30136, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(30228, new AppRestExceptionInfo(AppNotification.ExchangeSymbolDelisted, 30228, NotificationOutputType.Local){KnowledgeBaseLink = "BybitException30228"});
        _exceptions.Add(33004, new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyExpired, 33004, NotificationOutputType.Global){KnowledgeBaseLink = "BybitException33004"});
        _exceptions.Add(110001, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 110001, NotificationOutputType.None));
        _exceptions.Add(110003, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 110003, NotificationOutputType.Local){KnowledgeBaseLink = "KBOrderPriceIsTooBigOrTooLow"});
        _exceptions.Add(110004, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 110004, NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"});
        _exceptions.Add(110007, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 110007, NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"});
        _exceptions.Add(110009, new AppRestExceptionInfo(AppNotification.ExchangeMaxStopOrderLimit, 110009, NotificationOutputType.Local){KnowledgeBaseLink = "KBStopOrdersLimitExceeded"});
        _exceptions.Add(110012, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 110012, NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"});
        _exceptions.Add(110013, new AppRestExceptionInfo(AppNotification.ExchangeRiskLimitLevel, 110013, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(110020, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 110020, NotificationOutputType.Local){KnowledgeBaseLink = "KBOrdersLimitExceeded"});
        _exceptions.Add(110045, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 110045, NotificationOutputType.Global){KnowledgeBaseLink = string.Empty});
        _exceptions.Add(110074, new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabledByPremarket, 110074, NotificationOutputType.Local){KnowledgeBaseLink = "KBTradingDisabledByPremarket"});
        _exceptions.Add(110087, new AppRestExceptionInfo(AppNotification.ExchangeLeverageRatio, 110087, NotificationOutputType.Global){KnowledgeBaseLink = "BybitException110087"});
        _exceptions.Add(110090, new AppRestExceptionInfo(AppNotification.ExchangeMaxLeverageRatioShort, 110090, NotificationOutputType.Global){KnowledgeBaseLink = "KBPositionLeverageExceeded"});
        _exceptions.Add(110092, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 110092, NotificationOutputType.Local){KnowledgeBaseLink = "KBStopOrderDeclined"});
        // A seven-digit code fits in an int key like the others. Its None output matches the -1
        // entry rather than the Global fallback.
        _exceptions.Add(3400214, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 3400214, NotificationOutputType.None));
        // Negative keys are looked up by exact value, so -110012 and 110012 are different entries
        // with different notifications.
        _exceptions.Add(-110012, new AppRestExceptionInfo(AppNotification.ExchangeMaxLeverageRatioShort, -110012, NotificationOutputType.Global){KnowledgeBaseLink = "InsufficientLeverageLink"});
    }
}
