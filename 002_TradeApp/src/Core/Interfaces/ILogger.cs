using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;

namespace TradeApp.Core.Interfaces;

/// <summary>
/// Application logger; disposable, so callers must dispose it to release whatever Initialize
/// opened.
/// </summary>
internal interface ILogger : IDisposable
{
	/// <summary>
	/// Raised with the exception that caused a critical error; OnCriticalErrorResolved later
	/// reports its resolution by notification.
	/// </summary>
	event Action<AppException>? OnCriticalError;
	event Action<AppNotification>? OnCriticalErrorResolved;
	bool GetConsoleLoggingMode { get; set; }
	bool IsEnabled(AppNotification notification);
	/// <summary>
	/// Takes a path and must be called before logging.
	/// </summary>
	void Initialize(string path);
	void Logging(AppNotification notification, Exception? exception = null);
	/// <summary>
	/// Single-parameter overload; the array overload below takes several message parameters.
	/// </summary>
	void Logging(AppNotification notification, object messageParameter, Exception? exception = null);
	void Logging(AppNotification notification, object[] messageParameters, Exception? exception = null);
	Task LogHttpResponseAsync(HttpResponseMessage response);
	/// <summary>
	/// Returns a Guid identifying the chain; EndChain takes no argument, so begin and end calls
	/// must pair up.
	/// </summary>
	Guid BeginChain();
	void EndChain();
	void CriticalErrorResolved(AppNotification notification);
	/// <summary>
	/// Gathers exchange error context into a list whose items may be null; symbol, order and
	/// request are optional.
	/// </summary>
	List<object?> FillExchangeLogParams(AppNotification notification, string? apiExceptionMessage,
		int apiExceptionCode, Symbol? symbol, Order? order, object? request);
}
