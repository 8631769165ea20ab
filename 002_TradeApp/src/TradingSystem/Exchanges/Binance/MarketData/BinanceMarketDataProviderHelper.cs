/*
 * Static helpers for the Binance market data providers. They build websocket URLs from a base URL,
 * a symbol and stream suffixes, and pick the "/public" or "/market" path per subscription type.
 * They map subscription types to stream suffixes, with an experimental switch for order book and
 * trades. They also spot the restricted-location REST error and disable market data once, logging
 * and notifying the first time.
 */
using System;
using System.Globalization;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Binance.MarketData;

internal static class BinanceMarketDataProviderHelper
{
    internal static string FormatRawEndPointUrl(string baseUrl, string symbolName, string streamName)
    {
        // Lower-casing uses the invariant culture, so the result does not vary with the user's locale.
        return $"{baseUrl}/ws/{symbolName.ToLower(CultureInfo.InvariantCulture)}{streamName}";
    }

    internal static string FormatSubscriptionEndPointUrl(string baseUrl)
        => $"{baseUrl}/stream";

    /// <summary>
    /// Only BookTicker, OrderBook and experimental Trades map to "/public"; every other type, known
    /// or not, maps to "/market".
    /// </summary>
    internal static string GetEndpointBySubscription(SubscriptionType type, bool isExperimental = false)
        => type switch
        {
            SubscriptionType.Trades => isExperimental ? "/public" : "/market",
            SubscriptionType.BookTicker or SubscriptionType.OrderBook => "/public",
            SubscriptionType.Tickers or SubscriptionType.AggTickers or SubscriptionType.FundingRate => "/market",
            _ => "/market"
        };

    internal static string FormatCombinedEndPointUrl(string baseUrl, string symbolName, string[] streamNames)
    {
        // The caller's array is overwritten in place with the prefixed names.
        for (var i = 0; i < streamNames.Length; i++)
            streamNames[i] = $"{symbolName.ToLower(CultureInfo.InvariantCulture)}{streamNames[i]}";

        return $"{baseUrl}/stream?streams={string.Join('/', streamNames)}";
    }

    internal static string GetSubscriptionStreamName(SubscriptionParams subscriptionParams, bool isExperimental = false)
        => GetStreamNameBySubscriptionType(subscriptionParams.Type, isExperimental);

    internal static bool ProcessRestrictedLocationException(IExchange exchange, DefaultRestException ex)
    {
        // Both the code check and the prefix check must hold; a null ApiException fails the first
        // comparison and yields false.
        if (ex.ApiException?.Code == 0 && ex.ApiException?.Message?.StartsWith(
                "Service unavailable from a restricted location",
                StringComparison.OrdinalIgnoreCase) == true)
        {
            // The flag makes logging and notification happen once; later matches still return true
            // without repeating them.
            if (!exchange.MarketDataProvider.IsDisabledByRestrictedLocation)
            {
                exchange.MarketDataProvider.IsDisabledByRestrictedLocation = true;
                ProgramCore.LogManager.Logging(AppNotification.ExchangeRestrictedArea, exchange.Type);
                ProgramCore.Notifier.Publish(
                    AppNotification.ExchangeRestrictedArea,
                    new NotificationSettings(
                        NotificationType.Both)
                        .WithExchange(exchange.Type)
                        .WithKBAnchor("BinanceExceptionRestrictedArea"));
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the bytes ExtractKeyValueString finds for BinanceConsts.StreamKey in the raw
    /// message.
    /// </summary>
    internal static ReadOnlySpan<byte> ExtractStreamValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(BinanceConsts.StreamKey, data);

    private static string GetStreamNameBySubscriptionType(SubscriptionType type, bool isExperimental = false)
    {
        switch (type)
        {
            case SubscriptionType.Tickers:
                return "@ticker";
            case SubscriptionType.BookTicker:
                return "@bookTicker";
            case SubscriptionType.OrderBook:
                // Experimental mode asks for 0ms depth updates instead of 100ms, and raw trades
                // instead of aggregated ones.
                return isExperimental ? "@depth@0ms" : "@depth@100ms";
            case SubscriptionType.Trades:
                return isExperimental ? "@trade" : "@aggTrade";
            case SubscriptionType.AggTickers:
                return "!ticker@arr";
            case SubscriptionType.FundingRate:
                return "@markPrice";
        }

        // Types without a case, such as any value added to the enum later, are logged and produce
        // an empty suffix.
        ProgramCore.LogManager.Logging(AppNotification.SubscriptionUrlNotSet, type);
        return string.Empty;
    }
}
