/*
 * Serves Binance Alpha market data through a root provider and a static helper. The root provider
 * throws NotSupportedException for every watchlist and listing subscribe or unsubscribe call. It
 * also registers a single spot sub-provider and passes ban resets down to it. The helper builds
 * websocket URLs by lowercasing symbol names and appending stream suffixes, and maps subscription
 * flags to those suffixes. It also spots restricted-location REST errors and flags the exchange's
 * market data provider the first time one is seen.
 */
using EnumsNET;
using MessagePack;
using MessagePack.Resolvers;
using System.Globalization;
using System.Net.Http;
using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha;
using TradeApp.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData;

internal sealed class BinanceAlphaMarketDataProvider : BaseRootMarketDataProvider
{
    public BinanceAlphaMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential? credential = null, HttpMessageHandler? handler = null) : base(type, exchange, credential, handler) { }

    public override void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    public override void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        throw new NotSupportedException();
    }

    public override void SubscribeListing(List<Symbol> symbols)
    {
        throw new NotSupportedException();
    }

    public override void UnsubscribeListing(Symbol symbols)
    {
        throw new NotSupportedException();
    }

    internal void ResetRateLimitBanState()
    {
        IsBanned = false;

        // Only sub-providers of type BinanceAlphaSpotMarketDataProvider are reset; any other
        // provider in the dictionary keeps its ban state.
        foreach (IMarketDataProvider provider in SymbolTypeDataProviders.Values)
            if (provider is BinanceAlphaSpotMarketDataProvider binanceProvider)
                binanceProvider.ResetRateLimitBanState();
    }

    protected override void InitInternalProviders(HttpMessageHandler? handler)
    {
        // The spot provider is added before the base call, so the dictionary already holds it when
        // base initialization runs.
        SymbolTypeDataProviders.Add(SymbolType.Spot, new BinanceAlphaSpotMarketDataProvider(Type, Exchange, handler));

        base.InitInternalProviders(handler);
    }
}

internal static class BinanceAlphaMarketDataProviderHelper
{
    internal static string FormatRawEndPointUrl(string baseUrl, string symbolName, string streamName)
        => baseUrl + "/ws/" + symbolName.ToLower(CultureInfo.InvariantCulture) + streamName;

    internal static string FormatAggregateRawEndPointUrl(string baseUrl, string[] symbolNames, string streamName)
    {
        // This rewrites the caller's array in place. For example, ["AB","CD"] with "@aggTrade"
        // becomes ["ab@aggTrade","cd@aggTrade"], and the URL ends
        // "/stream?streams=ab@aggTrade/cd@aggTrade".
        for (int i = 0; i < symbolNames.Length; i++)
            symbolNames[i] = symbolNames[i].ToLower(CultureInfo.InvariantCulture) + streamName;

        return baseUrl + "/stream?streams=" + string.Join('/', symbolNames);
    }

    internal static string FormatCombinedEndPointUrl(string baseUrl, string symbolName, string[] streamNames)
    {
        // This overwrites the caller's streamNames array with symbol-prefixed names. For example,
        // "ABC" with ["@ticker","@aggTrade"] yields "abc@ticker/abc@aggTrade".
        for (int i = 0; i < streamNames.Length; i++)
            streamNames[i] = symbolName.ToLower(CultureInfo.InvariantCulture) + streamNames[i];

        return baseUrl + "/stream?streams=" + string.Join('/', streamNames);
    }

    internal static string GetSubscriptionStreamName(SubscriptionParams subscriptionParams) => GetStreamName(subscriptionParams.Type);

    internal static List<string> GetCombinedSubscriptionStreamName(SubscriptionParams subscriptionParams)
    {
        List<string> result = [];

        // Every defined enum value is tested against the flags, so a combined Type yields one
        // stream name per matching value. A matching value with no mapping adds an empty string.
        foreach (SubscriptionType type in EnumsNET.Enums.GetValues<SubscriptionType>())
            if (type != SubscriptionType.None && subscriptionParams.Type.HasAnyFlags(type))
                result.Add(GetStreamName(type));

        return result;
    }

    internal static bool ProcessRestrictedLocationException(IExchange exchange, DefaultRestException ex)
    {
        // A match needs API code 0 and a message with this prefix, compared case-insensitively;
        // every other exception returns false.
        if (ex.ApiException != null && ex.ApiException.Code == 0 && ex.ApiException.Message != null && ex.ApiException.Message.StartsWith("Service unavailable from a restricted location", StringComparison.OrdinalIgnoreCase))
        {
            // The flag limits logging and notification to the first occurrence, while later
            // matches still return true.
            if (!exchange.MarketDataProvider.IsDisabledByRestrictedLocation)
            {
                exchange.MarketDataProvider.IsDisabledByRestrictedLocation = true;

                ProgramCore.LogManager.Logging(AppNotification.ExchangeRestrictedArea, exchange.Type);
                ProgramCore.Notifier.Publish(AppNotification.ExchangeRestrictedArea, new NotificationSettings(NotificationType.Both).WithExchange(exchange.Type).WithKBAnchor("BinanceExceptionRestrictedArea"));
            }

            return true;
        }

        return false;
    }

    internal static ReadOnlySpan<byte> ExtractStreamValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(BinanceAlphaConsts.StreamKey, data);

    private static string GetStreamName(SubscriptionType type)
    {
        switch (type)
        {
            case SubscriptionType.Tickers: return "@ticker";
            case SubscriptionType.BookTicker: return "@bookTicker";
            case SubscriptionType.OrderBook: return "@fulldepth@100ms";
            case SubscriptionType.Trades: return "@aggTrade";
            case SubscriptionType.AggTickers: return "!ticker@arr";
        }

        // Types with no mapping are logged and produce an empty string, so callers that build URLs
        // append nothing for that stream.
        ProgramCore.LogManager.Logging(AppNotification.SubscriptionUrlNotSet, type);
        return string.Empty;
    }
}
