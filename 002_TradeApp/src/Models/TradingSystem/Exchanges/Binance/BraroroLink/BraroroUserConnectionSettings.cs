/*
 * Connection settings that reuse the Binance settings type but are tagged with the BinanceBraroro
 * exchange type and also accept a proxy ID. Both constructors run the parameterless one, which
 * replaces the base Type default after the base constructor has set it. CreateEmpty hides the base
 * factory so that it looks up this exchange's own storage entry.
 */
using System;
using System.Linq;
using Avalonia.Media;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.BraroroLink;

internal sealed class BraroroUserConnectionSettings : BinanceUserConnectionSettings
{
	public BraroroUserConnectionSettings()
	{
		base.Type = ExchangeType.BinanceBraroro;
		// This default of 1 stays only for the parameterless constructor; the full constructor
		// replaces it with the given order.
		base.VisualOrder = 1;
	}

	public BraroroUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential, string proxyID = null)
		: this()
	{
		this.ID = id;
		this.Title = title;
		base.VisualOrder = visualOrder;
		this.Color = color;
		this.AutoConnect = autoConnect;
		this.IsFavorite = isFavorite;
		this.Credential = credential;
		this.ProxyID = proxyID;
	}

	/// <summary>
	/// Because this method hides the base one rather than overriding it, calling CreateEmpty on the
	/// base type name still produces a Binance entry.
	/// </summary>
	public new static BraroroUserConnectionSettings CreateEmpty()
	{
		int nextVisualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();
		IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro];
		bool isFavorite = !exchange.UserConnections.Any();
		// No proxy ID is passed here, so ProxyID stays null.
		return new BraroroUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(), exchange.GetDefaultName(), nextVisualOrder, ColorsUtility.DefaultColors["TealColor"].Color, autoConnect: false, isFavorite, ExchangeCredential.CreateEmpty());
	}
}
