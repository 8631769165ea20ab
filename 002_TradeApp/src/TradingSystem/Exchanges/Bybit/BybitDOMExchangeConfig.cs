/*
 * Adds a one-time step to each Bybit spot and futures DOM settings object. On load, unless the
 * stored flag reads true, it sets the flag and replaces a zero depth type with the Bybit default.
 * Saving writes the flag, so the step runs once per stored configuration. BybitDOMExchangeConfig
 * creates the two settings objects lazily, loads and saves them before its base, and routes every
 * non-spot symbol type to the futures settings.
 */
using Microsoft.EntityFrameworkCore;
using System;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

internal sealed class BybitDOMExchangeBySymbolTypeConfig : DOMExchangeBySymbolTypeConfig
{
	private bool IsBybitResetTo1000 { get; set; }

	public BybitDOMExchangeBySymbolTypeConfig(ExchangeType exchangeType, SymbolType symbolType) : base(exchangeType,
		symbolType)
	{
	}

	public override void LoadFromDB(DbContext context)
	{
		base.LoadFromDB(context);

		var config = context.Find<DBSettingItem>(GetPropertyID(nameof(IsBybitResetTo1000)));
		// A missing row, unparsable data and "False" all leave the flag false.
		IsBybitResetTo1000 = config != null && bool.TryParse(config.Data, out bool tmpBool) && tmpBool;

		if (!IsBybitResetTo1000)
		{
			IsBybitResetTo1000 = true;

			// If DepthUpdateInfo is null, the comparison is false, so null info stays null. Only
			// an existing info with depth type 0 is replaced.
			if (DepthUpdateInfo?.DepthType == 0)
				DepthUpdateInfo = new DomDepthInfo(TradingCore.ExchangeStorage[ExchangeType.Bybit].DefaultDepthType);
		}
	}

	public override void SaveToDB(DbContext context)
	{
		base.SaveToDB(context);
		// bool.ToString writes "True", which bool.TryParse reads back on the next load.
		context.Add(new DBSettingItem(GetPropertyID(nameof(IsBybitResetTo1000)), IsBybitResetTo1000.ToString()));
	}
}

internal sealed class BybitDOMExchangeConfig : BaseDOMExchangeConfig
{
	private BybitDOMExchangeBySymbolTypeConfig spotSettings;
	private BybitDOMExchangeBySymbolTypeConfig futuresSettings;

	private BybitDOMExchangeBySymbolTypeConfig SpotSettings => spotSettings ??=
		new BybitDOMExchangeBySymbolTypeConfig(ExchangeType, SymbolType.Spot);

	private BybitDOMExchangeBySymbolTypeConfig FuturesSettings => futuresSettings ??=
		new BybitDOMExchangeBySymbolTypeConfig(ExchangeType, SymbolType.Future);

	public BybitDOMExchangeConfig(ExchangeType exchangeType) : base(exchangeType)
	{
	}

	public override void LoadFromDB(DbContext context)
	{
		SpotSettings.LoadFromDB(context);
		FuturesSettings.LoadFromDB(context);
		base.LoadFromDB(context);
	}

	public override void SaveToDB(DbContext context)
	{
		SpotSettings.SaveToDB(context);
		FuturesSettings.SaveToDB(context);
		base.SaveToDB(context);
	}

	public override DOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(Symbol symbol) =>
		GetSymbolTypeSettings(symbol.Type);

	/// <summary>
	/// Every type other than Spot, including any added later, shares FuturesSettings.
	/// </summary>
	public override DOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(SymbolType symbolType) => symbolType switch
	{
		SymbolType.Spot => SpotSettings,
		_ => FuturesSettings
	};
}
