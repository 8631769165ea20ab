/*
 * Builds Aster websocket endpoint URLs and stream-name suffixes from subscription settings. A
 * suffix comes from GetStreamName and is joined to a lower-cased symbol in the URL builders. Raw
 * URLs take one stream under "/ws/", combined URLs put several under "/stream?streams=", and the
 * subscription URL is the bare "/stream" path.
 */
using System;
using System.Globalization;
using System.Linq;
using Braroro.Enums;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Trading;
using System.Collections.Generic;

namespace TradeApp.TradingSystem.Exchanges.Aster.MarketData;

internal static class AsterMarketDataProviderHelper
{
	internal static string FormatRawEndPointUrl(string baseUrl, string symbolName, string streamName) => $"{baseUrl}/ws/{symbolName.ToLower(CultureInfo.InvariantCulture)}{streamName}";

	internal static string FormatSubscriptionEndPointUrl(string baseUrl) => $"{baseUrl}/stream";

	internal static string FormatCombinedEndPointUrl(string baseUrl, string symbolName, string[] streamNames)
	{
		// Rewrites the caller's array in place, so the passed streamNames hold the prefixed names
		// afterwards.
		for (int i = 0; i < streamNames.Length; i++)
		{
			streamNames[i] = $"{symbolName.ToLower(CultureInfo.InvariantCulture)}{streamNames[i]}";
		}

		// For symbol "XY" and ["@ticker", "@aggTrade"] this gives
		// "{baseUrl}/stream?streams=xy@ticker/xy@aggTrade".
		return $"{baseUrl}/stream?streams={string.Join('/', streamNames)}";
	}

	internal static string GetSubscriptionStreamName(SubscriptionParams subscriptionParams)
		=> GetStreamName(subscriptionParams.Type, subscriptionParams);

	internal static List<string> GetCombinedSubscriptionStreamName(SubscriptionParams subscriptionParams)
	{
		List<string> result = [];

		// Treats Type as a flag set: every declared SubscriptionType value it contains contributes
		// one stream name, in enum declaration order.
		foreach (SubscriptionType subscriptionType in Enums.GetValues(typeof(SubscriptionType), EnumMemberSelection.All).Cast<SubscriptionType>())
		{
			if (subscriptionType == SubscriptionType.None || !subscriptionParams.Type.HasAnyFlags(subscriptionType))
			{
				continue;
			}

			result.Add(GetStreamName(subscriptionType, subscriptionParams));
		}

		return result;
	}

	internal static ReadOnlySpan<byte> ExtractStreamValue(ReadOnlySpan<byte> data) => BinaryPrimitivesUtility.ExtractKeyValueString(AsterConsts.StreamKey, data);

	private static string GetStreamName(SubscriptionType subscriptionType, SubscriptionParams subscriptionParams)
	{
		switch (subscriptionType)
		{
			case SubscriptionType.Tickers:
				return "@ticker";
			case SubscriptionType.OrderBook:
				return "@depth@100ms";
			case SubscriptionType.Trades:
				return "@aggTrade";
			case SubscriptionType.AggTickers:
				// Unlike the other cases this name does not start with "@".
				return "!ticker@arr";
			case SubscriptionType.FundingRate:
				return "@markPrice";
			case SubscriptionType.None:
			default:
				// A type with no mapping is logged and yields an empty string, so callers receive
				// "" rather than an exception.
				Core.ProgramCore.LogManager.Logging(AppNotification.SubscriptionUrlNotSet, subscriptionType);

				return string.Empty;
		}
	}
}
