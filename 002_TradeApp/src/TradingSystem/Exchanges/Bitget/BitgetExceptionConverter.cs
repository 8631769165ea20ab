/*
 * Translates Bitget error codes into the application's notification descriptors, with one lookup
 * table for futures symbols and another for everything else. Both tables are built once in the
 * constructor and are only read afterwards. Convert picks a table by symbol type and uses a shared
 * default for null or unknown errors. FillSpecificNotification produces extra user-facing text
 * only for code 43027. It first asks the order's exchange connection for that text, then falls
 * back to pulling the first number out of the raw REST message and putting it into a localized
 * template.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget;

internal sealed class BitgetExceptionConverter : IExchangeExceptionConverter
{
    /// <summary>
    /// Matches one or more whitespace characters followed by digits and an optional fractional
    /// part. A number must be preceded by whitespace to match, so in "min5" nothing matches, while
    /// in "less than 10.5 USDT" the match is " 10.5".
    /// </summary>
    private readonly Regex DecimalRegex = new(@"\s+\d+(\.\d+)?");

    /// <summary>
    /// Maps futures error codes to their descriptors. It is filled by InitFutures and read by
    /// Convert when the symbol type is Future.
    /// </summary>
    private Dictionary<int, AppRestExceptionInfo> _feuturesMap;
    /// <summary>
    /// Maps error codes for every non-futures symbol type to their descriptors. It is filled by
    /// InitSpot.
    /// </summary>
    private Dictionary<int, AppRestExceptionInfo> _spotMap;

    /// <summary>
    /// Both tables must exist before Convert runs, because Convert dereferences the chosen map
    /// without a null check.
    /// </summary>
    public BitgetExceptionConverter()
    {
        InitFutures();
        InitSpot();
    }
    
    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
    {
        // Any symbol type other than Future, not only spot, is looked up in the spot table.
        var map = symbolType == SymbolType.Future ? _feuturesMap : _spotMap;

        // A hit returns the very instance stored in the table, so every call for the same code
        // shares one object, and changes made to it carry into later lookups. A null exception or
        // an unmapped code falls through to the default.
        if(exception != null && map.TryGetValue(exception.Code, out AppRestExceptionInfo bitgetException))
            return bitgetException;

        // The default is built fresh on each call, carries no code and is shown globally.
        return GetDefaultException();
    }

    /// <summary>
    /// Returns null unless the exception code is 43027, the code the futures table maps to
    /// ExchangeMinLotFilter. That check does not look at the symbol type. The bannedUntil argument
    /// is passed by reference but never assigned in this method.
    /// </summary>
    public string FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
    {
        if(apiException is null)
            return null;

        if(apiException.Code is 43027)
        {
            // Without an order there is no connection to ask, so the method goes straight to
            // parsing the message.
            if(order is not null)
            {
                // GetMinNotionalNotification needs a by-ref descriptor. Whatever it writes into
                // minNotionalError is discarded here.
                AppRestExceptionInfo minNotionalError = null;
                // If the storage yields null for this connection ID, the null-conditional call
                // leaves notification null, and control falls back to message parsing.
                string notification = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetMinNotionalNotification(order, ref minNotionalError);

                if(notification is not null)
                    return notification;
            }

            // The fallback uses the default key when the message holds no whitespace-led number,
            // and the format key when it does.
            return FillMinNotionalErrorNotification(restMessage, "ExchangeMinNotionalErrorNotification", "ExchangeMinNotionalThanErrorNotification");
        }

        return null;
    }

    /// <summary>
    /// Built fresh on each call with no code and shown globally. It is not taken from either table.
    /// </summary>
    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        return new(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
    }

    /// <summary>
    /// The link is set to an empty string rather than left unset, matching most table entries.
    /// </summary>
    private static AppRestExceptionInfo GetDefaultException()
    {
        return new(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty };
    }

    private void InitFutures()
    {
        // Each key is repeated as the descriptor's code. Adding a duplicate key makes the
        // collection initializer's Dictionary.Add throw ArgumentException, which would fail the
        // constructor. This table maps 40018 to ExchangeUnmatchedIP with a knowledge-base link,
        // whereas the spot table maps 40018 to ExchangeIpBlackList. 43027 exists only here.
        _feuturesMap = new()
        {
            { -1, new(AppNotification.ExchangeUnspecifiedError, -1, NotificationOutputType.None) },
            { 401, new(AppNotification.ExchangeTooManyRequests, 401, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty} },
            
            { 22001, new(AppNotification.ExchangeOrderCancellationFailed, 22001, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty} },
            
            { 40004, new(AppNotification.ExchangeInvalidTimestamp, 40004, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40008, new(AppNotification.ExchangeInvalidTimestamp, 40008, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40009, new(AppNotification.ExchangeInvalidSignature, 40009, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40010, new(AppNotification.ExchangeInvalidTimestamp, 40010, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40012, new(AppNotification.ExchangeInvalidAPIKey, 40012, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40013, new(AppNotification.ExchangeRestrictedArea, 40013, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40015, new(AppNotification.ExchangeServerBusy, 40015, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40018, new(AppNotification.ExchangeUnmatchedIP, 40018, NotificationOutputType.Global) { KnowledgeBaseLink = "KBIPNotLinked" } },
            { 40037, new(AppNotification.ExchangeInvalidAPIKey, 40037, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40038, new(AppNotification.ExchangeIpBlackList, 40038, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40092, new(AppNotification.ExchangeRestrictedArea, 40092, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40200, new(AppNotification.ExchangeServerBusy, 40200, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            
            { 40711, new(AppNotification.ExchangeBalanceNotSufficient, 40711, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40712, new(AppNotification.ExchangeMarginNotSufficient, 40712, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40716, new(AppNotification.ExchangeCrossMarginForCoinDisabled, 40716, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40723, new(AppNotification.ExchangeTooManyNewOrders, 40723, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40754, new(AppNotification.ExchangeBalanceNotSufficient, 40754, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40761, new(AppNotification.ExchangeTooManyNewOrders, 40761, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 40768, new(AppNotification.ExchangeNotSuchOrder, 40768, NotificationOutputType.None) { KnowledgeBaseLink = "KBNotSuchOrder" } },
            
            { 43001, new(AppNotification.ExchangeNotSuchOrder, 43001, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty} },
            { 43012, new(AppNotification.ExchangeBalanceNotSufficient, 43012, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty} },
            { 43027, new(AppNotification.ExchangeMinLotFilter, 43027, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            { 45110, new(AppNotification.ExchangeMinLotFilter, 45110, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            
            { 43115, new(AppNotification.ExchangeTradingDisabledByPremarket, 43115, NotificationOutputType.Local) { KnowledgeBaseLink = "KBTradingDisabledByPremarket"} }
        };
    }
    
    /// <summary>
    /// The spot table has codes that the futures table lacks: 22002, 40762, 40774, 40830, 40834,
    /// 40893, 40922, 43023 and 43025. It has no entry for 43027. The -1 entry in both tables leaves
    /// KnowledgeBaseLink unset.
    /// </summary>
    private void InitSpot()
    {
        // Entries are not kept in numeric order, for example 40762 follows 40774 and 40893 comes
        // near the end. Lookup does not depend on this order.
        _spotMap = new()
        {
            { -1, new(AppNotification.ExchangeUnspecifiedError, -1, NotificationOutputType.None) },
            { 401, new(AppNotification.ExchangeTooManyRequests, 401, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty } },

            { 22001, new(AppNotification.ExchangeOrderCancellationFailed, 22001, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty } },
            { 22002, new(AppNotification.ExchangeReduceOrderRejected, 22002, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty } },

            { 40004, new(AppNotification.ExchangeInvalidTimestamp, 40004, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40008, new(AppNotification.ExchangeInvalidTimestamp, 40008, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40009, new(AppNotification.ExchangeInvalidSignature, 40009, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40010, new(AppNotification.ExchangeInvalidTimestamp, 40010, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40012, new(AppNotification.ExchangeInvalidAPIKey, 40012, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40013, new(AppNotification.ExchangeRestrictedArea, 40013, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40015, new(AppNotification.ExchangeServerBusy, 40015, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40018, new(AppNotification.ExchangeIpBlackList, 40018, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40037, new(AppNotification.ExchangeInvalidAPIKey, 40037, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40038, new(AppNotification.ExchangeIpBlackList, 40038, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40092, new(AppNotification.ExchangeRestrictedArea, 40092, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40200, new(AppNotification.ExchangeServerBusy, 40200, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },

            { 40711, new(AppNotification.ExchangeBalanceNotSufficient, 40711, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40712, new(AppNotification.ExchangeMarginNotSufficient, 40712, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40716, new(AppNotification.ExchangeCrossMarginForCoinDisabled, 40716, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40723, new(AppNotification.ExchangeTooManyNewOrders, 40723, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40754, new(AppNotification.ExchangeBalanceNotSufficient, 40754, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40761, new(AppNotification.ExchangeTooManyNewOrders, 40761, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 40768, new(AppNotification.ExchangeNotSuchOrder, 40768, NotificationOutputType.None) { KnowledgeBaseLink = "KBNotSuchOrder" } },
            { 40774, new(AppNotification.ExchangeHedgeModeError, 40774, NotificationOutputType.Global) { KnowledgeBaseLink = "KBHedgeModeEnabled" } },
            { 40762, new(AppNotification.ExchangeBalanceNotSufficient, 40762, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },

            { 40830, new(AppNotification.ExchangeStopImmediateTrigger, 40830, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            { 40834, new(AppNotification.ExchangeStopImmediateTrigger, 40834, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            { 40922, new(AppNotification.ExchangeNotSuchOrder, 40922, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },

            { 43001, new(AppNotification.ExchangeNotSuchOrder, 43001, NotificationOutputType.None) { KnowledgeBaseLink = string.Empty } },
            { 43012, new(AppNotification.ExchangeBalanceNotSufficient, 43012, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
            { 43023, new(AppNotification.OrderStrategicRejectedNotification, 43023, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            { 43025, new(AppNotification.ExchangeNotSuchOrder, 43025, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },
            { 45110, new(AppNotification.ExchangeMinLotFilter, 45110, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty} },

            { 40893, new(AppNotification.ExchangeMinLeverageFilter, 40893, NotificationOutputType.Local) { KnowledgeBaseLink = "InsufficientLeverageLink"} },

            { 43115, new(AppNotification.ExchangeTradingDisabledByPremarket, 43115, NotificationOutputType.Local) { KnowledgeBaseLink = "KBTradingDisabledByPremarket"} },
        };
    }

    /// <summary>
    /// Builds the 43027 notification text from the raw REST message. The message must not be null,
    /// because Regex.Match throws ArgumentNullException on null input.
    /// </summary>
    private string FillMinNotionalErrorNotification(string message, string defaultKey, string formatKey)
    {
        // Only the first match is used. For "amount 5 below 10" the result is " 5", and the later
        // number is ignored.
        Match match = DecimalRegex.Match(message);

        // A message with no whitespace-led number yields the plain localized default text, with
        // nothing substituted.
        if(!match.Success)
            return ProgramCore.Localizer[defaultKey];
        else
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, ProgramCore.Localizer[formatKey], match.Value.Trim());
    }

}
