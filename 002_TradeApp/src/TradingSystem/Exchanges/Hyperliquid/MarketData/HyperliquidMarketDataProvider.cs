/*
 * Builds the exchange's root market data provider, which registers one futures and one spot
 * sub-provider, and holds shared helpers for websocket subscriptions. The helpers turn
 * subscription parameters into a channel name, a socket URL, ping settings and order-book
 * aggregation arguments. The GoldRushDepth depth type switches each of these: it uses the diff
 * channel, the alternate URL, no ping and no aggregation. A tick size still at 1 is recomputed
 * from a live price. Incoming frames have their channel key pulled out, with pong and error frames
 * filtered away.
 */
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

    internal sealed class HyperliquidMarketDataProvider : BaseRootMarketDataProvider
    {
        public HyperliquidMarketDataProvider(
            MarketDataProviderType type,
            IExchange exchange,
            ExchangeCredential credential = null,
            HttpMessageHandler handler = null) : base(type, exchange, credential, handler)
        {
        }

        public override string DefaultAsset => "USDC";

        /// <summary>
        /// All four listing and watchlist methods throw NotSupportedException, so these
        /// subscriptions must never be routed to this provider.
        /// </summary>
        public override void SubscribeListing(List<Symbol> symbols) => throw new NotSupportedException();

        public override void SubscribeWatchlist(Symbol[] symbols,
            bool includeFundingRate = true,
            bool includeMarkPrice = false) => throw new NotSupportedException();

        public override void UnsubscribeListing(Symbol symbols) => throw new NotSupportedException();

        public override void UnsubscribeWatchlist(
            Symbol[] symbols,
            bool includeFundingRate = true,
            bool includeMarkPrice = false) => throw new NotSupportedException();

        /// <summary>
        /// Both sub-providers get the same type, exchange and message handler as the root, and are
        /// added before the base initialization runs.
        /// </summary>
        protected override void InitInternalProviders(HttpMessageHandler handler)
        {
            SymbolTypeDataProviders.Add(SymbolType.Future,
                new HyperliquidFutureMarketDataProvider(Type, Exchange, handler));
            SymbolTypeDataProviders.Add(SymbolType.Spot, new HyperliquidSpotMarketDataProvider(Type, Exchange, handler));
            base.InitInternalProviders(handler);
        }
    }

    internal static class HyperliquidMarketDataProviderHelper
    {
        internal const string DexNameKey = "dex";

        /// <summary>
        /// Returns null when the subscription type has no channel. For non-order-book types, or
        /// when no depth info is given, it returns only the channel and symbol fields. For order
        /// books it also fills aggregation settings chosen from the symbol's inner depth type.
        /// </summary>
        internal static HyperliquidSocketSubscriptionParams GetSubscriptionArgs(Symbol symbol, SubscriptionParams subscriptionParams)
        {
            var channel = GetChannelName(subscriptionParams);
            if (string.IsNullOrWhiteSpace(channel))
                return null;

            var args = new HyperliquidSocketSubscriptionParams
            {
                Channel = channel,
                SymbolName = symbol.Name,
                SymbolHash = symbol.GetHashCode(),
            };

            if (subscriptionParams.Type != SubscriptionType.OrderBook)
                return args;

            var domDepth = subscriptionParams.DepthInfo;
            if (domDepth == null)
                return args;

            // The inner type comes from the symbol owner's depth settings, not from
            // subscriptionParams.DepthInfo, which only decides whether aggregation applies. For
            // example, a standard depth with ScalePrice 3 maps to SecondScale, giving
            // SignificantFigures 5 and Mantissa 2.
            var orderBookDepthType = GetInnerDepthType(symbol);
            switch (orderBookDepthType)
            {
                // GoldRushDepth leaves both aggregation fields unset.
                case HyperliquidOrderBookDepthInnerType.GoldRushDepth:
                    break;
                case HyperliquidOrderBookDepthInnerType.FirstScale:
                    args.SignificantFigures = 5;
                    break;
                case HyperliquidOrderBookDepthInnerType.SecondScale:
                    args.SignificantFigures = 5;
                    args.Mantissa = 2;
                    break;
                case HyperliquidOrderBookDepthInnerType.FifthScale:
                    args.SignificantFigures = 5;
                    args.Mantissa = 5;
                    break;
                case HyperliquidOrderBookDepthInnerType.TenthScale:
                    args.SignificantFigures = 4;
                    break;
                case HyperliquidOrderBookDepthInnerType.HundredthScale:
                    args.SignificantFigures = 3;
                    break;
                // ThousandthScale reaches this branch, since no case above handles it.
                default:
                    args.SignificantFigures = 2;
                    break;
            }
            return args;
        }

        /// <summary>
        /// Only a tick size of exactly 1 is recomputed, so once a smaller tick is stored, later
        /// prices leave it alone. The change event passes the step size as both old and new,
        /// because only the tick changes.
        /// </summary>
        internal static void TryUpdateSymbolTickSize(Symbol symbol, decimal price)
        {
            if (symbol.TickSize != 1m)
                return;

            var newTickSize = RecalcSymbolTickSize(symbol.Type,
                symbol.ContractValue,
                symbol.TickSizeCount,
                price);
            if (newTickSize != null)
            {
                var oldTickSize = symbol.TickSize;
                symbol.TickSize = newTickSize.Value;
                TradingCore.SymbolsManager.RaiseSizesChanged(new(symbol, symbol.StepSize, symbol.StepSize, oldTickSize, symbol.TickSize));
            }
        }

        /// <summary>
        /// The allowed price decimals are 8 for spot or 6 for any other type, minus the size
        /// decimals. That is then capped so the price keeps about five significant digits, and it
        /// is never below zero. Returns null for a zero price, or when the new tick has no more
        /// decimals than currentTickSizeCount.
        /// </summary>
        internal static decimal? RecalcSymbolTickSize(SymbolType symbolType,
            decimal? exchangeSizeDecimal,
            decimal currentTickSizeCount,
            decimal price)
        {
            if (price == 0m)
                return null;

            var maxPriceDecimals = symbolType == SymbolType.Spot ? 8 : 6; // for future = 6 - szDecimals, for spot uses formula = 8 − szDecimals
            // A missing size-decimal count defaults to 1, and the int cast truncates any fraction.
            var szDecimals = (int)(exchangeSizeDecimal ?? 1m);
            var priceScale = maxPriceDecimals - szDecimals;

            // This counts the integer digits of the price; the 1e-9 nudge stops exact powers of
            // ten from flooring one too low. Example: a future priced 1234.5 gives 4 digits and
            // significantScale 1. With szDecimals 2, priceScale is 4, the minimum is 1, and the
            // tick is 10^-1.
            var roundedPriceDigits = (int)Math.Floor(Math.Log10((double)Math.Abs(price)) + 1e-9) + 1;
            var significantScale = 5 - roundedPriceDigits;
            var signFigScale = NumericUtility.Pow10Decimal(-Math.Max(Math.Min(priceScale, significantScale), 0));

            // A decimal's scale sits in bits 16 to 23 of the last GetBits element, so this reads
            // the decimal count of the normalized tick. For 0.1 that count is 1, and the tick is
            // returned only if currentTickSizeCount is below it.
            var signFigScaleBits = decimal.GetBits(NumericUtility.Normalize(signFigScale));
            if (currentTickSizeCount < (int)(byte)(signFigScaleBits[^1] >> 16 & byte.MaxValue))
                return signFigScale;

            return null;
        }

        /// <summary>
        /// Only order-book subscriptions with the GoldRushDepth depth type use the alternate socket
        /// URL; all others use the default one.
        /// </summary>
        internal static string GetWebSocketUrlBySubscriptionParams(SubscriptionParams subscriptionParams)
        {
            if (subscriptionParams.Type != SubscriptionType.OrderBook)
                return HyperliquidConsts.WebSocketUrl;

            var domDepth = subscriptionParams.DepthInfo;
            if (domDepth == null)
                return HyperliquidConsts.WebSocketUrl;

            return domDepth.DepthType == (int)HyperliquidOrderBookDepthType.GoldRushDepth
                ? HyperliquidConsts.WebSocketGoldRushUrl
                : HyperliquidConsts.WebSocketUrl;
        }

        /// <summary>
        /// Every subscription gets a ping message with interval value 30, except GoldRushDepth
        /// order books. Those get null, so no periodic ping is set up for them.
        /// </summary>
        internal static PeriodicSocketSubscriptionArgs? GetPeriodicPingArgs(SubscriptionParams? subscriptionParams = null)
        {
            var defaultArgs = new PeriodicSocketSubscriptionArgs("{\"method\":\"ping\"}", 30);
            if (subscriptionParams == null)
                return defaultArgs;

            if (subscriptionParams.Value.Type != SubscriptionType.OrderBook)
                return defaultArgs;

            var domDepth = subscriptionParams.Value.DepthInfo;
            if (domDepth == null)
                return defaultArgs;

            return domDepth.DepthType == (int)HyperliquidOrderBookDepthType.GoldRushDepth
                ? null
                : defaultArgs;
        }

        /// <summary>
        /// Returning null here converts to an empty span, so an empty key, a pong frame, an error
        /// frame and a parse failure all reach the caller as an empty result. Parse failures are
        /// logged with the frame decoded as UTF-8.
        /// </summary>
        internal static ReadOnlySpan<byte> ExtractChannelName(ReadOnlySpan<byte> data)
        {
            try
            {
                var channelKey = Core.Utils.BinaryPrimitivesUtility.ExtractKeyValueString(HyperliquidConsts.ChannelKey, data);
                if (channelKey.Length == 0)
                    return null;
                if (channelKey.SequenceEqual(HyperliquidConsts.PongChannelBytes))
                    return null;
                if (channelKey.SequenceEqual(HyperliquidConsts.ErrorChannelBytes))
                    return null;
                return channelKey;
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), e);
            }
            return null;
        }

        /// <summary>
        /// StandartDepth picks a scale from the DOM ScalePrice setting. For example, 7 gives
        /// FifthScale and 250 gives HundredthScale, while values below 5 other than 1, including
        /// zero, give SecondScale. A ScalePrice of 1000 or more, or any depth type besides the two
        /// named, falls through to ThousandthScale, so the result is never null.
        /// </summary>
        internal static HyperliquidOrderBookDepthInnerType? GetInnerDepthType(Symbol symbol)
        {
            var domDepth = symbol.Owner.GetDomDepthInfo(symbol);
            if (domDepth.DepthType == (int)HyperliquidOrderBookDepthType.GoldRushDepth)
                return HyperliquidOrderBookDepthInnerType.GoldRushDepth;

            if (domDepth.DepthType == (int)HyperliquidOrderBookDepthType.StandartDepth)
            {
                var domSettings = DOMUserConfig.GetSettings(symbol);
                var step = domSettings.ScalePrice;
                if (step == 1)
                    return HyperliquidOrderBookDepthInnerType.FirstScale;
                if (step < 5)
                    return HyperliquidOrderBookDepthInnerType.SecondScale;
                if (step < 10)
                    return HyperliquidOrderBookDepthInnerType.FifthScale;
                if (step < 100)
                    return HyperliquidOrderBookDepthInnerType.TenthScale;
                if (step < 1000)
                    return HyperliquidOrderBookDepthInnerType.HundredthScale;
            }
            return HyperliquidOrderBookDepthInnerType.ThousandthScale;
        }

        /// <summary>
        /// An unhandled subscription type is logged as SubscriptionUrlNotSet and returns an empty
        /// string, which GetSubscriptionArgs treats as nothing to subscribe.
        /// </summary>
        static string GetChannelName(SubscriptionParams subscriptionParams)
        {
            switch (subscriptionParams.Type)
            {
                case SubscriptionType.Tickers:
                    return "activeAssetCtx";
                case SubscriptionType.OrderBook:
                    return subscriptionParams.DepthInfo == null
                        ? "l2Book"
                        : subscriptionParams.DepthInfo.DepthType == (int)HyperliquidOrderBookDepthType.GoldRushDepth
                            ? "l2BookDiff"
                            : "l2Book";
                case SubscriptionType.Trades:
                    return "trades";
            }
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionUrlNotSet, subscriptionParams.Type, null);
            return string.Empty;
        }
    }
