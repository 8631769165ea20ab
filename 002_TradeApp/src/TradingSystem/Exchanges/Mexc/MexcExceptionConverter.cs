/*
 * Turns error codes reported by the exchange into application notification info, but only for spot
 * symbols. The constructor builds a lookup table of codes once, and Convert reads that table on
 * each call. Any case the table does not cover falls back to a generic unspecified-error
 * notification. The rate-limit helper returns its own fixed notification. FillSpecificNotification
 * adds nothing.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc;

internal sealed class MexcExceptionConverter : IExchangeExceptionConverter {
	/// <summary>
	/// Filling the table here means _exceptions is already set before any Convert call can read it.
	/// </summary>
	public MexcExceptionConverter() {
		CreateExceptions();
	}

	/// <summary>
	/// The table is used only when symbolType is Spot; every other symbol type gets no table, so it
	/// falls through to the fallback. A null exception or an unknown code also ends in
	/// UnspecifiedException. For example, Spot with code 30002 returns the ExchangeMinLotFilter
	/// entry, while the same code with a non-Spot type returns the unspecified error.
	/// </summary>
	public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException? exception) {
		var rawExceptions = symbolType == SymbolType.Spot ? _exceptions : null;

		if (exception is not null &&
		    rawExceptions is not null &&
		    rawExceptions.TryGetValue(exception.Code, out var result))
			return result;


		return UnspecifiedException;
	}

	/// <summary>
	/// Always returns null, and bannedUntil is left exactly as the caller passed it, so no
	/// exchange-specific message or ban time is ever produced.
	/// </summary>
	public string? FillSpecificNotification(IExchangeException apiException, string? restMessage, Order order, ref DateTime? bannedUntil) {
		return default;
	}

	/// <summary>
	/// Builds a new instance on every call, and unlike the table entry for 429 it passes no
	/// exchange code.
	/// </summary>
	public AppRestExceptionInfo GetTooManyRequestsException() {
		return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException);
	}

	/// <summary>
	/// Because this is an expression-bodied property, each access creates a fresh instance, so
	/// callers never share one fallback object.
	/// </summary>
	private static AppRestExceptionInfo UnspecifiedException => new(AppNotification.ExchangeUnspecifiedError) {
		KnowledgeBaseLink = string.Empty
	};

	private void CreateExceptions() {
		// Each entry repeats its own key as the code argument, so a change to a key must also
		// change that argument. Several codes share one notification; for example, 30000, 30014,
		// 30016 and 30020 all map to ExchangeSymbolClosed. Some entries, such as 429, 503 and 602,
		// omit the output type and take the constructor default. The -1 entry uses None. The
		// collection initializer calls Add, so a duplicate key throws when the converter is
		// constructed. Only 401 and 10007 carry a non-empty KnowledgeBaseLink.
		_exceptions = new Dictionary<int, AppRestExceptionInfo> {
			{ -1, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, -1, NotificationOutputType.None) },
			{ -2011, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, -2011, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 401, new AppRestExceptionInfo(AppNotification.ExchangeBrowserTokenInvalid, 401, NotificationOutputType.Global) { KnowledgeBaseLink = "KBWrongBrowserToken" } },
			{ 429, new AppRestExceptionInfo(AppNotification.ExchangeTooManyRequests, 429) { KnowledgeBaseLink = string.Empty } },
			{ 503, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 503) { KnowledgeBaseLink = string.Empty } },
			{ 504, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 504, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 602, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 602) { KnowledgeBaseLink = string.Empty } },
			{ 10007, new AppRestExceptionInfo(AppNotification.ExchangeBrowserTokenRequired, 10007, NotificationOutputType.Global) { KnowledgeBaseLink = "KBBrowserTokenRequired" } },
			{ 10072, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 10072, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 10073, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 10073, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 10097, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 10097, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 10101, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 10101, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 10102, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 10102, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30000, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 30000, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30002, new AppRestExceptionInfo(AppNotification.ExchangeMinLotFilter, 30002, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30004, new AppRestExceptionInfo(AppNotification.ExchangePositionNotSufficient, 30004, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30005, new AppRestExceptionInfo(AppNotification.ExchangeMinLotFilter, 30005, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30014, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 30014, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30016, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 30016, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30020, new AppRestExceptionInfo(AppNotification.ExchangeSymbolClosed, 30020, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30025, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 30025, NotificationOutputType.Local) { KnowledgeBaseLink = string.Empty } },
			{ 30029, new AppRestExceptionInfo(AppNotification.ExchangeTooManyNewOrders, 30029, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 88042, new AppRestExceptionInfo(AppNotification.ExchangeRestrictedArea, 88042, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 700001, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 700001, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 700002, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 700002, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 700003, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 700003, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 700005, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 700005, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 700006, new AppRestExceptionInfo(AppNotification.ExchangeUnmatchedIP, 700006, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 730703, new AppRestExceptionInfo(AppNotification.ExchangeUnmatchedIP, 730703, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } },
			{ 730706, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 730706, NotificationOutputType.Global) { KnowledgeBaseLink = string.Empty } }
		};
	}

	/// <summary>
	/// The field is nullable because it is assigned in CreateExceptions and not in an initializer.
	/// After construction it is only read, by Convert.
	/// </summary>
	private Dictionary<int, AppRestExceptionInfo>? _exceptions;
}
