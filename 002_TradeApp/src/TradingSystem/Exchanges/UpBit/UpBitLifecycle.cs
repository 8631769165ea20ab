/*
 * Manages the UpBit exchange lifecycle entirely through BaseExchangeLifecycle, adding no behavior
 * of its own.
 */
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket;
using TradeApp.TradingSystem.Exchanges.UpBit.MarketData;
using TradeApp.TradingSystem.Exchanges.UpBit.Trading;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.UpBit
{
	/// <summary>Class responsible for UpBit exchange lifecycle management</summary>
	internal sealed class UpBitLifecycle : BaseExchangeLifecycle
	{
		/// <summary>
		/// Only passes the owning exchange on to the base class.
		/// </summary>
		internal UpBitLifecycle(IExchange owner) : base(owner)
		{
		}
	}
}
