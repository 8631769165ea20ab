/*
 * Sets up an UpBit user connection whose account is a plain ExchangeAccount. It creates no
 * per-symbol-type connections and has no minimum-notional notification.
 */
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.UpBit;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.UpBit.Trading
{
	/// <inheritdoc />
	internal sealed class UpBitUserConnection : BaseRootUserConnection
	{
		public UpBitUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null)
			: base(settings, handler)
		{
		}

		/// <summary>
		/// Builds a connection from empty UpBit settings, with AutoConnect switched on.
		/// </summary>
		public static UpBitUserConnection CreateEmpty()
		{
			return new UpBitUserConnection(UpBitUserConnectionSettings.CreateEmpty())
			{
				Settings = { AutoConnect = true }
			};
		}

		/// <summary>
		/// Null means no minimum-notional message for any order, and exceptionInfo is left
		/// untouched.
		/// </summary>
		public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
		{
			return null;
		}

		/// <summary>
		/// Replaces Connections with an empty map, so no symbol type gets its own connection.
		/// </summary>
		public override void CreateUserConnections(HttpMessageHandler handler = null, bool needSubscribe = false)
		{
			Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>();
		}

		internal override void InitAccount()
		{
			Account = new ExchangeAccount(this);
		}
	}
}
