/*
 * Holds the Hyperliquid DOM settings for each symbol type, and applies a stored depth setting only
 * after the exchange accepts it. LoadFromDB reads the base values, keeps the stored
 * DepthUpdateInfo in LoadedDepthUpdateInfo and resets the live value to the exchange's default
 * depth type. UpdateConfig later validates the pending value, swaps it in and resubscribes the
 * order book for that symbol type. The outer config creates one spot instance and one futures
 * instance on first use. It loads and saves both before its own base values, and it forwards
 * UpdateConfig to both, so LoadFromDB has to run before UpdateConfig.
 */
using System;
using Microsoft.EntityFrameworkCore;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

/// <summary>
/// Symbol type configuration class for DOM Exchange (Spot or Future in this case)
/// </summary>
internal sealed class HyperliquidDOMExchangeBySymbolTypeConfig : DOMExchangeBySymbolTypeConfig
{
    /// <summary>
    /// True when the database had no row for DepthUpdateInfo; UpdateConfig then uses depth type 1
    /// instead of the loaded value.
    /// </summary>
    private bool _useLegacyWhenUnset;

    public HyperliquidDOMExchangeBySymbolTypeConfig(ExchangeType exchangeType, SymbolType symbolType) : base(exchangeType, symbolType)
    {
    }

    public DomDepthInfo LoadedDepthUpdateInfo { get; set; }

    public override void LoadFromDB(DbContext context)
    {
        base.LoadFromDB(context);
        // Find returns null when no setting row exists under this property ID.
        _useLegacyWhenUnset = context.Find<DBSettingItem>(GetPropertyID(nameof(DepthUpdateInfo))) == null;
        // Keep the stored value pending and run on the default until UpdateConfig validates the
        // stored one.
        LoadedDepthUpdateInfo = DepthUpdateInfo;
        DepthUpdateInfo = new DomDepthInfo(TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].DefaultDepthType);
    }

    public override void SaveToDB(DbContext context)
    {
        base.SaveToDB(context);
    }

    /// <summary>
    /// Update config and apply changes
    /// </summary>
    internal void UpdateConfig()
    {
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid];

        // Null means nothing is pending; the live depth is only re-checked, and it falls back to
        // the default if the exchange now rejects it.
        if (LoadedDepthUpdateInfo == null)
        {
            if (!exchange.DepthValidation(DepthUpdateInfo.DepthType))
            {
                DepthUpdateInfo = new DomDepthInfo(TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].DefaultDepthType);
                exchange.MarketDataProvider.ResubscribeOrderBookAsync(SymbolType);
            }
            return;
        }
        // With no stored row this is 1; otherwise it is the stored DepthType, for example 20 if 20
        // was saved.
        int depthType = _useLegacyWhenUnset ? 1 : LoadedDepthUpdateInfo.DepthType;

        // If validation fails, the pending value stays set, so a later UpdateConfig call retries
        // it.
        if (exchange.DepthValidation(depthType))
        {
            DepthUpdateInfo = _useLegacyWhenUnset ? new DomDepthInfo(depthType) : LoadedDepthUpdateInfo;
            // Clearing the pending value sends later calls into the null branch above.
            LoadedDepthUpdateInfo = null;
            exchange.MarketDataProvider.ResubscribeOrderBookAsync(SymbolType);
            _useLegacyWhenUnset = false;
        }
    }
}

/// <summary>
/// Exchange config for Hyperliquid.
/// </summary>
internal sealed class HyperliquidDOMExchangeConfig : BaseDOMExchangeConfig
{
    private HyperliquidDOMExchangeBySymbolTypeConfig _spotSettings;
    private HyperliquidDOMExchangeBySymbolTypeConfig _futuresSettings;

    public HyperliquidDOMExchangeConfig(ExchangeType exchangeType) : base(exchangeType)
    {
    }

    /// <summary>
    /// Created on first access, so LoadFromDB, SaveToDB and GetSymbolTypeSettings all share the
    /// same instance.
    /// </summary>
    private HyperliquidDOMExchangeBySymbolTypeConfig SpotSettings => _spotSettings ??= new HyperliquidDOMExchangeBySymbolTypeConfig(ExchangeType, SymbolType.Spot);
    
    private HyperliquidDOMExchangeBySymbolTypeConfig FuturesSettings => _futuresSettings ??= new HyperliquidDOMExchangeBySymbolTypeConfig(ExchangeType, SymbolType.Future);

    public override void LoadFromDB(DbContext context)
    {
        // Symbol-type settings load before the base values; SaveToDB keeps the same order.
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

    /// <summary>
    /// Get configuration depending on symbol type
    /// </summary>
    public override DOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(Symbol symbol) => GetSymbolTypeSettings(symbol.Type);

    /// <summary>
    /// Get configuration depending on symbol type
    /// </summary>
    public override DOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(SymbolType symbolType) => symbolType switch
    {
        SymbolType.Spot => SpotSettings,
        _ => FuturesSettings
    };

    /// <summary>
    /// Update config and apply changes
    /// </summary>
    internal void UpdateConfig()
    {
        // Spot is applied first, then futures, and each may resubscribe its own order book.
        SpotSettings.UpdateConfig();
        FuturesSettings.UpdateConfig();
    }
}
