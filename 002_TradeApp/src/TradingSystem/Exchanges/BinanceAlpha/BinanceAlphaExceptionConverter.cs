/*
 * Maps Binance Alpha exchange errors to AppRestExceptionInfo notifications. Convert looks up the
 * error code in a table and falls back to a global unspecified-error entry.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

/// <summary>
/// Binance вебсокет поинты https://developers.binance.com/docs/binance-spot-api-docs/web-socket-streams
/// Коды https://developers.binance.com/docs/binance-spot-api-docs/errors#wapi-specific-errors
/// </summary>
internal sealed class BinanceAlphaExceptionConverter : IExchangeExceptionConverter
{
	/// <summary>
	/// The table holds no entries, so every lookup misses and Convert returns the unspecified-error
	/// info for any code.
	/// </summary>
	private readonly Dictionary<int, AppRestExceptionInfo> _exceptions = new()
	{
	};

	public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
	{
		// A null exception also gets the unspecified-error info.
		if (exception == null)
			return GetUnknownException();

		return GetFromDictionary(_exceptions, exception.Code);
	}

	public string? FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
	{
		// Returns null for any input and leaves bannedUntil unchanged.
		return null;
	}

	// https://binance-docs.github.io/apidocs/spot/en/#limits
	public AppRestExceptionInfo GetTooManyRequestsException() => new(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);

	private static AppRestExceptionInfo GetFromDictionary(Dictionary<int, AppRestExceptionInfo> dictionary, int code)
	{
		if (dictionary.TryGetValue(code, out var exception))
			return exception;

		return GetUnknownException();
	}

	/// <summary>
	/// Builds a new instance on each call, marked for global output, with KnowledgeBaseLink set to
	/// an empty string.
	/// </summary>
	private static AppRestExceptionInfo GetUnknownException()
	{
		return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
		{
			KnowledgeBaseLink = string.Empty
		};
	}
}
