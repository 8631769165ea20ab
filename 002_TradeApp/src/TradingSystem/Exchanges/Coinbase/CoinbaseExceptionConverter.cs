/*
 * Maps Coinbase REST exceptions to app notification info. Convert looks up the exception's numeric
 * code in a dictionary. It falls back to a Global unspecified-error notification when the
 * exception is null or its code is not in the map. A separate method builds the Global
 * too-many-requests notification.
 */
using System;
using System.Collections.Generic;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Coinbase
{
	internal sealed class CoinbaseExceptionConverter : IExchangeExceptionConverter
	{
		private readonly Dictionary<int, AppRestExceptionInfo> _exchangeExceptions;

		public CoinbaseExceptionConverter()
		{
			_exchangeExceptions = new Dictionary<int, AppRestExceptionInfo>();
		}

		public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
		{
			if (exception == null)
				return GetUnspecifiedException();

			// A code missing from the map is not treated as an error here; it gets the same
			// unspecified info as a null exception, with an empty KnowledgeBaseLink.
			return _exchangeExceptions.TryGetValue(exception.Code, out var value)
				? value
				: GetUnspecifiedException();
		}

		public string FillSpecificNotification(
			IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
		{
			return null;
		}

		public AppRestExceptionInfo GetTooManyRequestsException()
		{
			return new AppRestExceptionInfo(
				AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
		}

		private static AppRestExceptionInfo GetUnspecifiedException()
		{
			return new AppRestExceptionInfo(
				AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
			{
				KnowledgeBaseLink = ""
			};
		}
	}
}
