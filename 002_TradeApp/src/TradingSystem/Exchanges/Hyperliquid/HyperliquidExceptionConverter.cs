/*
 * Maps Hyperliquid error texts to app notifications so the trading system can show users a
 * matching message, output scope and knowledge-base key. The constructor fills a static, ordered
 * table of message prefixes. Convert hands non-null exceptions to ConvertInternal, which returns
 * the first entry whose text the exception message starts with, ignoring case, and falls back to a
 * global unspecified error. FillSpecificNotification builds localized text for minimum-order-value
 * rejections only, and returns null for every other message.
 */
using System;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using EnumsNET;
using global::Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

internal sealed class HyperliquidExceptionConverter : IExchangeExceptionConverter
{
    public HyperliquidExceptionConverter()
    {
        // Each new instance replaces the static table with a fresh list, so ConvertInternal can
        // only run once an instance has been built.
        InitHyperliquidErrors();
    }

    public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
    {
        if (exception == null)
        {
            return GetUnspecifiedError();
        }

        return ConvertInternal(exception);
    }

    public string FillSpecificNotification(
        IExchangeException apiException,
        string restMessage,
        Order order,
        ref DateTime? bannedUntil)
    {
        // Null here means no specific text exists, so the caller keeps its generic notification.
        if (apiException == null || string.IsNullOrEmpty(apiException.Message))
            return null;

        if (apiException.Message.StartsWith("order must have minimum value", StringComparison.OrdinalIgnoreCase))
        {
            // The formatter reads restMessage, not the exception message, so the amount shown
            // comes from the raw REST text.
            return FormatMinOrderValueMessage(restMessage, "ExchangeMinNotional10ErrorNotification", "ExchangeMinNotional10QuotesErrorNotification");
        }

        return null;
    }

    public AppRestExceptionInfo GetTooManyRequestsException()
    {
        // No knowledge-base link is set here, unlike the unspecified error, which sets an empty
        // one.
        return new AppRestExceptionInfo(
            AppNotification.TooManyRequestsWebAppException,
            outputType: NotificationOutputType.Global);
    }

    private static AppRestExceptionInfo ConvertInternal(IExchangeException exception)
    {
        if (string.IsNullOrEmpty(exception.Message))
        {
            return GetUnspecifiedError();
        }

        // List.Find returns the first hit in list order, so a longer message must come before any
        // shorter entry it starts with. An exception text "Rate limited: retry later" starts with
        // "rate limited" when case is ignored, so it maps to ExchangeTooManyRequests.
        var notificationByMessage = _errorsNotifications.Find(r => exception.Message.StartsWith(r.Message, StringComparison.OrdinalIgnoreCase));

        if (notificationByMessage != null)
        {
            // Entries without KnowledgeBaseAddress give a null link, not the empty string
            // GetUnspecifiedError uses.
            return new AppRestExceptionInfo(notificationByMessage.Notification, outputType: notificationByMessage.OutputType)
            {
                KnowledgeBaseLink = notificationByMessage.KnowledgeBaseAddress
            };
        }

        return GetUnspecifiedError();
    }

    private static AppRestExceptionInfo GetUnspecifiedError()
    {
        return new AppRestExceptionInfo(
            AppNotification.ExchangeUnspecifiedError,
            outputType: NotificationOutputType.Global)
        {
            KnowledgeBaseLink = string.Empty
        };
    }

