/*
 * Aster user connection that keeps one spot and one futures user connection, rebuilds and
 * optionally subscribes them in CreateUserConnections, and overrides the exception info for
 * minimum-notional notifications.
 */
using System.Collections.Generic;
using System.Net.Http;

using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;

using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading
{
	internal sealed class AsterUserConnection : BaseRootUserConnection
	{
		public AsterUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null)
			: base(settings, handler)
		{
		}

		public static AsterUserConnection CreateEmpty()
		{
			// Built from empty settings, then the nested initializer sets AutoConnect to true on
			// the Settings object the constructor created.
			return new AsterUserConnection(AsterUserConnectionSettings.CreateEmpty())
			{
				Settings = { AutoConnect = true }
			};
		}

		public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
		{
			var message = base.GetMinNotionalNotification(order, ref exceptionInfo);

			// The base message is returned unchanged, but any exception info the base call set is
			// overwritten, so callers always get the exchange min-notional error with local
			// output.
			exceptionInfo = new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError,
				5076, NotificationOutputType.Local);
			return message;
		}

		public override void CreateUserConnections(HttpMessageHandler handler = null, bool needSubscribe = false)
		{
			if (Connections != null && Connections.Count > 0)
			{
				// Existing connections are unsubscribed before the dictionary is replaced, because
				// the old instances can no longer be reached afterwards.
				UnsubscribeConnections();
			}
			
			Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>(2);
			
			Connections.Add(SymbolType.Spot, new AsterSpotUserConnection(this, handler));
			Connections.Add(SymbolType.Future, new AsterFuturesUserConnection(this, handler));
			
			if (needSubscribe)
			{
				SubscribeConnections();
			}
		}
		
		internal override void InitAccount()
		{
			Account = new ExchangeAccount(this);
		}
	}
}
