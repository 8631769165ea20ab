/*
 * Sends the application's notifications to Serilog. Initialize builds the global logger. Every
 * Logging overload goes through LoggingInternal, which reads the notification's attribute to
 * choose the level and message template and tags the event with its group type. Critical
 * notifications are logged as Fatal and then raised through OnCriticalError. BeginChain and
 * EndChain bracket a run of events that share a ChainID in the ambient log context. Until
 * Initialize runs, Log.Logger is Serilog's silent default, and Dispose flushes the asynchronous
 * file sink.
 */
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Destructurama;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Context;
using Serilog.Formatting.Compact;
using Serilog.Sinks.File;
using Braroro.Utils;

namespace TradeApp.Core.Logger;

internal sealed class SerilogManager : TradeApp.Core.Interfaces.ILogger
{
	public event Action<AppException>? OnCriticalError;
	public event Action<AppNotification>? OnCriticalErrorResolved;

	public bool GetConsoleLoggingMode { get; set; } = true;

	/// <summary>
	/// Reports whether the global logger would accept the notification, using the same
	/// type-to-level mapping as LoggingInternal. For example, a Debug notification falls to the
	/// default arm, so this returns false unless TRADEAPP_LOG_DEBUG lowered the minimum level.
	/// </summary>
	public bool IsEnabled(AppNotification notification)
	{
		var appNotificationInfoAttribute = AppNotificationInfoAttribute.GetAttribute(notification);

		var level = appNotificationInfoAttribute.Type switch
		{
			AppNotificationType.Info => LogEventLevel.Information,
			AppNotificationType.Warning => LogEventLevel.Warning,
			AppNotificationType.Error => LogEventLevel.Error,
			AppNotificationType.Critical => LogEventLevel.Fatal,
			_ => LogEventLevel.Debug
		};

		return Log.Logger.IsEnabled(level);
	}

	public void Initialize(string path)
	{
		var levelSwitcher = LogEventLevel.Information;

		// The minimum level stays Information unless the variable is exactly "1" under ordinal
		// comparison, so values such as "true" or " 1" leave debug logging off.
		if (string.Equals(Environment.GetEnvironmentVariable("TRADEAPP_LOG_DEBUG"), "1", StringComparison.Ordinal))
		{
			levelSwitcher = LogEventLevel.Debug;
		}
		// This replaces the global Log.Logger. FromLogContext lets the ChainID and Type properties
		// pushed elsewhere in this class reach each event.
		Log.Logger = new LoggerConfiguration()
			.Enrich.WithProcessId()
			.Enrich.FromLogContext()
			.MinimumLevel.Is(levelSwitcher)
			.Destructure.UsingAttributes()
			.WriteTo.Async(sinkConfig =>
			{
				// The compact JSON file sink is wrapped in Async, so writes happen on a background
				// worker. Each file is capped at 1073741824 bytes (1 GiB), a new file starts each
				// day and 31 files are kept. The same level also restricts the sink.
				sinkConfig.File(new CompactJsonFormatter(), path, levelSwitcher, 1073741824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31);
			})
			.CreateLogger();
	}

	public void Logging(AppNotification notification, Exception? exception = null) =>
		LoggingInternal(notification, null, exception);

	/// <summary>
	/// Wraps the single parameter in a one-element array so it fills the template's first hole.
	/// </summary>
	public void Logging(AppNotification notification, object messageParameter, Exception? exception = null) =>
		LoggingInternal(notification, new[] { messageParameter }, exception);

	public void Logging(AppNotification notification, object[] messageParameters, Exception? exception = null) =>
		LoggingInternal(notification, messageParameters, exception);

