using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Aster;

/// <summary>
/// Maps exchange error codes to notification info separately for spot and futures, because the same
/// code can mean or be shown differently in each market. Both tables are built once in the
/// constructor and only read afterwards.
/// </summary>
internal sealed class AsterExceptionConverter : IExchangeExceptionConverter {
    private readonly Regex regexMatch = new Regex(@"\s+\d+(\.\d+)?");
    private Dictionary<int, AppRestExceptionInfo> spotExceptionInfoStorage;
    private Dictionary<int, AppRestExceptionInfo> futureExceptionInfoStorage;

    public AsterExceptionConverter() {
        initSpotExceptionInfoStorage();
        initFutureExceptionInfoStorage();
    }

    /// <summary>
    /// A null exception yields the generic unspecified-error info. Unknown codes also fall back to
    /// that info, so NotSupportedException is thrown only for a symbol type other than Spot or
    /// Future.
    /// </summary>
    public AppRestExceptionInfo? Convert(SymbolType symbolType, IExchangeException? exception) {
        if (exception == null) {
            return getUnspecifiedErrorInfo();
        }

        AppRestExceptionInfo? exceptionInfo = null;
        switch (symbolType) {
            case SymbolType.Spot:
                exceptionInfo = getExceptionInfo(spotExceptionInfoStorage, exception.Code);
                break;
            case SymbolType.Future:
                exceptionInfo = getExceptionInfo(futureExceptionInfoStorage, exception.Code);
                break;
        }

        if (exceptionInfo == null) {
            throw new NotSupportedException($"SymbolType '{symbolType}' is not supported.");
        }

        return exceptionInfo;
    }

    /// <summary>
    /// Returns a localized message built from the response text, or null when no message can be
    /// built for this code. bannedUntil is written only when a -1003 message carries a parsable ban
    /// time; on every other path the caller's value is left as it was.
    /// </summary>
    public string? FillSpecificNotification(IExchangeException? apiException, string? restMessage, Order? order, ref DateTime? bannedUntil) {
        if (apiException == null) {
            return null;
        }

        var exceptionCode = apiException.Code;

        switch (exceptionCode) {
            case -1003: // WAF limit(Web Application Firewall) violated.
                // restMessage is dereferenced without a null check here and in the -1000 and
                // price-filter branches, so callers must pass a non-null message for these codes.
                if (restMessage.StartsWith("Way too much request weight used; IP banned until", StringComparison.OrdinalIgnoreCase)) {
                    // The whole message goes to the digit extractor, so it must contain no digits
                    // other than the ban timestamp or they would be concatenated into one number.
                    var result = getNotificationFromRestMessage(restMessage, ref bannedUntil);

                    if (result != null) {
                        return result;
                    }
                } else if (restMessage.StartsWith("Way too many requests; IP(", StringComparison.OrdinalIgnoreCase)) {
                    var parts = restMessage.Split(@"banned until", StringSplitOptions.RemoveEmptyEntries);

                    // Anything other than exactly two parts (phrase missing or repeated) falls
                    // through to the generic too-many-requests message without setting
                    // bannedUntil.
                    if (parts.Length == 2) {
                        var result = getNotificationFromRestMessage(parts[1], ref bannedUntil);

                        if (result != null) {
                            return result;
                        }
                    }
                }

                // Fallback for -1003 when no ban time could be read, so the user is always told
                // about the rate limit.
                return string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["ExchangeTooManyRequestsNotification"], ExchangeType.Aster);
            case -1000:
                if (restMessage.StartsWith(@"No aster user found", StringComparison.OrdinalIgnoreCase)) {
                    return ProgramCore.Localizer["NoAsterUserNotification"];
                } else if (restMessage.StartsWith("Your device time must match the actual time.", StringComparison.OrdinalIgnoreCase)
                        || restMessage.StartsWith("Signature check failed", StringComparison.OrdinalIgnoreCase)) {
                    return ProgramCore.Localizer["PublicWalletSubscriptionTimeout"];
                } else if (restMessage.StartsWith(@"No agent found", StringComparison.OrdinalIgnoreCase)) {
                    return ProgramCore.Localizer["NoAsterUserNotification"];
                } else if (restMessage.StartsWith("Your device time must", StringComparison.OrdinalIgnoreCase)) {
                    return ProgramCore.Localizer["ExchangeInvalidTimestampNotification"];
                }
                // Any other -1000 text gets no specific notification; the caller keeps the generic
                // text for the code.
                return null;
            case -5076: // minNotional filter violated.
                if (order == null) {
                    return null;
                }
                // Required as a ref argument by GetMinNotionalNotification; its value is not read
                // after the call.
                AppRestExceptionInfo? exceptionInfo = null;
                // The connection lookup can yield null, in which case the null-conditional makes
                // the whole result null and the method returns null.
                var minNotionalNotification = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetMinNotionalNotification(order, ref exceptionInfo);

                if (minNotionalNotification != null) {
                    return minNotionalNotification;
                }
                return null;
            case -4016: // up price filter violated by REST or WS API.
                return createNotificationForPriceFilterException(restMessage, @"ExchangeUpPriceFilterNotification", @"ExchangeUpPriceThanFilterNotifcation");
            case -4024: // down price filter violated by REST or WS API.
                return createNotificationForPriceFilterException(restMessage, @"ExchangeDownPriceFilterNotification", @"ExchangeDownPriceThanFilterNotifcation");
            // -5076 (spot) returns null when the order data yields nothing, while -4164 (futures)
            // falls back to parsing the limit out of the response text.
            case -4164: // minNotional filter violated. Try to build the notification from order data first.
                if (order != null) {
                    AppRestExceptionInfo? exceptionInfo1 = null;
                    var minNotionalNotification1 = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetMinNotionalNotification(order, ref exceptionInfo1);

                    if (minNotionalNotification1 != null) {
                        return minNotionalNotification1;
                    }
                }
                // Reuses the price-filter parser, since the notional message also carries its
                // limit as a number after a space.
                return createNotificationForPriceFilterException(restMessage, @"ExchangeMinNotionalErrorNotification", @"ExchangeMinNotionalThanErrorNotification");
        }

