/*
 * Contract for the app logger, which is disposable. It raises events when a critical error occurs
 * and when that error is resolved, and it can switch console logging on or off. It writes
 * notifications through the Logging overloads. Each overload with two to four separate parameters
 * packs them into an array and calls the array overload, so an implementation only has to format
 * that one. Other members log HTTP responses, open and close a chain that returns a Guid, and
 * build the parameter list for an exchange log entry.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;

namespace TradeApp.Core.Interfaces;

internal interface ILogger : IDisposable
{
	event Action<AppException>? OnCriticalError;
	event Action<AppNotification>? OnCriticalErrorResolved;
	bool GetConsoleLoggingMode { get; set; }
	bool IsEnabled(AppNotification notification);
	void Initialize(string path);
	void Logging(AppNotification notification, Exception? exception = null);
	void Logging(AppNotification notification, object messageParameter, Exception? exception = null);
	void Logging(AppNotification notification, object[] messageParameters, Exception? exception = null);
	/// <summary>
	/// Several message parameters written one by one, as the callers pass them.
	/// </summary>
	void Logging(AppNotification notification, object? messageParameter1, object? messageParameter2, Exception? exception = null) =>
		Logging(notification, new[] { messageParameter1, messageParameter2 }, exception);
	/// <summary>
	/// Wraps the three parameters in one array; nulls stay as array elements.
	/// </summary>
	void Logging(AppNotification notification, object? messageParameter1, object? messageParameter2, object? messageParameter3, Exception? exception = null) =>
		Logging(notification, new[] { messageParameter1, messageParameter2, messageParameter3 }, exception);
	/// <summary>
	/// Same as the three-parameter form, with four array elements.
	/// </summary>
	void Logging(AppNotification notification, object? messageParameter1, object? messageParameter2, object? messageParameter3, object? messageParameter4, Exception? exception = null) =>
		Logging(notification, new[] { messageParameter1, messageParameter2, messageParameter3, messageParameter4 }, exception);
	Task LogHttpResponseAsync(HttpResponseMessage response);
	/// <summary>
	/// Returns a Guid for the chain that is opened; EndChain closes it.
	/// </summary>
	Guid BeginChain();
	void EndChain();
	void CriticalErrorResolved(AppNotification notification);
	/// <summary>
	/// Returns a list of nullable objects built from the API error message and code, plus the
	/// optional symbol, order and request.
	/// </summary>
	List<object?> FillExchangeLogParams(AppNotification notification, string? apiExceptionMessage,
		int apiExceptionCode, Symbol? symbol, Order? order, object? request);
}