	/// <summary>
	/// A null response logs EmptyResponse, and a null Content logs nothing. Otherwise the body is
	/// read and logged together with the status, reason, method and URI as five template
	/// parameters. Any exception, including one from reading the body, is swallowed.
	/// </summary>
	public async Task LogHttpResponseAsync(HttpResponseMessage response)
	{
		try
		{
			if (response is null)
			{
				ProgramCore.LogManager.Logging(AppNotification.EmptyResponse);
				return;
			}

			if (response.Content is null)
			{
				return;
			}

			var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? "<no body>";

			ProgramCore.LogManager.Logging(
				AppNotification.Response400Exception,
				new object[]
				{
					response.StatusCode,
					response.ReasonPhrase,
					response.RequestMessage?.Method,
					response.RequestMessage?.RequestUri,
					body
				}
			);
		}
		catch { }
	}

	/// <summary>
	/// The disposable returned by PushProperty is not kept, so ChainID stays on every event from
	/// this flow until EndChain resets the context.
	/// </summary>
	public Guid BeginChain()
	{
		var signalGenerationChain = GuidUtility.GenerateNotCryptoQualityGuid();
		LogContext.PushProperty("ChainID", signalGenerationChain);
		return signalGenerationChain;
	}

	public void EndChain()
	{
		// Reset clears every ambient property in the current context, not just ChainID.
		LogContext.Reset();
	}

	public void CriticalErrorResolved(AppNotification notification)
	{
		OnCriticalErrorResolved?.Invoke(notification);
	}

	public void Dispose()
	{
		// Drains the async sink's queue and closes the file. Afterward Log.Logger is a silent
		// logger until Initialize runs again.
		Log.CloseAndFlush();
	}

	/// <summary>
	/// Builds the template arguments for an exchange error notification. For example,
	/// ExchangeCreateOrderRejected gives [message, order], ExchangeMarketClosed gives [symbol,
	/// message] and the listed no-argument cases give an empty list. Any notification not named
	/// here falls to the default and gives [message]. The argument order has to match each
	/// notification's logger pattern.
	/// </summary>
	public List<object> FillExchangeLogParams(AppNotification notification, string apiExceptionMessage, int apiExceptionCode, Symbol symbol, Order order, object request)
	{
		var logParams = new List<object>();

		switch (notification)
		{
			case AppNotification.ExchangeUnspecifiedError:
				logParams.Add(apiExceptionCode);
				break;

			case AppNotification.ExchangeSymbolClosed:
			case AppNotification.ExchangeLotFilter:
			case AppNotification.ExchangeMinLotFilter:
			case AppNotification.ExchangePriceFilter:
			case AppNotification.ExchangeStopPriceFilter:
			case AppNotification.ExchangeMaxLeverageRatio:
			case AppNotification.ExchangeMaxLeverageRatioShort:
			case AppNotification.ExchangeMinLeverageRatio:
			case AppNotification.ExchangeLeverageRatio:
			case AppNotification.ExchangeBalanceNotSufficient:
			case AppNotification.ExchangeCrossBalanceInsufficient:
			case AppNotification.ExchangeMarginNotSufficient:
			case AppNotification.ExchangeStopImmediateTrigger:
			case AppNotification.ExchangeReduceOrderRejected:
			case AppNotification.ExchangePositionNotSufficient:
			case AppNotification.ExchangeMarketOrderRejected:
			case AppNotification.ExchangeNotSuchOrder:
			case AppNotification.ExchangeMinNotionalError:
			case AppNotification.OrderStrategicRejectedNotification:
			case AppNotification.ExchangeStopOrderRejected:
			case AppNotification.ExchangeLargeOrderQuantity:
			case AppNotification.ExchangeNoLiquidity:
			case AppNotification.ExchangeNoMatchingOrders:
				logParams.Add(order);
				break;

			case AppNotification.ExchangeCreateOrderRejected:
			case AppNotification.ExchangeCancelOrderRejected:
				logParams.Add(apiExceptionMessage);
				logParams.Add(order);
				break;

			case AppNotification.ExchangeInvalidTimestamp:
				logParams.Add(apiExceptionMessage);
				logParams.Add(request);
				break;

			case AppNotification.ExchangeMarketClosed:
			case AppNotification.ExchangeSymbolTradingDisabled:
			case AppNotification.ExchangeMaxOrderExceeded:
				logParams.Add(symbol);
				logParams.Add(apiExceptionMessage);
				break;

			case AppNotification.ExchangeSymbolIsNotSupported:
			case AppNotification.ExchangePremarketTrardingDisabled:
			case AppNotification.ExchangeSymbolDelisted:
			case AppNotification.ExchangeTradingDisabledByPremarket:
				logParams.Add(symbol);
				break;

			case AppNotification.ExchangeListenKeyError:
			case AppNotification.ExchangeBadPrecision:
			case AppNotification.ExchangeFuturesAccountNotCreated:
			case AppNotification.ExchangeTooManyVisits:
			case AppNotification.TooManyRequestsWebAppException:
			case AppNotification.ExchangeMaxStopOrderLimit:
			case AppNotification.ExchangeInvalidAPIKeyPermission:
			case AppNotification.ExchangeInvalidAccountMode:
			case AppNotification.ExchangeOperationsFailed:
			case AppNotification.ExchangeOrderCancellationFailed:
			case AppNotification.ExchangeHedgingModeEnabled:
			case AppNotification.ExchangeSmallNotionalError:
			case AppNotification.ExchangeHedgeModeEnabled:
			case AppNotification.ExchangeNoTradingPermissions:
			case AppNotification.ExchangeTradingDisabledBySymbol:
				break;

			default:
				logParams.Add(apiExceptionMessage);
				break;
		}

		return logParams;
	}

