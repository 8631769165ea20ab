/*
 * Translates error responses from the exchange's REST API into AppRestExceptionInfo descriptors
 * and into localized notification text. Convert picks a table by SymbolType. For spot errors with
 * a few order-related codes it first matches the full message text; otherwise spot and futures
 * errors are matched on the numeric code, and unknown codes fall back to a generic unspecified
 * error. FillSpecificNotification is a separate step that builds a user-facing string for a
 * handful of codes: it parses a ban expiry from rate-limit messages or a price from filter
 * messages, and returns null when nothing specific applies. The three lookup tables are built once
 * in the constructor and are only read afterwards.
 */
using Braroro.Enums;
using Braroro.Utils;
namespace TradeApp.TradingSystem.Exchanges.Binance;

using Models.Notification;
using Models.TradingSystem;
using Interfaces;
using Core;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Utils;

/// <summary>
/// See error codes: https://binance-docs.github.io/apidocs/spot/en/#error-codes
/// </summary>
internal sealed class BinanceExceptionConverter : IExchangeExceptionConverter
{
    /// <summary>
    /// Matches whitespace followed by an integer with an optional decimal fraction. FillMessage
    /// uses the first match as the price to show. For "price higher than 123.45" the match is "
    /// 123.45", which FillMessage trims to "123.45". A number glued to the previous word, as in
    /// "x123", does not match, because at least one whitespace character must come first.
    /// </summary>
    private readonly Regex _digitsWithSpacesRegex = new("\\s+\\d+(\\.\\d+)?");

    /// <summary>
    /// Spot errors keyed by the raw negative error code. Each value carries the positive code for
    /// display; for example, key -1013 carries 1013.
    /// </summary>
    private Dictionary<int, AppRestExceptionInfo> _spotExceptions;
    /// <summary>
    /// Spot errors keyed by the complete message text. The comparer makes the lookup
    /// case-insensitive, so "Filter failure: LOT_SIZE" finds the upper-case key. A message with
    /// extra words or trailing text does not match, because this is an equality lookup, not a
    /// substring search.
    /// </summary>
    private Dictionary<string, AppRestExceptionInfo> _spotByMessageExceptions;
    /// <summary>
    /// Futures errors keyed by the raw negative code. The table is independent of the spot one, so
    /// the same code can map to a different notification, output type or link in each market;
    /// -2010, for example, maps to a stop-trigger notification for spot but to a create-order
    /// rejection here.
    /// </summary>
    private Dictionary<int, AppRestExceptionInfo> _futuresExceptions;

