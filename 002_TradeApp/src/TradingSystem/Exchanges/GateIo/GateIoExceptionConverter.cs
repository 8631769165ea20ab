/*
 * Translates Gate.io REST error labels into the app's notification records and localized
 * user-facing text. Convert looks the label up in a case-insensitive table, which the constructor
 * builds once, and falls back to a fresh unspecified-error record when the label is missing or
 * unknown. For two INVALID_PARAM_VALUE message prefixes it also attaches a knowledge-base link.
 * FillSpecificNotification uses the same labels but returns message text, pulling a number or a
 * timestamp out of the raw REST message with the two regex fields, and returns null where no
 * specific wording applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoExceptionConverter : IExchangeExceptionConverter
{
    /// <summary>
    /// Matches each whitespace-led number in a REST message, with an optional fractional part; the
    /// leading whitespace is part of each match and is trimmed where the value is used.
    /// </summary>
    private readonly Regex mReqBalanceRegexPattern = new(@"\s+\d+(\.\d+)?");
    /// <summary>
    /// Matches a timestamp of the form yyyy-MM-ddTHH:mmZ, with minutes but no seconds, embedded in
    /// an INVALID_CURRENCY message.
    /// </summary>
    private readonly Regex mCurrencyUnavailableDateRegexPattern = new(@"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}Z");
        
    /// <summary>
    /// Keyed case-insensitively by exchange label; Convert returns these instances directly, so
    /// every caller receives the same shared object for a given label.
    /// </summary>
    private Dictionary<string, AppRestExceptionInfo> mExceptionsMap;

    public GateIoExceptionConverter()
    {
        InitExceptionMap();
    }

    /// <summary>
    /// A null exception and an unknown label both yield the unspecified error, so the result is
    /// never null.
    /// </summary>
    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
    {
        if (exception == null)
        {
            return ExchangeUnspecifiedError();
        }

        AppRestExceptionInfo appNotificationMessage = GetLocalizedMessage(exception.Label);

        // INVALID_PARAM_VALUE has no map entry, so the record modified here is always the fresh
        // unspecified-error instance and not a shared map entry; adding that label to the map
        // would make these assignments change the shared entry. The label check here is
        // case-sensitive, unlike the map lookup.
        if (exception.Label == "INVALID_PARAM_VALUE" && exception.Message is not null)
        {
            if (exception.Message.StartsWith("Your order size", StringComparison.OrdinalIgnoreCase))
            {
                appNotificationMessage.KnowledgeBaseLink = "KBVolumeXYIsLow";
            }
            else if (exception.Message.StartsWith("invalid argument: Trigger.Price must", StringComparison.OrdinalIgnoreCase))
            {
                appNotificationMessage.KnowledgeBaseLink = "KBStopOrderDeclined";
            }
        }
            
        return appNotificationMessage;
    }

    /// <summary>
    /// Builds a new record on each call, shown globally, with no exchange label attached.
    /// </summary>
    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
    }

    /// <summary>
    /// Returns localized text for labels that need wording built from the message or order, or null
    /// so the caller can use the generic text; restMessage must be non-null for INVALID_PARAM_VALUE
    /// and INVALID_CURRENCY, because StartsWith and Regex.Match are called on it.
    /// </summary>
    public string FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
    {
        if (apiException == null)
        {
            return null;
        }

        switch(apiException.Label)
        {
            case "INVALID_PARAM_VALUE":
                if (restMessage.StartsWith("Your order size", StringComparison.OrdinalIgnoreCase))
                {
                    // Wording from the order's own exchange connection takes priority; the regex
                    // parsing below runs only when there is no order, no connection, or the
                    // connection returns null.
                    if (order is not null)
                    {
                        AppRestExceptionInfo minNotionalInfo = null;
                        string reason = null;
                        IExchangeUserConnection ex = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID];
                        if (ex is not null)
                        {
                            reason = ex.GetMinNotionalNotification(order, ref minNotionalInfo);
                        }

                        if (reason is not null)
                        {
                            return reason;
                        }
                    }

                    // Needs exactly two numbers and takes the second one: for "Your order size 0.5
                    // is too small, minimum is 5" the matches are " 0.5" and " 5", and the text is
                    // formatted with "5". Any other count falls back to the generic min-notional
                    // text.
                    MatchCollection collection = mReqBalanceRegexPattern.Matches(restMessage);
                    if (collection.Count != 2)
                    {
                        return ProgramCore.Localizer["ExchangeMinNotionalErrorNotification"];
                    }

                    return string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["ExchangeMinNotionalThanErrorNotification"], collection[1].Value.Trim());
                }
                else if (restMessage.StartsWith("invalid argument: Trigger.Price must", StringComparison.OrdinalIgnoreCase))
                {
                    return ProgramCore.Localizer["ExchangeStopImmediateTriggerNotification"];
                }
                // Other INVALID_PARAM_VALUE messages fall out of the switch and return null.
                break;
            case "AUTO_TRIGGER_PRICE_LESS_LAST":
            case "AUTO_TRIGGER_PRICE_GREATE_LAST":
                return ProgramCore.Localizer["ExchangeStopImmediateTriggerNotification"];
            case "INVALID_CURRENCY":
                Match m = mCurrencyUnavailableDateRegexPattern.Match(restMessage);
                // TryParse uses the current culture and AdjustToUniversal, so a match that fails
                // to parse drops through to the message without a date instead of throwing.
                if (m.Success && DateTime.TryParse(m.Value, null, DateTimeStyles.AdjustToUniversal, out DateTime dt))
                {
                    // The UTC time is converted with the configured time zone and printed with
                    // seconds, even though the matched timestamp carries only minutes.
                    return string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["ExchangePremarketTrardingDisabledByDateNotification"], DateTimeUtility.ConvertToUTCTimeZone(dt, ProgramCore.ConfigManager.General.TimeZone).ToString(@"dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture));
                }
                return ProgramCore.Localizer["ExchangePremarketTrardingDisabledNotification"];
        }

        return null;
    }

    /// <summary>
    /// A new instance on each call, so Convert can set KnowledgeBaseLink on it without touching any
    /// other result.
    /// </summary>
    private static AppRestExceptionInfo ExchangeUnspecifiedError()
    {
        return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global);
    }

    private AppRestExceptionInfo GetLocalizedMessage(string errorMessage)
    {
        // Null, empty or whitespace labels are rejected before the lookup, because
        // Dictionary.TryGetValue throws on a null key.
        if (string.IsNullOrWhiteSpace(errorMessage) || !mExceptionsMap.TryGetValue(errorMessage, out AppRestExceptionInfo msg))
        {
            return ExchangeUnspecifiedError();
        }

        return msg;
    }

    private void InitExceptionMap()
    {
        // The collection initializer calls Add for each entry, so a duplicate label, compared
        // case-insensitively, throws when the converter is constructed. Each entry repeats its key
        // as the second argument. The output type is Global for credential, account, server and
        // balance errors, Local for order-specific ones, and None for AUTO_ORDER_NOT_FOUND.
        mExceptionsMap = new Dictionary<string, AppRestExceptionInfo>(StringComparer.OrdinalIgnoreCase)
        {
            { "INVALID_CREDENTIALS", new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, "INVALID_CREDENTIALS", NotificationOutputType.Global) },
            { "INVALID_KEY", new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, "INVALID_KEY", NotificationOutputType.Global) },
            { "IP_FORBIDDEN", new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, "IP_FORBIDDEN", NotificationOutputType.Global) },
            { "INVALID_SIGNATURE", new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, "INVALID_SIGNATURE", NotificationOutputType.Global) },
            { "REQUEST_EXPIRED", new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, "REQUEST_EXPIRED", NotificationOutputType.Global) },
            { "ACCOUNT_LOCKED", new AppRestExceptionInfo(AppNotification.ExchangeGateAccountLocked, "ACCOUNT_LOCKED", NotificationOutputType.Global){ KnowledgeBaseLink = "GateIoExceptionAccountLocked" } },
            { "USER_NOT_FOUND", new AppRestExceptionInfo(AppNotification.ExchangeFuturesAccountNotCreated, "USER_NOT_FOUND", NotificationOutputType.Global) },
            { "TOO_BUSY", new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, "TOO_BUSY", NotificationOutputType.Global){ KnowledgeBaseLink = "GateIoExceptionInternalError" } },
            { "INTERNAL", new AppRestExceptionInfo(AppNotification.ExchangeServerError, "INTERNAL", NotificationOutputType.Global){ KnowledgeBaseLink = "GateIoExceptionInternalError" } },
            { "SERVER_ERROR", new AppRestExceptionInfo(AppNotification.ExchangeServerError, "SERVER_ERROR", NotificationOutputType.Global){ KnowledgeBaseLink = "GateIoExceptionInternalError" } },
            { "QUANTITY_NOT_ENOUGH", new AppRestExceptionInfo(AppNotification.ExchangeSmallNotionalError, "QUANTITY_NOT_ENOUGH", NotificationOutputType.Local) },
            { "AMOUNT_TOO_LITTLE", new AppRestExceptionInfo(AppNotification.ExchangeSmallNotionalError, "AMOUNT_TOO_LITTLE", NotificationOutputType.Local) },
            { "BALANCE_NOT_ENOUGH", new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, "BALANCE_NOT_ENOUGH", NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"} },
            { "MARGIN_BALANCE_NOT_ENOUGH", new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, "MARGIN_BALANCE_NOT_ENOUGH", NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"} },
            { "TOO_MANY_ORDERS", new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, "TOO_MANY_ORDERS", NotificationOutputType.Local) },
            { "INSUFFICIENT_AVAILABLE", new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, "INSUFFICIENT_AVAILABLE", NotificationOutputType.Global){KnowledgeBaseLink = "KBNotEnoughMargeForOrder"} },
            { "LEVERAGE_TOO_HIGH", new AppRestExceptionInfo(AppNotification.ExchangeLeverageRatio, "LEVERAGE_TOO_HIGH", NotificationOutputType.Local) },
            { "SIZE_TOO_SMALL", new AppRestExceptionInfo(AppNotification.ExchangeSmallNotionalError, "SIZE_TOO_SMALL", NotificationOutputType.Local) },
            { "AUTO_ORDER_NOT_FOUND", new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, "AUTO_ORDER_NOT_FOUND", NotificationOutputType.None, true) },
            { "INSUFFICIENT_AVAILABLE_LEVERAGE", new AppRestExceptionInfo(AppNotification.ExchangeMinLeverageFilter, "INSUFFICIENT_AVAILABLE_LEVERAGE", NotificationOutputType.Local){ KnowledgeBaseLink = "InsufficientLeverageLink" } },
            { "INVALID_CURRENCY", new AppRestExceptionInfo(AppNotification.ExchangePremarketTrardingDisabled, "INVALID_CURRENCY", NotificationOutputType.Local){ KnowledgeBaseLink = "GateIoTradingDisabledByDateLink" } },
            { "AUTO_INVALID_PARAM_CLOSE", new AppRestExceptionInfo(AppNotification.ExchangeGateIoHedgeModeEnabled, "AUTO_INVALID_PARAM_CLOSE", NotificationOutputType.Local){ KnowledgeBaseLink = "ExceptionHedgeMode" } },
            { "ORDER_NOT_FOUND", new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, "ORDER_NOT_FOUND", NotificationOutputType.Local){ KnowledgeBaseLink = "KBNotSuchOrder" } },
        };
    }
}