	private static void Debug(string messageTemplate, object[]? messageParameters = null) =>
		Log.Logger.Debug(messageTemplate, messageParameters);

	private static void Information(string messageTemplate, object[]? messageParameters = null) =>
		Log.Logger.Information(messageTemplate, messageParameters);

	/// <summary>
	/// Debug and Information take no exception, so an exception logged with those notification
	/// types is not written. The levels from Warning upward pass it first, as Serilog expects.
	/// </summary>
	private static void Warning(string messageTemplate, object[]? messageParameters = null, Exception? exception = null) =>
		Log.Logger.Warning(exception, messageTemplate, messageParameters);

	private static void Error(string messageTemplate, object[]? messageParameters = null, Exception? exception = null) =>
		Log.Logger.Error(exception, messageTemplate, messageParameters);

	private static void Fatal(string messageTemplate, object[]? messageParameters = null, Exception? exception = null) =>
		Log.Logger.Fatal(exception, messageTemplate, messageParameters);

	private void LoggingInternal(AppNotification notification, object[]? messageParameters = null, Exception? exception = null)
	{
		var notificationInfoAttribute = AppNotificationInfoAttribute.GetAttribute(notification);

		// The using disposes at the end of the method, so the Type property tags only this one
		// event.
		using var applicationGroupLogPropertyContext = LogContext.PushProperty("Type", notificationInfoAttribute.GroupType);

		switch (notificationInfoAttribute.Type)
		{
			case AppNotificationType.Debug:
				Debug(notificationInfoAttribute.LoggerPattern, messageParameters);
				break;
			case AppNotificationType.Info:
				Information(notificationInfoAttribute.LoggerPattern, messageParameters);
				break;
			case AppNotificationType.Warning:
				Warning(notificationInfoAttribute.LoggerPattern, messageParameters, exception);
				break;
			case AppNotificationType.Error:
				Error(notificationInfoAttribute.LoggerPattern, messageParameters, exception);
				break;
			case AppNotificationType.Critical:
				// The Fatal event is queued before the event is raised, and the AppException
				// carries the same parameters as the log entry.
				Fatal(notificationInfoAttribute.LoggerPattern, messageParameters, exception);
				OnCriticalError?.Invoke(new AppException(notification, messageParameters));
				break;
			default:
				Debug(notificationInfoAttribute.LoggerPattern, messageParameters);
				break;
		}
	}
}