    private static List<ExceptionInfo> _errorsNotifications;
    private static void InitHyperliquidErrors()
    {
        var notificationList = new List<ExceptionInfo>();
        notificationList.Add(new ExceptionInfo { Message = "order value too large", Notification = AppNotification.ExchangeLargeOrderQuantity });
        notificationList.Add(new ExceptionInfo { Message = "order size cannot be larger than half of total supply", Notification = AppNotification.ExchangeLargeOrderQuantity });
        // Only this entry carries the KBVolume10 key; FillSpecificNotification supplies its
        // localized text.
        notificationList.Add(new ExceptionInfo { Message = "order must have minimum value of", Notification = AppNotification.ExchangeMinLotFilter, KnowledgeBaseAddress = "KBVolume10" });
        notificationList.Add(new ExceptionInfo { Message = "order has zero size", Notification = AppNotification.ExchangeMinLotFilter });
        notificationList.Add(new ExceptionInfo { Message = "insufficient spot balance", Notification = AppNotification.ExchangeBalanceNotSufficient });
        // The leverage-decrease text starts with the broader margin text, so it is listed first.
        notificationList.Add(new ExceptionInfo { Message = "Cross position does not have sufficient margin available to decrease leverage", Notification = AppNotification.ExchangeLeverageBelowAllowance, KnowledgeBaseAddress = "KBLeverageBelowAllowance" });
        // Reached only when the message has this prefix but not the longer leverage-decrease text
        // above it.
        notificationList.Add(new ExceptionInfo { Message = "cross position does not have sufficient margin", Notification = AppNotification.ExchangeMinLeverageRatio, OutputType = NotificationOutputType.Global });

        notificationList.Add(new ExceptionInfo { Message = "insufficient margin to place", Notification = AppNotification.ExchangeMarginNotSufficient, OutputType = NotificationOutputType.Global, KnowledgeBaseAddress = "KBNotEnoughMargeForOrder" });
        notificationList.Add(new ExceptionInfo { Message = "Order has insufficient spot balance to trade", Notification = AppNotification.ExchangeMarginNotSufficient, OutputType = NotificationOutputType.Global, KnowledgeBaseAddress = "KBNotEnoughMargeForOrder" });

        notificationList.Add(new ExceptionInfo { Message = "Price must be divisible by tick size", Notification = AppNotification.ExchangePriceFilter, KnowledgeBaseAddress = "KBOrderPriceIsTooBigOrTooLow" });
        notificationList.Add(new ExceptionInfo { Message = "Invalid TP/ SL price", Notification = AppNotification.ExchangeStopOrderRejected, KnowledgeBaseAddress = "KBStopOrderDeclined" });

        notificationList.Add(new ExceptionInfo { Message = "No liquidity available for market order", Notification = AppNotification.ExchangeNoLiquidity, KnowledgeBaseAddress = "KBNoLiquidity" });
        notificationList.Add(new ExceptionInfo { Message = "Order would cause position to exceed margin tier limit at current leverage", Notification = AppNotification.ExchangeMaxLeverageRatioShort, KnowledgeBaseAddress = "KBPositionLeverageExceeded" });
        notificationList.Add(new ExceptionInfo { Message = "Order was never placed, already canceled, or filled", Notification = AppNotification.ExchangeNotSuchOrder, KnowledgeBaseAddress = "KBNotSuchOrder" });
        notificationList.Add(new ExceptionInfo { Message = "Order could not immediately match against any resting orders", Notification = AppNotification.ExchangeNoMatchingOrders, KnowledgeBaseAddress = "KBNoMatchingOrders" });
        // Matches any message that starts with this phrase and reports it globally rather than per
        // order.
        notificationList.Add(new ExceptionInfo { Message = "User or API Wallet", Notification = AppNotification.HyperliquidAgentMissingError, OutputType = NotificationOutputType.Global });
        notificationList.Add(new ExceptionInfo { Message = "rate limited", Notification = AppNotification.ExchangeTooManyRequests, KnowledgeBaseAddress = "KBTooMuchRequests", OutputType = NotificationOutputType.Global });

        _errorsNotifications = notificationList;
    }

    /// <summary>
    /// Given restMessage "Order must have minimum value of 10 USDC", the text after the fixed
    /// phrase is "USDC", which fills the quotes resource. If the phrase is missing or nothing
    /// follows it, the default resource is returned unformatted.
    /// </summary>
    private static string FormatMinOrderValueMessage(string restMessage, string defaultResourceName, string quotesResourceName)
    {
        const string DefaultMinValue = "order must have minimum value of 10";

        // The search matches anywhere in the message, ignoring case, so any text before the phrase
        // is skipped.
        var minValueIndex = restMessage.IndexOf(DefaultMinValue, StringComparison.OrdinalIgnoreCase);
        if (minValueIndex == -1)
        {
            return ProgramCore.Localizer[defaultResourceName];
        }

        // Trim drops the space between the amount and whatever follows it.
        var quotesValueRaw = restMessage.Substring(minValueIndex + DefaultMinValue.Length).Trim();
        return string.IsNullOrEmpty(quotesValueRaw)
            ? ProgramCore.Localizer[defaultResourceName]
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, ProgramCore.Localizer[quotesResourceName], quotesValueRaw);
    }

    /// <summary>
    /// One row of the lookup table. Message must not be empty, because every string starts with an
    /// empty prefix and such a row would catch every exception reaching it.
    /// </summary>
    private sealed class ExceptionInfo
    {
        public string Message { get; set; } = string.Empty;
        public AppNotification Notification { get; set; }
        /// <summary>
        /// Rows default to Local output; only rows that set Global report outside the current
        /// order.
        /// </summary>
        public NotificationOutputType OutputType { get; set; } = NotificationOutputType.Local;
        public string KnowledgeBaseAddress { get; set; }
    }
}