        return null;
    }

    /// <summary>
    /// Pulls the first whitespace-prefixed number out of the exchange text and inserts it into the
    /// localized template. For "Limit price can't be higher than 1.2345." the match is " 1.2345",
    /// trimmed to "1.2345". Without a match, the template without a value is used.
    /// </summary>
    private string? createNotificationForPriceFilterException(string restMessage, string defaultMessageKey, string messageWithValueKey) {
        var match = regexMatch.Match(restMessage);

        if (!match.Success)
            // If there is no match, please check the exception message from support and update regex pattern.
            return ProgramCore.Localizer[defaultMessageKey];

        var matchValue = match.Value.Trim();
        // The number is passed on as the matched string, so its decimal point reaches the user as
        // the exchange sent it.
        return string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer[messageWithValueKey], matchValue);
    }

    /// <summary>
    /// Fixed global notification for the app's own rate limiting, independent of any exchange code.
    /// </summary>
    public AppRestExceptionInfo GetTooManyRequestsException() {
        return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
    }

    /// <summary>
    /// A new instance on each call, so callers never share or mutate one cached fallback object.
    /// </summary>
    private static AppRestExceptionInfo getUnspecifiedErrorInfo() {
        return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global) {
            KnowledgeBaseLink = string.Empty
        };
    }

    /// <summary>
    /// Codes absent from the table map to the unspecified-error info rather than null, so Convert
    /// never reaches its NotSupportedException for spot or futures.
    /// </summary>
    private static AppRestExceptionInfo getExceptionInfo(Dictionary<int, AppRestExceptionInfo> exceptionInfoStorage, int exceptionCode) {
        AppRestExceptionInfo exceptionInfo;
        if (exceptionInfoStorage.TryGetValue(exceptionCode, out exceptionInfo)) {
            return exceptionInfo;
        }
        return getUnspecifiedErrorInfo();
    }

    /// <summary>
    /// Keeps only the digits of the message and reads them as a Unix time. For "... banned until
    /// 1700000000000." the digits form 1700000000000, which goes to ConvertNixDateTime. Returns
    /// null when no digits remain or the number overflows a long.
    /// </summary>
    private static string? getNotificationFromRestMessage(string restMessage, ref DateTime? bannedUntil) {
        string cleanRestMessage = new string(restMessage.Where(char.IsDigit).ToArray());

        if (!string.IsNullOrWhiteSpace(cleanRestMessage) && long.TryParse(cleanRestMessage, CultureInfo.InvariantCulture, out long nixTime)) {
            bannedUntil = DateTimeUtility.ConvertNixDateTime(nixTime);

            // The DateTime is formatted with the user's current culture, so the shown ban time
            // follows local date settings.
            return string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["ExchangeTooManyRequestsUntilNotification"], bannedUntil);
        }

        return null;
    }

    /// <summary>
    /// Spot code table. Keys are the negative codes the exchange returns; the second constructor
    /// argument holds the same code as a positive number.
    /// </summary>
    private void initSpotExceptionInfoStorage() {
        // An entry decides severity and output: Global for account-wide problems, Local for
        // per-order problems, None to stay silent. An empty KnowledgeBaseLink means no help
        // article is linked.
        spotExceptionInfoStorage = new Dictionary<int, AppRestExceptionInfo>() {
            //General Rules
            {-1000, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1000, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //An unknown error occurred while processing the request.
            {-1001, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1001, NotificationOutputType.None)}, //Internal error; unable to process your request.
            {-1003, new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 1003, NotificationOutputType.Global){KnowledgeBaseLink = "KBTooMuchRequests"}}, //WAF limit(Web Application Firewall) violated.
            {-1004, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 1004, NotificationOutputType.None)}, //Request throttled by system-level protection.
            {-1007, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1007, NotificationOutputType.None)}, //Timeout waiting for response from backend server. Send status unknown; execution status unknown.
            {-1008, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 1008, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Server is currently overloaded with other requests. Please try again in a few minutes.
            {-1010, new AppRestExceptionInfo(AppNotification.ExchangeCreateOrderRejected, 1010, NotificationOutputType.None)}, //ERROR_MSG_RECEIVED.
            {-1013, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 1013, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Filter failure: PRICE_FILTER
            {-1015, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 1015, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Too many new orders; current limit is %s orders per %s.
            {-1016, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1016, NotificationOutputType.None)}, //This service is no longer available.
            {-1021, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 1021, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //INVALID_TIMESTAMP: Timestamp for this request is outside of the recvWindow.
            {-1022, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 1022, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //INVALID_SIGNATURE: Signature for this request is not valid.
            {-1122, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 1122 , NotificationOutputType.Local)}, //Symbol is on close only mode.
            {-1125, new AppRestExceptionInfo(AppNotification.ExchangeListenKeyError, 1125, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //This listenKey does not exist.
            {-2010, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 2010, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //NEW_ORDER_REJECTED
            {-2011, new AppRestExceptionInfo(AppNotification.ExchangeCancelOrderRejected, 2011, NotificationOutputType.None)}, //CANCEL_REJECTED
            {-2013, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 2013, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Order does not exist.
            {-2014, new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, 2014, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //API-key format invalid.
            {-2015, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 2015, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Invalid API-key, IP, or permissions for action.
            {-2018, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 2018, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Balance is insufficient.
            {-5050, new AppRestExceptionInfo(AppNotification.ExchangeAvailableOnlyAfterDeposit, 5050, NotificationOutputType.Global){KnowledgeBaseLink = "KBRequiresDeposit" }}, //Service unavailable for user. (Client requires to have a deposit before trading.)
            {-5076, new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError, 5076, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Order's notional must be no smaller than 10 (unless you choose reduce only).
        };
    }

    /// <summary>
    /// Futures code table. Several codes share a meaning with spot but differ in output, e.g. -1000
    /// is silent here yet global on spot, and -1122 maps to a different notification.
    /// </summary>
    private void initFutureExceptionInfoStorage() {
        futureExceptionInfoStorage = new Dictionary<int, AppRestExceptionInfo>() {
            //General Rules
            {-1000, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1000, NotificationOutputType.None)}, //An unknown error occurred while processing the request.
            {-1001, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1001, NotificationOutputType.None)}, //Internal error; unable to process your request.
            {-1002, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1002, NotificationOutputType.None)}, //You are not authorized to execute this request.
            {-1003, new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 1003, NotificationOutputType.Global){KnowledgeBaseLink = "KBTooMuchRequests"}}, //WAF limit(Web Application Firewall) violated.
            {-1007, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1007, NotificationOutputType.None)}, //Timeout waiting for response from backend server. Send status unknown; execution status unknown.
            {-1008, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 1008, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Server is currently overloaded with other requests. Please try again in a few minutes.
            {-1011, new AppRestExceptionInfo(AppNotification.ExchangeIpBlackList, 1011, NotificationOutputType.None)}, //This IP is on the Aster blacklist for %s reason, contact support on %s
            {-1015, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 1015, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Too many new orders; current limit is %s orders per %s.
            {-1021, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 1021, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //INVALID_TIMESTAMP: Timestamp for this request is outside of the recvWindow.
            {-1022, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 1022, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //INVALID_SIGNATURE: Signature for this request is not valid.
            {-1102, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1102, NotificationOutputType.None)}, //Mandatory parameter was not sent, was empty/null, or malformed.
            {-1111, new AppRestExceptionInfo(AppNotification.ExchangeBadPrecision, 1111, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Precision is over the maximum defined for this asset.
            {-1122, new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabledByPremarket, 1122, NotificationOutputType.Local){ KnowledgeBaseLink = "KBTradingDisabledByPremarket" }}, //Symbol is on TRADING session which is not allow premarket
            {-1125, new AppRestExceptionInfo(AppNotification.ExchangeListenKeyError, 1125, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //This listenKey does not exist.
            {-2010, new AppRestExceptionInfo(AppNotification.ExchangeCreateOrderRejected, 2010, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //NEW_ORDER_REJECTED
            {-2011, new AppRestExceptionInfo(AppNotification.ExchangeCancelOrderRejected, 2011, NotificationOutputType.None)}, //CANCEL_REJECTED
            {-2013, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 2013, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Order does not exist.
            {-2014, new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, 2014, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //API-key format invalid.
            {-2015, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 2015, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Invalid API-key, IP, or permissions for action.
            {-2018, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 2018, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Balance is insufficient.
            {-2019, new AppRestExceptionInfo(AppNotification.ExchangeMarginNotSufficient, 2019, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Margin is insufficient.
            {-2021, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 2021, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Order would immediately trigger.
            {-2022, new AppRestExceptionInfo(AppNotification.ExchangeReduceOrderRejected, 2022, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //ReduceOnly Order is rejected.
            {-2024, new AppRestExceptionInfo(AppNotification.ExchangePositionNotSufficient, 2024, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Position is not sufficient.
            {-2025, new AppRestExceptionInfo(AppNotification.ExchangeMaxOrderExceeded, 2025, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Reach max open order limit.
            {-2027, new AppRestExceptionInfo(AppNotification.ExchangeMaxLeverageRatio, 2027, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Exceeded the maximum allowable position at current leverage.
            {-2028, new AppRestExceptionInfo(AppNotification.ExchangeMinLeverageRatio, 2028, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Leverage is smaller than permitted: insufficient margin balance.
            {-4004, new AppRestExceptionInfo(AppNotification.ExchangeMinLotFilter, 4004, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Filter failure: MIN_LOT_SIZE
            {-4005, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 4005, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Filter failure: LOT_SIZE
            {-4007, new AppRestExceptionInfo(AppNotification.ExchangeStopPriceFilter, 4007, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Filter failure: STOP_PRICE
            {-4013, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 4013, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Price is bigger or smaller than minPrice or maxPrice
            {-4014, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 4014, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Price not increased by tick size
            {-4016, new AppRestExceptionInfo(AppNotification.ExchangeUpPriceFilter, 4016, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Limit price can't be higher than %s.
            {-4023, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 4023, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Quantity must be an integer multiple of the lot size %s.
            {-4024, new AppRestExceptionInfo(AppNotification.ExchangeDownPriceFilter, 4024, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Limit price can't be lower than %s."
            {-4045, new AppRestExceptionInfo(AppNotification.ExchangeMaxStopOrderLimit, 4045, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Reach max stop order limit.
            {-4050, new AppRestExceptionInfo(AppNotification.ExchangeCrossBalanceInsufficient, 4050, NotificationOutputType.None)}, //Cross balance insufficient.
            {-4061, new AppRestExceptionInfo(AppNotification.ExchangeHedgeModeError, 4061, NotificationOutputType.Global){ KnowledgeBaseLink = string.Empty} }, //Order's position side does not match user's setting.
            {-4113, new AppRestExceptionInfo(AppNotification.ExchangeMarketOrderRejected, 4113, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Please use LIMIT order to open or close before Token Generation Event (TGE)
            {-4140, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 4140, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Invalid symbol status for close/cancel orders.
            {-4141, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 4141, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Invalid symbol status for open/modify orders.
            {-4142, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 4142, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Condition order trigger immediately.
            {-4164, new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError, 4164, NotificationOutputType.Local){ KnowledgeBaseLink = string.Empty} }, //Order's notional must be no smaller than 5 (unless you choose reduce only).
            {-5018, new AppRestExceptionInfo(AppNotification.ExchangeMaxLeverageRatioShort, 5018, NotificationOutputType.Local){KnowledgeBaseLink = "KBPositionLeverageExceeded"} }, //Exceeded the maximum allowable position at current leverage.
        };
    }
}
