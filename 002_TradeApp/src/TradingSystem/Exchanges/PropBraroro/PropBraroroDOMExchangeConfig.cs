/*
 * Keeps DOM settings for one exchange, grouped into categories derived from each symbol: all
 * futures share one category, stocks are split by their exact price step, and everything else
 * falls to Default. Each category's settings object is created on first lookup and cached, so
 * later lookups return the same instance. Loading and saving walk every category, creating any not
 * yet cached, before the base class handles its own part.
 */
using Microsoft.EntityFrameworkCore;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

internal sealed class PropBraroroDOMExchangeConfig : BaseDOMExchangeConfig
{
	/// <summary>
	/// Filled lazily by the category overload of GetSymbolTypeSettings; holds at most one config
	/// per category.
	/// </summary>
	private readonly Dictionary<PropSettingsSymbolType, PropDOMExchangeBySymbolTypeConfig> _settingsBySettingsType;
	
	public PropBraroroDOMExchangeConfig(ExchangeType exchangeType) : base(exchangeType)
	{
		_settingsBySettingsType = new Dictionary<PropSettingsSymbolType, PropDOMExchangeBySymbolTypeConfig>();
	}

	public static PropSettingsSymbolType GetPropSettingsSymbolType(PropBraroroSymbol symbol)
	{
		if (symbol.PropSymbolType == SymbolType.Future)
			return PropSettingsSymbolType.Futures;
		if (symbol.PropSymbolType == SymbolType.Stock)
		{
			var pvPriceStep = symbol.PriceStepValue;

			// Exact decimal equality: a stock with step 0.05m maps to Step005, while a step such
			// as 0.25m matches no branch and ends at Default.
			if (pvPriceStep == 0.01m) return PropSettingsSymbolType.Step001;
			if (pvPriceStep == 0.02m) return PropSettingsSymbolType.Step002;
			if (pvPriceStep == 0.05m) return PropSettingsSymbolType.Step005;
			if (pvPriceStep == 0.1m) return PropSettingsSymbolType.Step010;
			if (pvPriceStep == 0.2m) return PropSettingsSymbolType.Step020;
			if (pvPriceStep == 0.5m) return PropSettingsSymbolType.Step050;
			if (pvPriceStep == 1m) return PropSettingsSymbolType.Step1;
			if (pvPriceStep == 2m) return PropSettingsSymbolType.Step2;
			if (pvPriceStep == 5m) return PropSettingsSymbolType.Step5;
			if (pvPriceStep == 10m) return PropSettingsSymbolType.Step10;
			if (pvPriceStep == 20m) return PropSettingsSymbolType.Step20;
			if (pvPriceStep == 50m) return PropSettingsSymbolType.Step50;
		}

		return PropSettingsSymbolType.Default;
	}
	
	public override BaseDOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(Symbol symbol)
	{
		// The cast throws InvalidCastException if the symbol is not a PropBraroroSymbol.
		return GetSymbolTypeSettings(GetPropSettingsSymbolType((PropBraroroSymbol)symbol));
	}

	/// <summary>
	/// The symbol type argument is not used; this overload returns the Default category's settings.
	/// </summary>
	public override BaseDOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(SymbolType symbolType)
	{
		return GetSymbolTypeSettings(PropSettingsSymbolType.Default);
	}

	public PropDOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(PropSettingsSymbolType settingsSymbolType)
	{
		// On a miss the new config is stored before returning, so repeated calls share one
		// instance.
		if (!_settingsBySettingsType.TryGetValue(settingsSymbolType, out var config))
		{
			config = new PropDOMExchangeBySymbolTypeConfig(ExchangeType, settingsSymbolType);
			_settingsBySettingsType[settingsSymbolType] = config;
		}
		return config;
	}

	public override void LoadFromDB(DbContext context)
	{
		// Iterating every enum value loads each category, including ones no symbol has used yet.
		var types = Enum.GetValues<PropSettingsSymbolType>();
		foreach (var symbolType in types)
		{
			GetSymbolTypeSettings(symbolType).LoadFromDB(context);
		}
		
		base.LoadFromDB(context);
	}

	public override void SaveToDB(DbContext context)
	{
		var types = Enum.GetValues<PropSettingsSymbolType>();
		foreach (var symbolType in types)
		{
			GetSymbolTypeSettings(symbolType).SaveToDB(context);
		}

		base.SaveToDB(context);
	}
}
