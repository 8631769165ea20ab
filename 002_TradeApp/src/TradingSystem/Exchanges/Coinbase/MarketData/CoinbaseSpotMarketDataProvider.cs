/*
 * Coinbase spot provider that fixes USD as its default asset and Spot as its symbol type. The root
 * Coinbase provider registers it.
 */
using System.Net.Http;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;

/// <summary>
/// Coinbase Advanced Trade spot market data provider.
/// </summary>
internal sealed class CoinbaseSpotMarketDataProvider : CoinbaseBaseMarketDataProviderByType
{
    public CoinbaseSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null) : base(type, exchange, handler)
    {
    }

    public override string DefaultAsset => "USD";

    protected override SymbolType SymbolType => SymbolType.Spot;
}
