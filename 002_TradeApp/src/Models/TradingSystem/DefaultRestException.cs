/*
 * Represents a failed REST call, carrying the HTTP status code, response headers, the UTC time it
 * was raised and an optional parsed exchange error. ProcessException asks the exchange's error
 * converter for error info, builds the user-facing text, logs the details and then routes the
 * error. Depending on the output type and silence flag, it goes to the notification table, a
 * toast, or a bus message to the order-entry view. The two shorter overloads both feed the full
 * one: one discards the ban time, the other passes no routing context. GetFullKnowledgeBaseLink
 * assembles help URLs from the same exchange storage.
 */
using System.Globalization;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

internal class DefaultRestException : Exception
{
    /// <summary>
    /// Shared instance whose message prefix ProcessException uses to recognise web-app rate
    /// limiting.
    /// </summary>
    public static DefaultRestException TooManyRequestsWebAppException { get; } = new("Too many requests to web app");

    public DefaultRestException(string message) : base(message)
    {
        // Header names are matched case-sensitively because the comparer is ordinal.
        Headers = new Dictionary<string, IEnumerable<string>>(StringComparer.Ordinal);
    }

    public DefaultRestException(string message, Exception? innerException) : base(message, innerException)
    {
        Headers = new Dictionary<string, IEnumerable<string>>(StringComparer.Ordinal);
    }


    public int StatusCode { get; set; }

    /// <summary>
    /// When the failure was raised (UTC); close rate-limit failures are counted by it.
    /// </summary>
    public DateTime ExceptionDateTime { get; } = DateTime.UtcNow;

    public Dictionary<string, IEnumerable<string>> Headers { get; set; }

    public IExchangeException? ApiException { get; set; }

    public void ProcessException(ExchangeType exchangeType, SymbolType symbolType, IBusSender? busSender = null, string? orderSenderID = null, Symbol? symbol = null, Order? order = null, object? query = null)
    {
        ProcessException(exchangeType, symbolType, busSender, orderSenderID, symbol, order, query, out _);
    }

    /// <summary>
    /// For callers that need only the ban time. With no sender or order sender ID, a Local output
    /// type is promoted to Global.
    /// </summary>
    public void ProcessException(ExchangeType exchangeType, SymbolType symbolType, out DateTime? bannedUntil)
    {
        ProcessException(exchangeType, symbolType, null, null, null, null, null, out bannedUntil);
    }

