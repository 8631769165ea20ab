/*
 * Defines the shared enumerations of the trading app: instrument and market kinds, exchange and
 * data-provider identities, order properties, feed subscriptions, price-level kinds, chart
 * intervals and account permissions. Many members carry a DescriptionAttribute, either a literal
 * label or, through nameof, the plain identifier of a DescriptionHelper member, so
 * reflection-based lookups get a string that can differ from the enum member's name. OrderType,
 * SubscriptionType and TradingPermissionType are bit-flag sets that can be combined. The explicit
 * numbers matter where they are set, since stored or cast values map straight to members; System
 * is imported for the Flags attribute.
 */
using System;

namespace Braroro.Enums
{
    /// <summary>
    /// The Future member's description reads "Futures", so text from the attribute does not match
    /// ToString. Because Spot is 0, default(SymbolType) is Spot, not Unknown.
    /// </summary>
    public enum SymbolType
    {
        [System.ComponentModel.Description("Spot")]
        Spot = 0,
        [System.ComponentModel.Description("Futures")]
        Future = 1,
        [System.ComponentModel.Description("Unified")]
        Unified = 2,
        [System.ComponentModel.Description("Unknown")]
        Unknown = 3,
        [System.ComponentModel.Description("Index")]
        Index = 4,
        [System.ComponentModel.Description("Option")]
        Option = 5,
        [System.ComponentModel.Description("Stock")]
        Stock = 6,
        [System.ComponentModel.Description("Forex")]
        Forex = 7,
    }

    /// <summary>
    /// With no member set to zero other than PreTrading, an uninitialised TradeStatus reads as
    /// PreTrading rather than Unknown.
    /// </summary>
    public enum TradeStatus
    {
        [System.ComponentModel.Description("PreTrading")]
        PreTrading = 0,
        [System.ComponentModel.Description("Trading")]
        Trading = 1,
        [System.ComponentModel.Description("PostTrading")]
        PostTrading = 2,
        [System.ComponentModel.Description("CloseOnly")]
        CloseOnly = 3,
        [System.ComponentModel.Description("Unknown")]
        Unknown = 4,
        [System.ComponentModel.Description("Break")]
        Break = 5,
    }

    /// <summary>
    /// Futures venues take even numbers and spot venues the following odd number, e.g. 14 and 15.
    /// The pattern holds through 29, so value &amp; 1 is 1 for every spot member. Values 26 and 27
    /// have no member, so casting them yields an unnamed value.
    /// </summary>
    public enum InternalExchangeType
    {
        [System.ComponentModel.Description("Binance Futures")]
        BinanceFutures = 0,
        [System.ComponentModel.Description("Binance Spot")]
        BinanceSpot = 1,
        [System.ComponentModel.Description("Bybit Futures")]
        BybitFutures = 2,
        [System.ComponentModel.Description("Bybit Spot")]
        BybitSpot = 3,
        [System.ComponentModel.Description("OKX Futures")]
        OKXFutures = 4,
        [System.ComponentModel.Description("OKX Spot")]
        OKXSpot = 5,
        [System.ComponentModel.Description("Gate.io Futures")]
        GateIoFutures = 6,
        [System.ComponentModel.Description("Gate.io Spot")]
        GateIoSpot = 7,
        [System.ComponentModel.Description("Bitget Futures")]
        BitgetFutures = 8,
        [System.ComponentModel.Description("Bitget Spot")]
        BitgetSpot = 9,
        [System.ComponentModel.Description("Mexc Futures")]
        MexcFutures = 10,
        [System.ComponentModel.Description("Mexc Spot")]
        MexcSpot = 11,
        [System.ComponentModel.Description("Hyperliquid Futures")]
        HyperliquidFutures = 12,
        [System.ComponentModel.Description("Hyperliquid Spot")]
        HyperliquidSpot = 13,
        [System.ComponentModel.Description("Kucoin Futures")]
        KucoinFutures = 14,
        [System.ComponentModel.Description("Kucoin Spot")]
        KucoinSpot = 15,
        [System.ComponentModel.Description("UpBit Futures")]
        UpBitFutures = 16,
        [System.ComponentModel.Description("UpBit Spot")]
        UpBitSpot = 17,
        [System.ComponentModel.Description("Aster Futures")]
        AsterFutures = 18,
        [System.ComponentModel.Description("Aster Spot")]
        AsterSpot = 19,
        [System.ComponentModel.Description("BingX Futures")]
        BingXFutures = 20,
        [System.ComponentModel.Description("BingX Spot")]
        BingXSpot = 21,
        [System.ComponentModel.Description("BinanceAlpha Futures")]
        BinanceAlphaFutures = 22,
        [System.ComponentModel.Description("BinanceAlpha Spot")]
        BinanceAlphaSpot = 23,
        [System.ComponentModel.Description("Coinbase Futures")]
        CoinbaseFutures = 24,
        [System.ComponentModel.Description("Coinbase Spot")]
        CoinbaseSpot = 25,
        [System.ComponentModel.Description("Kraken Futures")]
        KrakenFutures = 28,
        [System.ComponentModel.Description("Kraken Spot")]
        KrakenSpot = 29
    }

