/*
 * Defines the MEXC root user connection on top of BaseRootUserConnection. It supplies the
 * exchange-specific spot child connection and the account object that the base class works with.
 */
using System.Net.Http;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed class MexcUserConnection : BaseRootUserConnection
{
	public MexcUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
		: base(settings, handler) { }
	
	/// <summary>
	/// Builds a connection from empty MEXC settings with AutoConnect switched on.
	/// </summary>
	public static MexcUserConnection CreateEmpty() 
		=> new MexcUserConnection(MexcUserConnectionSettings.CreateEmpty()) { Settings = {AutoConnect = true} };

	/// <summary>
	/// Adds no MEXC-specific handling; the base result is returned unchanged.
	/// </summary>
	public override string GetMinNotionalNotification(
		Models.TradingSystem.Order order, ref Models.TradingSystem.AppRestExceptionInfo? exceptionInfo)
	{
		return base.GetMinNotionalNotification(order, ref exceptionInfo);
	}

	public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
	{
		// Only a Spot entry is registered; the spot connection receives this root and the optional
		// handler.
		Connections = new(2)
		{
			{ SymbolType.Spot, new MexcSpotUserConnection(this, handler) }
		};
	}

	internal override void InitAccount()
	{
		Account = new(this);
	}
}
