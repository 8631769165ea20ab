/*
 * Represents a Bybit user connection that splits trading into spot and futures sub-connections,
 * each built with this object, and creates a Bybit-specific account. It also tracks private socket
 * status and leverage setups awaited per symbol. A lock-free flag lets one caller at a time run
 * socket initialization, through paired begin and end calls.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading
{
	class BybitUserConnection : BaseRootUserConnection
	{
		/// <summary>
		/// 0 means free and 1 means an initialization is under way; it is changed only through
		/// Interlocked.
		/// </summary>
		private int _socketInitializationFlag;

		public BybitUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler)
		{
			PrivateSocketStatus = PrivateSocketStatus.Disconnected;
			WaitedLeverages = [];
		}

		internal PrivateSocketStatus PrivateSocketStatus { get; set; }
		internal Dictionary<Symbol, LeverageSetupType> WaitedLeverages { get; set; }

		public static BybitUserConnection CreateEmpty()
			=> new(BybitUserConnectionSettings.CreateEmpty()) { Settings = { AutoConnect = true } };

		/// <summary>
		/// Futures orders use the futures connection's static message and leave exceptionInfo
		/// untouched; other symbol types fall back to the base logic.
		/// </summary>
		public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo? exceptionInfo)
			=> order.Symbol.Type == SymbolType.Future
				? BybitFuturesUserConnection.GetMinNotionalNotification(order)
				: base.GetMinNotionalNotification(order, ref exceptionInfo);

		/// <summary>
		/// The handler goes to both sub-connections; needSubscribe is not used here.
		/// </summary>
		public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
			=> Connections = new()
			{
				{ SymbolType.Spot, new BybitSpotUserConnection(this, handler) },
				{ SymbolType.Future, new BybitFuturesUserConnection(this, handler) }
			};

		internal override void InitAccount()
			=> Account = new BybitExchangeAccount(this);

		/// <summary>
		/// Returns true only for the caller that moves the flag from 0 to 1; concurrent callers get
		/// false until EndSocketInitialization resets it.
		/// </summary>
		internal bool BeginSocketInitialization()
			=> Interlocked.CompareExchange(ref _socketInitializationFlag, 1, 0) == 0;

		/// <summary>
		/// Must follow a successful begin, otherwise every later begin keeps returning false.
		/// </summary>
		internal void EndSocketInitialization()
			=> Interlocked.Exchange(ref _socketInitializationFlag, 0);
	}
}