    /// <summary>
    /// Members take implicit values 0, 1 and 2 in declaration order, so inserting a member shifts
    /// any later number.
    /// </summary>
    internal enum OrderModifyingStatus
    {
        None,
        Modifying,
        Loading
    }

    public enum OrderSide
    {
        [System.ComponentModel.Description("Buy")]
        Buy = 0,
        [System.ComponentModel.Description("Sell")]
        Sell = 1
    }

    /// <summary>
    /// None is 0, so a freshly created order status that was never assigned reads as None.
    /// </summary>
    public enum OrderStatus
    {
        None = 0,
        Open = 1,
        Filled = 2,
        Cancelled = 3,
        Rejected = 4,
    }

    public enum OrderRejectReason
    {
        InsufficientBalance = 0,
        Unknown = 1
    }

    /// <summary>
    /// Each named member is a single bit, so types can be OR-ed: Limit | StopLimit is 2 | 4 = 6,
    /// and (value &amp; OrderType.Limit) != 0 tests for Limit. Invalid is 0, so
    /// HasFlag(OrderType.Invalid) is true for every value and cannot detect it; compare with ==
    /// instead.
    /// </summary>
    [Flags]
    public enum OrderType
    {
        /// <summary>
        /// nameof yields only the identifier text, here "Invalid", not whatever
        /// DescriptionHelper.Invalid holds.
        /// </summary>
        [System.ComponentModel.Description(nameof(DescriptionHelper.Invalid))]
        Invalid = 0,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Market))]
        Market = 1 << 0,  // 1
        [System.ComponentModel.Description(nameof(DescriptionHelper.Limit))]
        Limit = 1 << 1,  // 2
        [System.ComponentModel.Description(nameof(DescriptionHelper.StopLimit))]
        StopLimit = 1 << 2,  // 4
        [System.ComponentModel.Description(nameof(DescriptionHelper.StopMarket))]
        StopMarket = 1 << 3,  // 8
        [System.ComponentModel.Description(nameof(DescriptionHelper.StopLoss))]
        StopLoss = 1 << 4,  // 16
        [System.ComponentModel.Description(nameof(DescriptionHelper.TakeProfit))]
        TakeProfit = 1 << 5,  // 32
        // Orders generated by Braroro App
        [System.ComponentModel.Description(nameof(DescriptionHelper.AppStopLoss))]
        AppStopLoss = 1 << 6,  // 64
        /// <summary>
        /// AppTakeProfit is 128, paired with AppStopLoss at 64 just above it.
        /// </summary>
        [System.ComponentModel.Description(nameof(DescriptionHelper.AppTakeProfit))]
        AppTakeProfit = 1 << 7, // 128
        /// <summary>
        /// Bits 8 to 10 (256, 512, 1024) carry on the same single-bit scheme, so the full set fits
        /// in 11 bits.
        /// </summary>
        [System.ComponentModel.Description(nameof(DescriptionHelper.LimitGTD))]
        LimitGTD = 1 << 8, // 256
        [System.ComponentModel.Description(nameof(DescriptionHelper.TriggerLimit))]
        TriggerLimit = 1 << 9, // 512
        [System.ComponentModel.Description(nameof(DescriptionHelper.TriggerMarket))]
        TriggerMarket = 1 << 10 // 1024
    }

    /// <summary>
    /// Descriptions come from nameof, so they read "CrossMarginMode" and "IsolatedMarginMode", not
    /// the member names.
    /// </summary>
    internal enum MarginMode
    {
        [System.ComponentModel.Description(nameof(DescriptionHelper.CrossMarginMode))]
        Cross = 0,
        [System.ComponentModel.Description(nameof(DescriptionHelper.IsolatedMarginMode))]
        Isolated = 1,
    }

    /// <summary>
    /// Subscriptions combine as bits, e.g. Tickers | OrderBook is 1 | 8 = 9, and ToString renders
    /// it as "Tickers, OrderBook". None is 0 and names the empty set.
    /// </summary>
    [Flags]
    public enum SubscriptionType
    {
        None = 0,
        Tickers = 1 << 0, // 1
        BookTicker = 1 << 2, // 4
        OrderBook = 1 << 3, // 8
        Trades = 1 << 4, // 16
        AggTickers = 1 << 5, // 32
        ExtraOrderBook = 1 << 6, // 64
        FundingRate = 1 << 7 // 128, Funding rate updates for futures
    }

    /// <summary>
    /// Descriptions are the identifiers "ProxyForTrading" and "ProxyForAll", obtained through
    /// nameof.
    /// </summary>
    public enum ProxyType
    {
        [System.ComponentModel.Description(nameof(DescriptionHelper.ProxyForTrading))]
        Trading = 0,
        [System.ComponentModel.Description(nameof(DescriptionHelper.ProxyForAll))]
        All = 1
    }

    internal enum PrivateSocketStatus
    {
        [System.ComponentModel.Description("Connected")]
        Connected = 0,
        [System.ComponentModel.Description("Disconnected")]
        Disconnected = 1,
        [System.ComponentModel.Description("InProgress")]
        InProgress = 2
    }

    internal enum WatchlistSymbolLinkingType
    {
        All = 0,
        LinkedOnly = 1,
        NotLinkedOnly = 2,
    }

    internal enum SymbolsStorageInsertMode
    {
        Snapshot = 0,
        AddSingle = 1,
        Modify = 2,
        Batch = 3,
    }

    internal enum SymbolAssetType
    {
        Unknown = 0,
        Crypto = 1,
        Stocks = 2,
        ETF = 3,
        Indices = 4,
        Metals = 5,
        Commodities = 6,
        Forex = 7,
        PreIPO = 8,
        Bonds = 9
    }

    /// <summary>
    /// Each value is the interval length in seconds: OneMinute 60, OneHour 3600, OneDay 86400 (24 ×
    /// 3600), OneWeek 604800 (7 × 86400), OneMonth 2419200 (28 × 86400). No member is 0, so
    /// default(KlineIntervalType) has no name. Descriptions tell minute "1m" from month "1M" only
    /// by case.
    /// </summary>
    public enum KlineIntervalType
    {
        [System.ComponentModel.Description("1S")]
        OneSecond = 1,
        [System.ComponentModel.Description("5S")]
        FiveSeconds = 5,
        [System.ComponentModel.Description("10S")]
        TenSeconds = 10,
        [System.ComponentModel.Description("15S")]
        FifteenSeconds = 15,
        [System.ComponentModel.Description("30S")]
        ThirtySeconds = 30,
        [System.ComponentModel.Description("1m")]
        OneMinute = 60,
        [System.ComponentModel.Description("5m")]
        FiveMinutes = 300,
        [System.ComponentModel.Description("15m")]
        FifteenMinutes = 900,
        [System.ComponentModel.Description("30m")]
        ThirtyMinutes = 1800,
        [System.ComponentModel.Description("1H")]
        OneHour = 3600,
        [System.ComponentModel.Description("2H")]
        TwoHours = 7200,
        [System.ComponentModel.Description("4H")]
        FourHours = 14400,
        [System.ComponentModel.Description("1D")]
        OneDay = 86400,
        [System.ComponentModel.Description("1W")]
        OneWeek = 604800,
        [System.ComponentModel.Description("1M")]
        OneMonth = 2419200
    }

    internal enum ListenKeyState
    {
        Valid = 0,
        Expired = 1
    }

    /// <summary>
    /// Values follow declaration order from 0; Alerted and ResetAlertedState are set explicitly
    /// alongside the editing actions.
    /// </summary>
    internal enum PriceLevelActionType
    {
        Add = 0,
        Remove = 1,
        Edit = 2,
        Alerted = 3,
        ResetAlertedState = 4,
    }

    /// <summary>
    /// Only DOM and Chart carry a DescriptionAttribute; a reflection lookup on User or
    /// HorrayScreener finds none.
    /// </summary>
    internal enum PriceLevelSourceType
    {
        [System.ComponentModel.Description(nameof(DescriptionHelper.PriceLevelSourceDOM))]
        DOM = 0,
        [System.ComponentModel.Description(nameof(DescriptionHelper.PriceLevelSourceChart))]
        Chart = 1,
        // Levels from the cloud config: drawn by the user elsewhere, or horizontal rays of the screener.
        User = 2,
        HorrayScreener = 3
    }

    /// <summary>
    /// Undefined is 0, so an unassigned level type reads as Undefined.
    /// </summary>
    internal enum PriceLevelType
    {
        Undefined = 0,
        Simple = 1,
        Signal = 2,
        ServerAlert = 3,
        Auto = 4,
        // Another name of Simple (a level that is not a signal), as the signal toggle names it.
        Regular = Simple,
        // One-shot levels set by order book (L2) events and changes, drawn in the DOM until activated.
        DomL2Event = 5,
        DomL2ChangeEvent = 6,
        // Levels of the speed breakout and ratio screeners, hoverable on the chart once activated.
        SpeedBreakout = 7,
        Ratio = 8,
    }

    internal enum UpdateType
    {
        Snapshot,
        Delta
    }

    /// <summary>
    /// All is Spot | Futures = 2 | 4 = 6. A value with Disabled also set is 7, and HasFlag(All) on
    /// it is still true, so Disabled and DisabledByRMS (8) must be tested separately. Unknown is 0
    /// and names no permission.
    /// </summary>
    [Flags]
    public enum TradingPermissionType : int
    {
        Unknown = 0,
        Disabled = 1 << 0, // 1
        Spot = 1 << 1, // 2
        Futures = 1 << 2, // 4
        DisabledByRMS = 1 << 3, // 8
        All = Spot | Futures
    }

    /// <summary>
    /// The first ten members come in pairs: a plain provider on an even number and a prefixed
    /// variant on the next odd one, e.g. 0 and 1. From 10 onward each provider has one member.
    /// Descriptions mix literals with nameof identifiers, so labels such as "KuCoin" differ from
    /// the member name.
    /// </summary>
    public enum MarketDataProviderType
    {
        [System.ComponentModel.Description(nameof(DescriptionHelper.Binance))]
        Binance = 0,
        [System.ComponentModel.Description("Braroro | Binance Link")]
        Braroro = 1,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Bybit))]
        Bybit = 2,
        [System.ComponentModel.Description("Braroro | Bybit")]
        BybitBraroro = 3,
        [System.ComponentModel.Description(nameof(DescriptionHelper.OKX))]
        OKX = 4,
        [System.ComponentModel.Description("Braroro | OKX")]
        OKXBraroro = 5,
        [System.ComponentModel.Description("Gate.io")]
        GateIo = 6,
        [System.ComponentModel.Description("Braroro | Gate.io")]
        GateIoBraroro = 7,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Bitget))]
        Bitget = 8,
        [System.ComponentModel.Description("Braroro | Bitget")]
        BitgetBraroro = 9,
        [System.ComponentModel.Description(nameof(DescriptionHelper.MEXC))]
        Mexc = 10,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Hyperliquid))]
        Hyperliquid = 11,
        [System.ComponentModel.Description("KuCoin")]
        Kucoin = 12,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Aster))]
        Aster = 13,
        [System.ComponentModel.Description(nameof(DescriptionHelper.UpBit))]
        UpBit = 14,
        [System.ComponentModel.Description(nameof(DescriptionHelper.BingX))]
        BingX = 15,
        [System.ComponentModel.Description("Binance Alpha")]
        BinanceAlpha = 16,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Coinbase))]
        Coinbase = 17,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Prop))]
        Prop = 18,
        [System.ComponentModel.Description(nameof(DescriptionHelper.Kraken))]
        Kraken = 19
    }

    /// <summary>
    /// Values are explicit, so stored numbers keep their meaning if members are reordered.
    /// </summary>
    internal enum TradeStateEnum
    {
        Normal = 0,
        Liquidation = 1,
        PartialLiquidation = 2,
        ADL = 3
    }

    /// <summary>
    /// Global is 0, so an unset output type reads as Global rather than None.
    /// </summary>
    internal enum NotificationOutputType
    {
        Global = 0,
        Local = 1,
        None = 2
    }

    /// <summary>
    /// Unknown is 0, so an unassigned region reads as Unknown.
    /// </summary>
    internal enum MarketRegion
    {
        Unknown = 0,
        USA = 1,
        Korea = 2,
        HongKong = 3,
        China = 4
    }

    /// <summary>
    /// The descriptions "CoinMeasure" and "USDTMeasure" differ from the member names Coin and USDT.
    /// </summary>
    internal enum Measure
    {
        [System.ComponentModel.Description("CoinMeasure")]
        Coin = 0,
        [System.ComponentModel.Description("USDTMeasure")]
        USDT = 1
    }
}