    /// <summary>
    /// Fills all three tables. Convert relies on them being non-null, and nothing else in the class
    /// assigns them.
    /// </summary>
    public BinanceExceptionConverter()
    { 
        #region Spot

        // Codes mapped to NotificationOutputType.None (for example -1, -1000, -1004, -2011) still
        // resolve to an entry, but with no visible output. Codes missing from this table get a
        // Global unspecified error from FindByExceptionCode instead.
        _spotExceptions = new Dictionary<int, AppRestExceptionInfo>
        {
            { -1, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1, NotificationOutputType.None) },
            { -1000, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1000, NotificationOutputType.None) },
            { -1001, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1001, NotificationOutputType.None) },
            { -1003, new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 1003, NotificationOutputType.Global) { KnowledgeBaseLink = "KBTooMuchRequests"} },
            { -1004, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 1004, NotificationOutputType.None) },
            { -1007, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1007, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceExchangeServerTimeout" } },
            { -1008, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 1008, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException1008" } },
            { -1010, new AppRestExceptionInfo(AppNotification.ExchangeCreateOrderRejected, 1010, NotificationOutputType.None)},
            { -1013, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 1013, NotificationOutputType.Local) { KnowledgeBaseLink = "KBOrderPriceIsTooBigOrTooLow" } },
            { -1015, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 1015, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { -1016, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1016, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceExchangeServerTimeout" } },
            { -1021, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 1021, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { -1022, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 1022, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { -1122, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 1122, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4141" } },
            { -1125, new AppRestExceptionInfo(AppNotification.ExchangeListenKeyError, 1125, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { -2010, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 2010, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { -2011, new AppRestExceptionInfo(AppNotification.ExchangeCancelOrderRejected, 2011, NotificationOutputType.None)}, 
            { -2013, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 2013, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { -2014, new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, 2014, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty}},
            { -2015, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 2015, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty}},
            { -3044, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 3044, NotificationOutputType.None) },
            { -4189, new AppRestExceptionInfo(AppNotification.ExchangeBlockTradingNeedVerification, 4189, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty }},
        };

        // Entries here are consulted only for codes -2011, -2010, -1013 and -1010 (see Convert).
        // Most carry a null display code because the text, not the code, identifies them. The
        // insufficient-balance entry carries 2018, which matches the futures code -2018 entry in
        // its notification and link.
        _spotByMessageExceptions = new Dictionary<string, AppRestExceptionInfo>(StringComparer.OrdinalIgnoreCase)
        {
            { 
                "FILTER FAILURE: MAX_NUM_ALGO_ORDERS", 
                new AppRestExceptionInfo(AppNotification.ExchangeMaxStopOrderLimit, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { 
                "FILTER FAILURE: PERCENT_PRICE_BY_SIDE", 
                new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            { 
                "FILTER FAILURE: PRICE_FILTER",
                new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { 
                "FILTER FAILURE: LOT_SIZE",
                new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            {
                "FILTER FAILURE: MIN_NOTIONAL",
                new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            {
                "FILTER FAILURE: NOTIONAL",
                new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { 
                "FILTER FAILURE: MAX_NUM_ORDERS",
                new AppRestExceptionInfo(AppNotification.ExchangeMaxOrderExceeded, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { 
                "MARKET IS CLOSED.", 
                new AppRestExceptionInfo(AppNotification.ExchangeMarketClosed, null, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            
            { 
                "ACCOUNT HAS INSUFFICIENT BALANCE FOR REQUESTED ACTION.",
                new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 2018, NotificationOutputType.Global) { KnowledgeBaseLink = "KBNotEnoughMargeForOrder" } },
            { 
                "THIS ACTION IS DISABLED ON THIS ACCOUNT.", 
                new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabled, null, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            {
                "THIS ACCOUNT MAY NOT PLACE OR CANCEL ORDERS.", 
                new AppRestExceptionInfo(AppNotification.ExchangeTradingDisabled, null, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 
                "ORDER WOULD TRIGGER IMMEDIATELY.", 
                new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { 
                "THIS SYMBOL IS NOT PERMITTED FOR THIS ACCOUNT.", 
                new AppRestExceptionInfo(AppNotification.ExchangeSymbolTradingDisabled, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { 
                "THIS SYMBOL IS RESTRICTED FOR THIS ACCOUNT.",
                new AppRestExceptionInfo(AppNotification.ExchangeSymbolTradingDisabled, null, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
        };

        #endregion

        #region Futures

        // The entries are not in numeric order (for example, -4087 and -4107 come after -4189).
        // Order does not matter for a dictionary, but a duplicate key would make this initializer
        // throw when the converter is constructed.
        _futuresExceptions = new Dictionary<int, AppRestExceptionInfo>()
        {
            { -1, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1, NotificationOutputType.None) },
            { -1000, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1000, NotificationOutputType.None) },
            { -1001, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1001, NotificationOutputType.None) }, 
            { -1002, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1002, NotificationOutputType.None) },
            { -1003, new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 1003, NotificationOutputType.Global) { KnowledgeBaseLink = "KBTooMuchRequests" } },
            { -1007, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1007, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceExchangeServerTimeout" } },
            { -1008, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 1008, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException1008" } },
            { -1011, new AppRestExceptionInfo(AppNotification.ExchangeIpBlackList, 1011, NotificationOutputType.None) },
            { -1015, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 1015, NotificationOutputType.Local) { KnowledgeBaseLink = "KBOrdersLimitExceeded" } },
            { -1016, new AppRestExceptionInfo(AppNotification.ExchangeTimeout, 1016, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceExchangeServerTimeout" } },
            { -1021, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 1021, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException1021" } },
            { -1022, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 1022, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException1022" } },
            { -1102, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, 1102, NotificationOutputType.None) },
            { -1111, new AppRestExceptionInfo(AppNotification.ExchangeBadPrecision, 1111, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
            { -1125, new AppRestExceptionInfo(AppNotification.ExchangeListenKeyError, 1125, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException1125" } },
            { -2010, new AppRestExceptionInfo(AppNotification.ExchangeCreateOrderRejected, 2010, NotificationOutputType.Local) { KnowledgeBaseLink = "KBStopOrderDeclined" } },
            { -2011, new AppRestExceptionInfo(AppNotification.ExchangeCancelOrderRejected, 2011, NotificationOutputType.None) },
            { -2013, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 2013, NotificationOutputType.Local) { KnowledgeBaseLink = "KBNotSuchOrder" } },
            { -2014, new AppRestExceptionInfo(AppNotification.ExchangeAPIKeyInvalidFormat, 2014, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException2014" } },
            { -2015, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 2015, NotificationOutputType.Global) { KnowledgeBaseLink = "KBBadApiOrIp" } },
            { -2018, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 2018, NotificationOutputType.Global) { KnowledgeBaseLink = "KBNotEnoughMargeForOrder" } },
            { -2019, new AppRestExceptionInfo(AppNotification.ExchangeMarginNotSufficient, 2019, NotificationOutputType.Local) { KnowledgeBaseLink = "KBNotEnoughMargeForOrder" } },
            { -2021, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 2021, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException2021" } },
            { -2022, new AppRestExceptionInfo(AppNotification.ExchangeReduceOrderRejected, 2022, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { -2024, new AppRestExceptionInfo(AppNotification.ExchangePositionNotSufficient, 2024, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException2024" } },
            { -2025, new AppRestExceptionInfo(AppNotification.ExchangeMaxOrderExceeded, 2025, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceException2025" } },
            { -2027, new AppRestExceptionInfo(AppNotification.ExchangeMaxLeverageRatio, 2027, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException2027" } },
            { -2028, new AppRestExceptionInfo(AppNotification.ExchangeMinLeverageRatio, 2028, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { -4400, new AppRestExceptionInfo(AppNotification.ExchangeReducyOnlyOrder, 4400, NotificationOutputType.Local) { KnowledgeBaseLink = "KBReduceOnlyOrder" } },
            { -4401, new AppRestExceptionInfo(AppNotification.ExchangeReducyOnlyOrder, 4401, NotificationOutputType.Local) { KnowledgeBaseLink = "KBReduceOnlyOrder" } },
            { -4004, new AppRestExceptionInfo(AppNotification.ExchangeMinLotFilter, 4004, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4004" } },
            { -4005, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 4005, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4005" } },
            { -4007, new AppRestExceptionInfo(AppNotification.ExchangeStopPriceFilter, 4007, NotificationOutputType.Local) { KnowledgeBaseLink = "KBOrderPriceIsTooBigOrTooLow" } },
            { -4013, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 4013, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceExceptionPriceHighLow" } },
            { -4014, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 4014, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceExceptionPriceHighLow" } },
            { -4016, new AppRestExceptionInfo(AppNotification.ExchangeUpPriceFilter, 4016, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4016" } },
            { -4023, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 4023, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4023" } },
            { -4024, new AppRestExceptionInfo(AppNotification.ExchangeDownPriceFilter, 4024, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4024" } },
            { -4045, new AppRestExceptionInfo(AppNotification.ExchangeMaxStopOrderLimit, 4045, NotificationOutputType.Local) { KnowledgeBaseLink = "KBStopOrdersLimitExceeded" } },
            { -4050, new AppRestExceptionInfo(AppNotification.ExchangeCrossBalanceInsufficient, 4050, NotificationOutputType.None) },
            { -4061, new AppRestExceptionInfo(AppNotification.ExchangeHedgeModeError, 4061, NotificationOutputType.Global) { KnowledgeBaseLink = "KBHedgeModeEnabled" } },
            { -4105, new AppRestExceptionInfo(AppNotification.ExchangeReducyOnlyOrder, 4105, NotificationOutputType.Local) { KnowledgeBaseLink = "KBReduceOnlyOrder" } },
            { -4106, new AppRestExceptionInfo(AppNotification.ExchangeReducyOnlyOrder, 4106, NotificationOutputType.Local) { KnowledgeBaseLink = "KBReduceOnlyOrder" } },
            { -4113, new AppRestExceptionInfo(AppNotification.ExchangeMarketOrderRejected, 4113, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4113" } },
            { -4140, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 4140, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4141" } },
            { -4141, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 4141, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4141" } },
            { -4142, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 4142, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4142" } },
            { -4164, new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError, 4164, NotificationOutputType.Local) { KnowledgeBaseLink = "KBVolumeXYIsLow" } },
            { -4189, new AppRestExceptionInfo(AppNotification.ExchangeBlockTradingNeedVerification, 4189, NotificationOutputType.Local) { KnowledgeBaseLink = "BinanceException4189" }},
            { -4087, new AppRestExceptionInfo(AppNotification.ExchangeReducyOnlyOrder, 4087, NotificationOutputType.Local) { KnowledgeBaseLink = "KBReduceOnlyOrder" } },
            { -4107, new AppRestExceptionInfo(AppNotification.ExchangeReducyOnlyOrder, 4107, NotificationOutputType.Local) { KnowledgeBaseLink = "KBReduceOnlyOrder" } },
            { -4411, new AppRestExceptionInfo(AppNotification.ExchangeTradeFiDisabled, 4411, NotificationOutputType.Local) { KnowledgeBaseLink = "KBTradeFiDisabled" } }
        };

        #endregion
    }

    /// <summary>
    /// Returns the descriptor for an exchange error. Even for a null exception the result is
    /// non-null: a fresh Global unspecified error. For an unsupported SymbolType it throws.
    /// </summary>
    public AppRestExceptionInfo? Convert(SymbolType symbolType, IExchangeException exception)
    {
        if(exception == null)
            return GetUnspecifiedException();

        AppRestExceptionInfo? data = null;

        switch (symbolType)
        {
            case SymbolType.Spot:
                {
                    // Only these four codes are ambiguous enough to need the message text. Spot
                    // -1013 is returned for several different filter failures, so "Filter failure:
                    // LOT_SIZE" resolves to ExchangeLotFilter, not to the -1013 entry's
                    // ExchangePriceFilter. If the message is not a key in the table, the code
                    // lookup below still runs.
                    if (exception.Message != null && exception.Code is -2011 or -2010 or -1013 or -1010)
                    {
                        data = FindByExceptionMessage(_spotByMessageExceptions, exception.Message);
                        if (data != null)
                            return data;
                    }

                    // This lookup never returns null; an unknown code yields a new unspecified
                    // descriptor.
                    data = FindByExceptionCode(_spotExceptions, exception.Code);
                }
                break;
            case SymbolType.Future:
                // Futures errors are looked up only by code; message text plays no part here apart
                // from the -1003 check below.
                data = FindByExceptionCode(_futuresExceptions, exception.Code);
                break;
        }

        // Because FindByExceptionCode always returns a value, data is still null here only when
        // symbolType matched neither case above.
        if (data == null)
            throw new ArgumentException($"{GetType().Name} exception converter doesn't support the type '{symbolType}'", nameof(symbolType));

        // Applies to both markets and overrides whatever the tables returned for -1003. A message
        // containing "way too" (any case) gets a separate descriptor whose link points to the ban
        // article instead of the generic rate-limit one.
        if (exception.Code == -1003 && exception.Message != null &&
            exception.Message.Contains("way too", StringComparison.OrdinalIgnoreCase))
        {
            data = new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 1003, NotificationOutputType.Global) { KnowledgeBaseLink = "BinanceExceptionBannedUntil" };
        }

        return data;
    }

    /// <summary>
    /// Produces localized text for the few codes that have a specific wording, and may set
    /// bannedUntil as a side result. A null return means the caller has no special text. That
    /// happens for a null exception, for the codes that only break, and for any unlisted code.
    /// </summary>
    public string? FillSpecificNotification(IExchangeException apiException, string restMessage, Order? order, ref DateTime? bannedUntil)
    {
        if (apiException == null)
            return null;

        switch (apiException.Code)
        {
            case -1003:
                {
                    // In this message form the ban timestamp is the only number in the text, so
                    // the whole message is passed on for digit extraction.
                    if (restMessage.StartsWith("Way too much request weight used; IP banned until", StringComparison.OrdinalIgnoreCase))
                    {
                        var btext = ParseBannedUntil(restMessage, ref bannedUntil);
                        if (btext != null)
                            return btext;
                    }
                    else if (restMessage.StartsWith("Way too many requests; IP(", StringComparison.OrdinalIgnoreCase))
                    {
                        // In this form the IP in parentheses comes before "banned until", and its
                        // digits would otherwise be joined with the timestamp's. Splitting on the
                        // marker and parsing only the second part keeps them out. If the marker
                        // appears more than once, or nothing follows it, Length is not 2 and the
                        // generic text below is used.
                        var data = restMessage.Split("banned until", StringSplitOptions.RemoveEmptyEntries);
                        if (data.Length == 2)
                        {
                            var btext = ParseBannedUntil(data[1], ref bannedUntil);
                            if (btext != null)
                                return btext;
                        }
                    }

                    // Fallback when no timestamp could be parsed, or when the -1003 message has
                    // neither known prefix. In those cases bannedUntil is left unchanged.
                    return string.Format(ProgramCore.Localizer["ExchangeTooManyRequestsNotification"], ExchangeType.Binance);
                }
            case -2013:
            case -4046:
            case -1111:
            case -2014:
            case -2015:
            case -4004:
            case -4114:
            case -1008:
            case -1015:
            case -2021:
            case -4163:
                // For these codes there is no specific text, so control reaches the final return
                // and yields null.
                break;
            case -4016:
                // Builds a price-aware text for the upper price limit. A number in the message is
                // inserted into the "Than" variant; otherwise the plain key is used.
                return FillMessage(restMessage,
                    "ExchangeUpPriceFilterNotification",
                    "ExchangeUpPriceThanFilterNotifcation");
            case -4024:
                return FillMessage(restMessage,
                    "ExchangeDownPriceFilterNotification",
                    "ExchangeDownPriceThanFilterNotifcation");
            case -1013:
                {
                    // Only the exact NOTIONAL filter message gets order-specific text; other -1013
                    // messages fall through to null. Without an order there is nothing to compute
                    // the minimum from, so the method returns null.
                    if (restMessage.Equals("Filter failure: NOTIONAL", StringComparison.OrdinalIgnoreCase))
                    {
                        if (order == null)
                            break;

                        AppRestExceptionInfo? data = null;
                        // Uses the exchange connection that owns the order to build the
                        // minimum-notional text. The data out value is created only to satisfy the
                        // ref parameter and is not used afterwards. If the lookup yields no
                        // connection, or no text, control breaks to return null.
                        var filterNotification = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetMinNotionalNotification(order, ref data);
                        if (filterNotification != null)
                            return filterNotification;
                    }

                    break;
                }
            // Unlike -1013, this code always returns text. It tries the order-specific
            // minimum-notional text first, then falls back to a number parsed from the message, or
            // to the plain message when there is no number.
            case -4164:
            {
                if (order != null)
                {
                    AppRestExceptionInfo? data = null;
                    var filterNotification = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetMinNotionalNotification(order, ref data);
                    if (filterNotification != null)
                        return filterNotification;
                }

                return FillMessage(restMessage,
                    "ExchangeMinNotionalErrorNotification",
                    "ExchangeMinNotionalThanErrorNotification");
            }
        }

        return null;
    }

    /// <summary>
    /// Separate from the table lookups: a Global descriptor with its own notification and
    /// knowledge-base link, built new on each call. Convert does not use it.
    /// </summary>
    public AppRestExceptionInfo? GetTooManyRequestsException() =>
        new(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global)
        {
            KnowledgeBaseLink = "BinanceExceptionForbidden"
        };

    /// <summary>
    /// Built new on each call, so callers never share this instance. Note that it uses Global
    /// output with a null code, unlike the tables' -1 and -1000 entries, which use None with a
    /// code.
    /// </summary>
    private static AppRestExceptionInfo GetUnspecifiedException() =>
        new(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
        {
            KnowledgeBaseLink = string.Empty
        };

    /// <summary>
    /// Returns the shared table entry when the code is present; otherwise it returns a fresh
    /// unspecified descriptor.
    /// </summary>
    private static AppRestExceptionInfo FindByExceptionCode(Dictionary<int, AppRestExceptionInfo> exceptions, int code) =>
        exceptions.TryGetValue(code, out var value) ? value : GetUnspecifiedException();

    /// <summary>
    /// Returns null when the message is not a key, which lets Convert fall back to the code table.
    /// </summary>
    private static AppRestExceptionInfo? FindByExceptionMessage(Dictionary<string, AppRestExceptionInfo> exceptions, string message) =>
        exceptions.GetValueOrDefault(message);
   
    /// <summary>
    /// Collects every digit in the message, in order, into one number and passes it to
    /// DateTimeUtility as a timestamp. For "banned until 1234567." the result is 1234567. Any other
    /// digits in the string would be concatenated too, which is why the IP form is split before
    /// calling this. If there are no digits, or too many to fit in a long, it returns null and
    /// leaves bannedUntil unchanged.
    /// </summary>
    private static string? ParseBannedUntil(string message, ref DateTime? bannedUntil)
    {
        string digits = new(message.Where(char.IsDigit).ToArray());
        if(!string.IsNullOrWhiteSpace(digits) && long.TryParse(digits, CultureInfoUtility.DefaultCultureInfo, out var val))
        {
            bannedUntil = DateTimeUtility.ConvertNixDateTime(val);
            // bannedUntil is assigned before the text is built, so the caller gets both the parsed
            // time and the formatted notification.
            return string.Format(ProgramCore.Localizer["ExchangeTooManyRequestsUntilNotification"], bannedUntil);
        }

        return null;
    }

    /// <summary>
    /// Chooses between two localization keys depending on whether the exchange message contains a
    /// number. Formatting uses the invariant culture, so the extracted digits, such as "0.5", are
    /// inserted exactly as the exchange sent them.
    /// </summary>
    private string FillMessage(string origMessage, string key, string keyWithPrice) 
    {
        var priceMatch = _digitsWithSpacesRegex.Match(origMessage);
        return !priceMatch.Success
            ? ProgramCore.Localizer[key]
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, ProgramCore.Localizer[keyWithPrice], priceMatch.Value.Trim());
    }
}