    public void ProcessException(ExchangeType exchangeType, SymbolType symbolType, IBusSender? busSender, string? orderSenderID, Symbol? symbol, Order? order, object? query, out DateTime? bannedUntil)
    {
        bannedUntil = null;
        var exchange = TradingCore.ExchangeStorage[exchangeType];

        // A case-insensitive prefix match on the shared rate-limit message selects the converter's
        // too-many-requests info. Every other message is converted from ApiException.
        var exceptionInfo = Message.StartsWith(TooManyRequestsWebAppException.Message, StringComparison.OrdinalIgnoreCase)
            ? exchange.ErrorsConverter.GetTooManyRequestsException()
            : exchange.ErrorsConverter.Convert(symbolType, ApiException);

        var apiExceptionMessage = ApiException?.Message ?? Message;
        var apiExceptionCode = ApiException?.Code ?? -1;
        // A Local message needs both a bus sender and an order sender ID to reach the order form.
        // If either is missing, the error is shown globally instead.
        var outputType = ((orderSenderID is null || busSender is null) && exceptionInfo.OutputType == NotificationOutputType.Local)
            ? NotificationOutputType.Global
            : exceptionInfo.OutputType;

        // Building the user message may set bannedUntil, but this is skipped entirely when the
        // output type is None.
        exceptionInfo.NotificationMessage = outputType == NotificationOutputType.None
            ? string.Empty
            : GetUserMessage(exchange, apiExceptionMessage, exceptionInfo.AppNotification, order, ref bannedUntil);

        exceptionInfo.LogParams = ProgramCore.LogManager.FillExchangeLogParams(exceptionInfo.AppNotification, apiExceptionMessage, apiExceptionCode, symbol, order, query);

        ProgramCore.LogManager.Logging(exceptionInfo.AppNotification, [.. exceptionInfo.LogParams], this);

        // The exchange error ID is shown only when ApiException supplied a code. For example, with
        // no ApiException the code is -1 and the ID text stays empty.
        var caughtExceptionInfo = apiExceptionCode != -1 ? (exceptionInfo.ExchangeID?.ToString() ?? string.Empty) : string.Empty;
        var notificationType = NotificationType.None;

        if (!exceptionInfo.IsSilent)
            notificationType = NotificationType.Table;

        //На форме ордера.
        if (ApiException is not null)
        {
            // Only a parsed exchange error can add a toast or reach the order form. Without one, a
            // non-silent error goes only to the table.
            switch (outputType)
            {
                case NotificationOutputType.None:
                    break;
                case NotificationOutputType.Global:
                {
                    notificationType |= NotificationType.Toast;
                    break;
                }
                case NotificationOutputType.Local:
                {
                    // A Local error is sent to the order view over the bus and adds no toast. If
                    // it is also silent, nothing is published through the Notifier.
                    ProgramCore.BusService.SendMessage(busSender, typeof(DomViewModel), new ExchangeErrorNotificationMessage(orderSenderID!, exceptionInfo.NotificationMessage, caughtExceptionInfo, exceptionInfo.KnowledgeBaseLink, exchangeType));
                    break;
                }
            }
        }

        if (notificationType != NotificationType.None)
        {
            // The error code and knowledge-base anchor travel with the notification settings.
            var notificationSettings = new NotificationSettings(notificationType)
                .WithExchange(exchangeType)
                .WithErrorCode(caughtExceptionInfo)
                .WithKBAnchor(exceptionInfo.KnowledgeBaseLink);

            ProgramCore.Notifier.Publish(AppNotificationGroupType.Exchange, Avalonia.Controls.Notifications.NotificationType.Error, exceptionInfo.NotificationMessage, notificationSettings);
        }
    }

    /// <summary>
    /// Returns an empty string when no exchange is given. Otherwise it joins the global
    /// knowledge-base URL, the exchange's base path and an optional anchor.
    /// </summary>
    internal static string GetFullKnowledgeBaseLink(ExchangeType? exchangeType, string anchorLink)
    {
        if (exchangeType is null)
            return string.Empty;

        var exchange = TradingCore.ExchangeStorage[exchangeType.Value];
        // A blank anchor adds no fragment. Otherwise the anchor key is localized and prefixed with
        // "#".
        var linkAnchor = string.IsNullOrWhiteSpace(anchorLink) ? string.Empty : "#" + ProgramCore.Localizer[anchorLink];

        return ProgramCore.KnowledgeBaseURL + exchange.BaseKnowledgeBaseURL + linkAnchor;
    }

    private string GetUserMessage(IExchange exchange, string? apiExceptionMessage, AppNotification appNotification, Order? order, ref DateTime? bannedUntil)
    {
        var appNotificationInfo = AppNotificationInfoAttribute.GetAttribute(appNotification);

        // With no pattern, or for the unspecified error, the exchange's own filler builds the text
        // and may set bannedUntil. If it returns null, the raw API message is used.
        if (string.IsNullOrWhiteSpace(appNotificationInfo.UserNotificationPattern) || appNotification is AppNotification.ExchangeUnspecifiedError)
            return exchange.ErrorsConverter.FillSpecificNotification(ApiException, apiExceptionMessage, order, ref bannedUntil) ?? apiExceptionMessage;

        // The server-busy and too-many-visits patterns are formatted with the exchange's RootType.
        // Every other pattern is used as plain localized text.
        return appNotification switch
        {
            AppNotification.ExchangeServerBusy => string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["ExchangeServerBusyNotification"], exchange.RootType),
            AppNotification.ExchangeTooManyVisits => string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["ExchangeTooManyVisitsNotification"], exchange.RootType),
            _ => ProgramCore.Localizer[appNotificationInfo.UserNotificationPattern],
        };
    }
}
