/*
 * Models one tradable instrument: its exchange metadata, its price and quantity precision, and the
 * conversion between decimal values and long or Int128 mantissas at tick, step and money scales.
 * Exchange callbacks for order book, ticker, tick, mark, auction and funding data update its state
 * and are republished on ProgramCore.BusService, keyed by the stable hash from GetHashCode. The
 * order book, klines, price levels and drawings are created lazily under m_Locker. The price-level
 * and drawing storages get handlers that mirror level lines and chart drawings into each other,
 * using m_Saving and m_SymbolEventLocker to stop those changes echoing back and forth. Initialize
 * must supply the owner before any owner-dependent member is used, and LoadFromDB loads only the
 * storages whose owner-id sets contain this symbol's hash.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData;
using TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Recording;
using TradeApp.TradingSystem.Trading;
using TradingCore = TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Drawings;
using Braroro.Enums;
using Braroro.Utils;
using Braroro.Shared.Utils;
using Decimal = System.Decimal;

namespace TradeApp.Models.TradingSystem
{
    internal partial class Symbol : IEquatable<Symbol>, IBusSender, IDisposable, IMappable<Symbol>, IDBData
    {
        internal const string DefaultTickSize = "#,0.################";
        /// <summary>
        /// Serializes the level/drawing sync handlers and guards m_UnprocessedLevelSignals, which
        /// is also touched from callbacks posted to the UI thread.
        /// </summary>
        private readonly Lock m_SymbolEventLocker = new();
        /// <summary>
        /// Guards one-time creation of the lazy storages and the storage flags, separately from the
        /// event lock taken by the sync handlers.
        /// </summary>
        private readonly Lock m_Locker = new();
        
        /// <summary>
        /// Stays null until Initialize or the Owner setter runs; the Owner getter throws in that
        /// state, so IsActive and GenerateGroupName read this field directly instead.
        /// </summary>
        private IMarketDataProvider m_Owner;
        private string m_Title;
        private decimal m_TickSize;
        private decimal m_StepSize;
        /// <summary>
        /// Number of decimal digits in StepSize and TickSize; their sum is MoneySizeCount.
        /// </summary>
        private byte m_StepSizeCount;
        private byte m_TickSizeCount;
        /// <summary>
        /// Set while this symbol is changing levels or drawings itself (and during LoadFromDB), so
        /// the handlers that those changes trigger return early instead of mirroring them back into
        /// the other storage.
        /// </summary>
        private bool m_Saving;
        /// <summary>
        /// IDs of Simple levels whose drawing restore is queued on the UI thread; while an ID is
        /// present, SyncPriceLevelAndDrawing ignores changes to that level.
        /// </summary>
        private readonly HashSet<Guid> m_UnprocessedLevelSignals = [];
        private bool m_Disposed;
        private OrderBook m_OrderBook;
        private PriceLevelsStorage m_PriceLevels;
        private ChartDrawingsStorage m_Drawings;
        private VChartDrawingsStorage m_VDrawings;
        private KlineStorage m_Klines;
        /// <summary>
        /// Computed once by InitStorageFlags; tells LoadFromDB which storages have saved data for
        /// this symbol.
        /// </summary>
        private SymbolStorageFlags m_storageFlags;
        private bool m_StoragesFlagsInitialized;
        private PingWindow m_PingWindow;
        
        /// <summary>
        /// Set after a load through ExchangeDBContext or by RefreshForListing, and copied into
        /// PriceLevels.IsLoaded when that storage is created later, because every translation
        /// handler does nothing until IsLoaded is true.
        /// </summary>
        public bool WasLoaded { get; set; }
        
        /// <summary>
        /// Throws AppException with SymbolOwnerNotInitialized while no owner is set, so OrderBook,
        /// CacheSavingEnabled and every request method fail before Initialize.
        /// </summary>
        public IMarketDataProvider Owner
        {
            get => m_Owner ?? throw new AppException(AppNotification.SymbolOwnerNotInitialized, this);
            set => m_Owner = value;
        }

        public OrderType AllowedOrderTypes { get; set; }
        public string Name { get; }
        public string WebSocketName { get; set; }
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// Falls back to Name while no title has been set; assigning null restores that fallback.
        /// </summary>
        public string Title
        {
            get => m_Title ?? Name;
            set => m_Title = value;
        }
        
        public ExchangeType Exchange { get; }
        public SymbolType Type { get; }
        public ContractType ContractType { get; set; }
        /// <summary>
        /// Reads the field, not Owner, so an uninitialized symbol reports inactive instead of
        /// throwing.
        /// </summary>
        public bool IsActive => m_Owner is { Status: ConnectionStatus.Connected };
        public bool IsFavorite { get; set; }
        public string BaseAsset { get; set; } = string.Empty;
        public string QuoteAsset { get; set; } = string.Empty;
        public string GroupName { get; private set; }
        public long MinPrice { get; set; }
        public long MaxPrice { get; set; }
        
        /// <summary>
        /// Derives TickSizeCount and both format strings from the new size; an equal value returns
        /// early, so 0.010 after 0.01 changes nothing.
        /// </summary>
        public decimal TickSize
        {
            get => m_TickSize;
            set
            {
                if (m_TickSize == value) return;

                // Normalize strips trailing zeros first, and bits 16 to 23 of the flags word hold
                // the scale: 0.0100 becomes 0.01, giving TickSizeCount 2.
                Span<int> bits = stackalloc int[4];
                Decimal.GetBits(value.Normalize(), bits);
                TickSizeCount = (byte)((bits[3] >> 16) & 0xFF);
                TickSizeFormat = value.GetNumericFormatByTickSize();
                TickSizeFormatSeparated = value.GetNumericFormatByTickSize(true);
                
                m_TickSize = value;
            }
        }

        public string TickSizeFormat { get; private set; } = null!;
        public string TickSizeFormatSeparated { get; private set; } = null!;
        public decimal MinQuantity { get; set; }
        public decimal? MinQuoteQuantity { get; set; }
        public decimal MaxQuantity { get; set; }
        
        /// <summary>
        /// Same derivation as TickSize, but the separated format is built with a second flag set.
        /// </summary>
        public decimal StepSize
        {
            get => m_StepSize;
            set
            {
                if (m_StepSize == value) return;
                m_StepSize = value;

                Span<int> bits = stackalloc int[4];
                Decimal.GetBits(value.Normalize(), bits);
                StepSizeCount = (byte)((bits[3] >> 16) & 0xFF);
                StepSizeFormat = m_StepSize.GetNumericFormatByTickSize();
                StepSizeFormatSeparated = m_StepSize.GetNumericFormatByTickSize(true, true);
            }
        }
        
        /// <summary>
        /// Keeps MoneySizeCount equal to tick digits plus step digits, because a money mantissa is
        /// a price mantissa times a quantity mantissa. With tick 0.01 (2) and step 0.001 (3) the
        /// money scale is 5: price 123.45 is 12345, quantity 0.5 is 500, and their product 6172500
        /// at scale 5 is 61.725.
        /// </summary>
        public byte StepSizeCount
        {
            get => m_StepSizeCount;
            set
            {
                if (m_StepSizeCount == value) return;
                m_StepSizeCount = value;
                MoneySizeCount = (byte)(TickSizeCount + StepSizeCount);
            }
        }
        
        public byte TickSizeCount
        {
            get => m_TickSizeCount;
            set
            {
                if (m_TickSizeCount == value) return;
                m_TickSizeCount = value;
                MoneySizeCount = (byte)(m_TickSizeCount + StepSizeCount);
            }
        }
        
        /// <summary>
        /// Only ever written by the TickSizeCount and StepSizeCount setters, so it follows
        /// whichever of them changed last.
        /// </summary>
        public byte MoneySizeCount { get; private set; }
        public decimal MarketMaxQuantity { get; set; }
        public string StepSizeFormat { get; private set; } = null!;
        public string StepSizeFormatSeparated { get; private set; } = null!;
        public decimal MultiplierUp { get; set; }
        public decimal MultiplierDown { get; set; }
        public long MinNotional { get; set; }
        public Symbol? RelatedSymbol { get; set; }

        /// <summary>
        /// Created on first read through Owner.CreateOrderBook, so the owner decides the concrete
        /// book type; reading it before Initialize throws.
        /// </summary>
        public OrderBook OrderBook
        {
            get
            {
                InitOrderBook();
                return m_OrderBook;
            }
        }

        public KlineStorage Klines
        {
            get
            {
                InitKlineStorage();
                return m_Klines;
            }
        }
        
        public Ticker? LastTicker { get; private set; }
        public Tick? LastTick { get; private set; }
        public long? MarkPrice { get; private set; }
        public long? AuctionPrice { get; private set; }
        /// <summary>
        /// Advanced only by non-extra updates in ApplyOrderBookUpdate; forced snapshots through
        /// TryForceOrderBookUpdate leave it unchanged.
        /// </summary>
        public long LastPublishedOrderBookUpdateId { get; private set; }
        public decimal? ContractValue { get; set; }

        internal TradingSchedule? TradingSchedule { get; set; }

        /// <summary>
        /// Reading this creates the storage and attaches the level-to-drawing sync handlers, so
        /// even a read-only access wires up translation.
        /// </summary>
        public PriceLevelsStorage PriceLevels
        {
            get
            {
                InitPriceLevelStorage();
                return m_PriceLevels;
            }
        }
        
        /// <summary>
        /// Reading this creates the storage and attaches the drawing-to-level sync handlers.
        /// </summary>
        public ChartDrawingsStorage Drawings
        {
            get
            {
                InitDrawingStorage();
                return m_Drawings;
            }
        }
        
        public VChartDrawingsStorage VDrawings
        {
            get
            {
                InitVDrawingStorage();
                return m_VDrawings;
            }
        }

        public int ServerHashCode { get; set; }
        public TradeStatus Status { get; set; }
        public long ListingTime { get; set; }
        public long SmoothedLatencyPing { get; set; }
        public long LastPingUIUpdate { get; set; }
        public bool IsPingWarmedUp { get; set; }
        public decimal MinLeverage { get; set; } = -1;
        public decimal MaxLeverage { get; set; } = -1;
        public decimal LeverageStep { get; set; } = 1;
        public decimal? FundingRate { get; set; }
        public long? FundingInterval { get; set; }
        public long? NextFundingTime { get; set; }
        public decimal TakerFeeRate { get; set; }
        /// <summary>
        /// Goes through Owner, so it throws before Initialize.
        /// </summary>
        public bool CacheSavingEnabled => Owner.CacheSavingEnabled;
        
        /// <summary>
        /// Created on first read, with no lock taken.
        /// </summary>
        internal PingWindow PingWindow
        {
            get
            {
                if (m_PingWindow == null) m_PingWindow = new PingWindow();
                return m_PingWindow;
            }
        }
        
        public int Index { get; set; } = -1;
        /// <summary>
        /// Map copies TickSize and StepSize into a destination only when the destination's rate is
        /// exactly one.
        /// </summary>
        public decimal ConversionRate { get; set; } = 1;
        public decimal KCoef { get; set; } = 1;
        public bool IsBrowserOnly { get; set; }
        
        /// <summary>
        /// Cache for GetHashCode; safe to keep because Name, Type and Exchange are get-only.
        /// </summary>
        protected int? HashCode { get; set; }
        
        /// <summary>
        /// Leaves the owner unset and GroupName empty; Initialize fills both.
        /// </summary>
        public Symbol(string name, ExchangeType exchange, SymbolType type)
        {
            GroupName = string.Empty;
            
            Name = name;
            Exchange = exchange;
            Type = type;
            RelatedSymbol = null;
        }
        
        /// <summary>
        /// Null gives 0; otherwise the decimal is rescaled to targetScale by GetInt128 and narrowed
        /// to long, e.g. 1.5 at scale 2 becomes 150.
        /// </summary>
        public static long GetLong(decimal? value, byte targetScale)
        {
            return !value.HasValue ? 0 : (long)GetInt128(value.Value, targetScale);
        }

        /// <summary>
        /// Reinterprets a price mantissa written at the old tick size's scale as one at the new
        /// tick size's scale. With old tick 0.01 (scale 2) and new tick 0.1 (scale 1), 18000 means
        /// 180.00, which is stored again as 1800.
        /// </summary>
        public static long ActualizePriceLongValue(long value, decimal oldSize, decimal newSize)
        {
            Span<int> oldBits = stackalloc int[4];
            Span<int> newBits = stackalloc int[4];

            Decimal.GetBits(oldSize.Normalize(), oldBits);
            Decimal.GetBits(newSize.Normalize(), newBits);

            var oldScale = (byte)((oldBits[3] >> 16) & 0xFF);
            var newScale = (byte)((newBits[3] >> 16) & 0xFF);

            // 2. Получаем "чистое" десятичное число (например, 18000)
            var cleanValue = GetReal(value, oldScale);

            // 3. Упаковываем Real обратно в Long, используя масштаб НОВОГО tickSize!
            return GetLong(cleanValue, newScale);
        }

        /// <summary>
        /// Builds the decimal directly from the 64-bit magnitude split into its low and middle
        /// 32-bit words with the given scale, so -12345 at scale 2 gives -123.45. The decimal
        /// constructor throws for a scale above 28.
        /// </summary>
        public static decimal GetReal(long mantissa, byte scale)
        {
            if (mantissa == 0) return 0;
            var isNegative = mantissa < 0;

            if (isNegative) mantissa *= -1;

            return new decimal(
                lo: (int)(mantissa & 0xFFFFFFFF),
                mid: (int)(mantissa >> 32),
                hi: 0,
                isNegative,
                scale
            );
        }
        
        /// <summary>
        /// Symbol types other than Spot, Future and Unified throw NotSupportedException.
        /// </summary>
        public static object GetIconPath(SymbolType symbolType)
        {
            return symbolType switch
            {
                SymbolType.Spot => PathsProvider.GetPath("spot-icon"),
                SymbolType.Future => PathsProvider.GetPath("futures-icon"),
                SymbolType.Unified => PathsProvider.GetPath("unified-icon"),
                _ => throw new NotSupportedException("Unknown symbol type.")
            };
        }

        /// <summary>
        /// Orders symbols for a search list. A filter containing '/' is split into a base and a
        /// quote prefix and matched against each title's base and quote. A filter without '/' is
        /// matched against the title with slashes removed, then against BaseAsset. Symbols that
        /// match in no special way, or tie, fall through to title order, then to quote priority for
        /// the same base, then to exchanges with active connections, then to exchange priority. For
        /// "BTC/US", BTC/USDT is an exact match and BTCUP/USDT only a partial one, so BTC/USDT
        /// sorts first.
        /// </summary>
        public static int Compare(Symbol xSource, Symbol ySource, string filter)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                if (filter.Contains('/', StringComparison.Ordinal))
                {
                    string[] filterParts = filter.Split('/', 2);
                    string fBase = filterParts[0];
                    // "BTC/" gives an empty quote prefix, and every quote starts with the empty
                    // string, so only the base then decides the match.
                    string fQuote = filterParts.Length > 1 ? filterParts[1] : string.Empty;

                    string xBase;
                    string xQuote;
                    bool xHasDelimiter = xSource.Title.Contains('/', StringComparison.Ordinal);
                    if (xHasDelimiter)
                    {
                        string[] xParts = xSource.Title.Split('/', 2);
                        xBase = xParts[0];
                        xQuote = xParts.Length > 1 ? xParts[1] : string.Empty;
                    }
                    else
                    {
                        xBase = xSource.BaseAsset ?? string.Empty;
                        xQuote = !string.IsNullOrEmpty(xBase) && xSource.Title.StartsWith(xBase, StringComparison.OrdinalIgnoreCase)
                            ? xSource.Title[xBase.Length..]
                            : xSource.Title;
                    }

                    string yBase;
                    string yQuote;
                    bool yHasDelimiter = ySource.Title.Contains('/', StringComparison.Ordinal);
                    if (yHasDelimiter)
                    {
                        string[] yParts = ySource.Title.Split('/', 2);
                        yBase = yParts[0];
                        yQuote = yParts.Length > 1 ? yParts[1] : string.Empty;
                    }
                    else
                    {
                        yBase = ySource.BaseAsset ?? string.Empty;
                        yQuote = !string.IsNullOrEmpty(yBase) && ySource.Title.StartsWith(yBase, StringComparison.OrdinalIgnoreCase)
                            ? ySource.Title[yBase.Length..]
                            : ySource.Title;
                    }

                    bool xExact = string.Equals(xBase, fBase, StringComparison.OrdinalIgnoreCase) && xQuote.StartsWith(fQuote, StringComparison.OrdinalIgnoreCase);
                    bool yExact = string.Equals(yBase, fBase, StringComparison.OrdinalIgnoreCase) && yQuote.StartsWith(fQuote, StringComparison.OrdinalIgnoreCase);

                    if (xExact && !yExact) return -1;
                    if (!xExact && yExact) return 1;

                    // Among two exact matches, titles that contain '/' come first, then the higher
                    // quote priority, then the alphabetical title.
                    if (xExact && yExact)
                    {
                        if (xHasDelimiter && !yHasDelimiter) return -1;
                        if (!xHasDelimiter && yHasDelimiter) return 1;

                        int dExactQuote = SymbolUtility.GetQuotePriority(xQuote).CompareTo(SymbolUtility.GetQuotePriority(yQuote));
                        if (dExactQuote != 0) return dExactQuote;

                        int dExactNormal = string.Compare(xSource.Title, ySource.Title, StringComparison.OrdinalIgnoreCase);
                        if (dExactNormal != 0) return dExactNormal;
                    }

                    bool xPartial = xBase.StartsWith(fBase, StringComparison.OrdinalIgnoreCase) && xQuote.StartsWith(fQuote, StringComparison.OrdinalIgnoreCase);
                    bool yPartial = yBase.StartsWith(fBase, StringComparison.OrdinalIgnoreCase) && yQuote.StartsWith(fQuote, StringComparison.OrdinalIgnoreCase);

                    if (xPartial && !yPartial) return -1;
                    if (!xPartial && yPartial) return 1;

                    // Among two partial matches, a shorter base wins first, so "BTCUP" ranks after
                    // "BTC" when the filter is "BT/".
                    if (xPartial && yPartial)
                    {
                        int dLen = xBase.Length.CompareTo(yBase.Length);
                        if (dLen != 0) return dLen;

                        if (xHasDelimiter && !yHasDelimiter) return -1;
                        if (!xHasDelimiter && yHasDelimiter) return 1;

                        int dPartialQuote = SymbolUtility.GetQuotePriority(xQuote).CompareTo(SymbolUtility.GetQuotePriority(yQuote));
                        if (dPartialQuote != 0) return dPartialQuote;

                        int dPartialAlpha = string.Compare(xSource.Title, ySource.Title, StringComparison.OrdinalIgnoreCase);
                        if (dPartialAlpha != 0) return dPartialAlpha;
                    }
                }
                else
                {
                    // Slashes are dropped so that a filter "BTCUSDT" matches the title "BTC/USDT"
                    // exactly.
                    string xTitleNoSlash = xSource.Title.Replace("/", string.Empty, StringComparison.Ordinal);
                    string yTitleNoSlash = ySource.Title.Replace("/", string.Empty, StringComparison.Ordinal);
                    
                    bool xTitleExactMatch = string.Equals(xTitleNoSlash, filter, StringComparison.OrdinalIgnoreCase);
                    bool yTitleExactMatch = string.Equals(yTitleNoSlash, filter, StringComparison.OrdinalIgnoreCase);

                    if (xTitleExactMatch && !yTitleExactMatch)
                        return -1;
                    if (!xTitleExactMatch && yTitleExactMatch)
                        return 1;

                    bool xBaseExactMatch = string.Equals(xSource.BaseAsset, filter, StringComparison.OrdinalIgnoreCase);
                    bool yBaseExactMatch = string.Equals(ySource.BaseAsset, filter, StringComparison.OrdinalIgnoreCase);

                    if (xBaseExactMatch && !yBaseExactMatch)
                        return -1;
                    if (!xBaseExactMatch && yBaseExactMatch)
                        return 1;

                    bool xTitlePartial = xTitleNoSlash.StartsWith(filter, StringComparison.OrdinalIgnoreCase);
                    bool yTitlePartial = yTitleNoSlash.StartsWith(filter, StringComparison.OrdinalIgnoreCase);

                    if (xTitlePartial && !yTitlePartial)
                        return -1;
                    if (!xTitlePartial && yTitlePartial)
                        return 1;

                    bool xHasSlash = xSource.Title.Contains('/', StringComparison.Ordinal);
                    bool yHasSlash = ySource.Title.Contains('/', StringComparison.Ordinal);

                    // With no other difference under a slash-free filter, titles without '/' rank
                    // first.
                    if (!xHasSlash && yHasSlash) return -1;
                    if (xHasSlash && !yHasSlash) return 1;
                }
            }

            int d = string.Compare(xSource.Title, ySource.Title, StringComparison.OrdinalIgnoreCase);
            if (d != 0)
            {
                // Titles that differ but share a base, such as BTCUSDT and BTCUSDC, are ordered by
                // quote priority rather than alphabetically.
                if (string.Equals(xSource.BaseAsset, ySource.BaseAsset, StringComparison.OrdinalIgnoreCase))
                {
                    int dQuote = SymbolUtility.GetQuotePriority(xSource.QuoteAsset).CompareTo(SymbolUtility.GetQuotePriority(ySource.QuoteAsset));
                    if (dQuote != 0) return dQuote;
                }
                return d;
            }

            // Reached only when the titles are equal, e.g. the same pair on two exchanges; a
            // symbol whose exchange has active user connections ranks first.
            IExchange xExg = TradingCore.ExchangeStorage[xSource.Exchange];
            IExchange yExg = TradingCore.ExchangeStorage[ySource.Exchange];

            bool xActive = xExg.UserConnections.HasActiveConnections;
            bool yActive = yExg.UserConnections.HasActiveConnections;

            if (xActive && !yActive) return -1;
            if (!xActive && yActive) return 1;

            int xPriority = xExg.Type.GetPriority();
            int yPriority = yExg.Type.GetPriority();

            if (xPriority == yPriority)
                return d;
            
            return xPriority.CompareTo(yPriority);
        }

        /// <summary>
        /// The product of two mantissas, at scale TickSizeCount plus StepSizeCount.
        /// </summary>
        public static long GetLongMoney(long quantity, long price)
        {
            return quantity * price;
        }

        /// <summary>
        /// Widens the price to Int128 before multiplying, so the product of two full-range longs
        /// fits.
        /// </summary>
        public static Int128 GetMoney128(long quantity, long price)
        {
            return quantity * (Int128)price;
        }
        
        /// <summary>
        /// Reassembles the 96-bit decimal mantissa from the three low words, applies the sign bit
        /// from the flags word and reads the scale from bits 16 to 23. It then passes the mantissa
        /// and both scales to LongUtility.ScaleValue, e.g. 1.25 becomes mantissa 125 at scale 2.
        /// </summary>
        public static Int128 GetInt128(decimal value, byte targetScale)
        {
            Span<int> bits = stackalloc int[4];
            Decimal.GetBits(value, bits);

            Int128 mantissa = (Int128)(uint)bits[2] << 64 | (Int128)(uint)bits[1] << 32 | (Int128)(uint)bits[0];
            if (bits[3] < 0) mantissa = -mantissa;

            byte decimalScale = (byte)((bits[3] >> 16) & 0xFF);

            return LongUtility.ScaleValue(mantissa, decimalScale, targetScale);
        }
        
        /// <summary>
        /// Resets the smoothed ping state so latency is measured afresh for the new subscription.
        /// It then waits a random 2000 to 5999 ms when delaySubscribe is set, otherwise 0 to 599
        /// ms, so symbols subscribing together reach the owner spread out in time.
        /// </summary>
        public async Task<bool> CombinedSubscribeAsync(SubscriptionParams subscriptionParams, bool delaySubscribe = false)
        {
            IsPingWarmedUp = false;
            LastPingUIUpdate = 0;
            SmoothedLatencyPing = 0;
            
            await Task.Delay(delaySubscribe ? Random.Shared.Next(2000, 6000) : Random.Shared.Next(0, 600)).ConfigureAwait(false);
            return await Owner.SubscribeToCombinedUpdateAsync(this, subscriptionParams).ConfigureAwait(false);
        }
        
        public async Task<bool> CombinedUnsubscribeAsync(SubscriptionParams subscriptionParams)
        {
            return await Owner.UnsubscribeFromCombinedUpdateAsync(this, subscriptionParams).ConfigureAwait(false);
        }
        
        public async Task<bool> RequestOrderbookSnapshot()
        {
            return await Owner.RequestOrderBookSnapshot(this).ConfigureAwait(false);
        }

        /// <summary>
        /// When start equals end, end is passed as end + 1 so the requested range is not empty.
        /// </summary>
        public async Task<KlineData> RequestKlines(KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
        {
            return await Owner.RequestKlines(this, intervalType, start, start == end ? end + 1 : end, cancellationToken, asyncUpdateKlines).ConfigureAwait(false);
        }
        
        /// <summary>
        /// The owner has to be set before GenerateGroupName runs, because the group name is only
        /// built for symbols quoted in the owner's DefaultAsset.
        /// </summary>
        public void Initialize(IMarketDataProvider owner)
        {
            Owner = owner;
            GenerateGroupName();
        }

        /// <summary>
        /// Routes through the object overload, so reference identity and EqualsCore give the single
        /// definition of equality.
        /// </summary>
        public bool Equals(Symbol? obj) => Equals((object?)obj);
        
        /// <summary>
        /// Copies exchange metadata onto another instance. Identity (Name, Exchange, Type),
        /// IsFavorite, GroupName and live market state are not copied. For Bybit and BybitBraroro
        /// symbols NextFundingTime is left as the destination has it.
        /// </summary>
        public virtual void Map(Symbol destination)
        {
            destination.AllowedOrderTypes = AllowedOrderTypes;
            destination.WebSocketName = WebSocketName;
            destination.Title = Title;
            destination.WebSocketName = WebSocketName;
            destination.Description = Description;
            destination.ContractType = ContractType;
            destination.BaseAsset = BaseAsset;
            destination.QuoteAsset = QuoteAsset;
            destination.MaxPrice = MaxPrice;
            destination.MinPrice = MinPrice;
            destination.MaxQuantity = MaxQuantity;
            destination.MinQuantity = MinQuantity;
            destination.MarketMaxQuantity = MarketMaxQuantity;
            destination.MultiplierDown = MultiplierDown;
            destination.MultiplierUp = MultiplierUp;
            destination.MinNotional = MinNotional;
            destination.MinQuoteQuantity = MinQuoteQuantity;
            destination.ServerHashCode = ServerHashCode;
            destination.Status = Status;
            destination.ListingTime = ListingTime;
            destination.ContractValue = ContractValue;
            destination.MinLeverage = MinLeverage;
            destination.MaxLeverage = MaxLeverage;
            destination.LeverageStep = LeverageStep;
            destination.FundingRate = FundingRate;
            destination.FundingInterval = FundingInterval;
            destination.TakerFeeRate = TakerFeeRate;
            destination.KCoef = KCoef;
            destination.IsBrowserOnly = IsBrowserOnly;
            destination.Index = Index;
            
            switch (Exchange)
            {
                case ExchangeType.Bybit:
                case ExchangeType.BybitBraroro:
                    break;
                default:
                    destination.NextFundingTime = NextFundingTime;
                    break;
            }

            // A destination with a ConversionRate other than one keeps its own TickSize and
            // StepSize, and with them its scale counts and formats.
            if (destination.ConversionRate == Decimal.One)
            {
                destination.TickSize = TickSize;
                destination.StepSize = StepSize;
            }
        }

        /// <summary>
        /// Equality also compares BaseAsset and QuoteAsset, while the hash uses only name, type and
        /// exchange; equal symbols therefore still share a hash.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is Symbol other && EqualsCore(other);
        }
        
        private bool EqualsCore(Symbol a) =>
            string.Equals(Name, a.Name, StringComparison.Ordinal) && 
            Type == a.Type && 
            BaseAsset.Equals(a.BaseAsset, StringComparison.Ordinal) && 
            QuoteAsset.Equals(a.QuoteAsset, StringComparison.Ordinal) && 
            Exchange == a.Exchange;

        public override int GetHashCode() => HashCode ??= GetHashCode(Name, Type, Exchange);

        /// <summary>
        /// The identity hash of a symbol from its name, type and exchange, the same in every run
        /// (FNV-1a), so callers without a Symbol (storages, layouts, saved chart settings) get the
        /// value the Symbol itself sends on the bus.
        /// </summary>
        public static int GetHashCode(string name, SymbolType type, ExchangeType exchange)
        {
            // unchecked lets the multiplications wrap instead of throwing and allows the constant
            // above int.MaxValue to be cast to int.
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name)
                    hash = (hash ^ c) * 16777619;
                // The type and exchange are mixed in after the name's characters, so the same name
                // on two exchanges hashes differently.
                hash = (hash ^ (int)type) * 16777619;
                return (hash ^ (int)exchange) * 16777619;
            }
        }

        public override string ToString() => $"{Exchange}/{Title}";
        
        /// <summary>
        /// Rounds to the tick's digit count with banker's rounding before scaling: with tick 0.01,
        /// 1.005 becomes 1.00 (100) and 1.015 becomes 1.02 (102).
        /// </summary>
        public long GetLongPrice(Decimal price)
        {
            return GetLong(Math.Round(price, TickSizeCount, MidpointRounding.ToEven), TickSizeCount);
        }

        /// <summary>
        /// Both the amount and the best ask are mantissas at tick scale, so the scales cancel in
        /// the division. 100 at tick 0.01 is 10000, and a best ask of 25.00 is 2500, giving 4 lots,
        /// which is then truncated to the step size. An empty ask side (BestAsk 0) gives 0 instead
        /// of dividing by zero.
        /// </summary>
        public Decimal GetLotsFromUSD(Decimal priceInUSD)
        {
            var bestAsk = OrderBook.BestAsk;
            var longPrice = GetLongPrice(priceInUSD);
            Decimal lots = bestAsk == 0 ? 0 : (Decimal)longPrice / ((Decimal)bestAsk * Decimal.One);
            return AdjustQuantityByStepSize(lots);
        }

        /// <summary>
        /// Returns 0 when BestAsk is 0, since GetReal maps a zero mantissa to 0.
        /// </summary>
        public Decimal GetUSDFromLots(Decimal lots)
        {
            var bestAsk = OrderBook.BestAsk;
            var priceInUSD = lots * GetRealPrice(bestAsk);
            return priceInUSD;
        }
        
        /// <summary>
        /// Unlike GetLongPrice, no rounding is done before the rescale; how extra digits are
        /// handled is left to LongUtility.ScaleValue.
        /// </summary>
        public long GetLongQuantity(Decimal quantity)
        {
            return (long)GetInt128(quantity, StepSizeCount);
        }

        /// <summary>
        /// Money uses MoneySizeCount, so the result lines up with GetLongMoney(quantity, price)
        /// products.
        /// </summary>
        public long GetLongMoney(Decimal quantityUSD)
        {
            return GetLong(quantityUSD, MoneySizeCount);
        }

        public Decimal GetRealPrice(long price)
        {
            return GetReal(price, TickSizeCount);
        }
        
        public Decimal GetRealQuantity(long quantity)
        {
            return GetReal(quantity, StepSizeCount);
        }

        public Decimal GetRealMoney(long money)
        {
            return GetReal(money, MoneySizeCount);
        }

        /// <summary>
        /// Converts a 128-bit money mantissa into a decimal, whose mantissa holds at most 96 bits
        /// and whose scale is at most 28. The magnitude is taken as -(money + 1) + 1 so that
        /// Int128.MinValue can be negated without overflow.
        /// </summary>
        public Decimal GetRealMoney(Int128 money)
        {
            var isNegative = money < 0;
            var absValue = isNegative
                ? (UInt128)(-(money + 1)) + 1
                : (UInt128)money;
            
            var scale = MoneySizeCount;
            var max = ((UInt128)1 << 96) - 1;
            uint remainder = 0; 
            var hasRemainder = false;
            // Each pass drops one digit and lowers the scale. It repeats while the value exceeds
            // 96 bits, the scale exceeds 28, or the value sits at the 96-bit maximum and would
            // round up past it. remainder keeps the last dropped digit and hasRemainder records
            // any earlier nonzero digit. E.g. 10^30 at scale 10 loses two zero digits and becomes
            // 10^28 at scale 8.
            for (; absValue > max || (scale > 28 || absValue == max && (remainder > 5 || remainder == 5 && (hasRemainder || (absValue & 1) != 0))); scale--)
            {
                // The magnitude still does not fit once no decimal digits are left to drop.
                if (scale == 0) throw new OverflowException();
                hasRemainder |= remainder != 0;
                remainder = (uint)(absValue % 10);
                absValue /= 10;
            }

            // Round half to even: with no earlier nonzero digits, 25 reduced by one digit stays 2,
            // while 35 becomes 4.
            if (remainder > 5 || remainder == 5 && (hasRemainder || (absValue & 1) != 0)) absValue++;

            return new decimal((int) absValue, (int) (absValue >> 32), (int) (absValue >> 64), isNegative, scale);
        }

        public void OnOrderBookUpdate(OrderBookUpdate orderBook)
        {
            // While the stream recorder is active it may take over the update; when it does,
            // nothing is applied here.
            if (OrderBookStreamRecorder.IsActive &&
                OrderBookStreamRecorder.InterceptLiveUpdate(this, orderBook))
                return;

            ApplyOrderBookUpdate(orderBook);
        }

        /// <summary>
        /// Applies an orderbook update: publishes it to subscribers (except for Kucoin),
        /// then feeds the local book.
        /// </summary>
        public void ApplyOrderBookUpdate(OrderBookUpdate orderBook)
        {
            // The update is published before the local book applies it, so listeners receive the
            // raw update first.
            if (Exchange != ExchangeType.Kucoin)
                PublishOrderBookUpdate(orderBook);

            // Extra updates do not move the last published sequence id.
            if (!orderBook.IsExtraUpdate)
                LastPublishedOrderBookUpdateId = orderBook.LastUpdateId;

            OrderBook.Update(orderBook);
        }
        
        /// <summary>
        /// The bool result is discarded, so a snapshot rejected by the book is dropped silently on
        /// this path.
        /// </summary>
        public void OnForceOrderBookUpdate(OrderBookUpdate orderBook)
        {
            TryForceOrderBookUpdate(orderBook);
        }

        /// <summary>
        /// A snapshot, or the first ticker, replaces the stored one (merged over any previous value
        /// when ApplyDelta succeeds). A delta needs a previous ticker, and a delta that ApplyDelta
        /// rejects with null drops the whole update, mark price included. hasMarkPriceChanged is
        /// read before MarkPrice is overwritten, and a null mark price in the update never counts
        /// as a change.
        /// </summary>
        public void OnTickersUpdate(Ticker ticker)
        {
            var hasMarkPriceChanged = ticker.MarkPrice != null && MarkPrice != ticker.MarkPrice;
            var lastTicker = LastTicker;
            if (ticker.UpdateType == UpdateType.Snapshot || !lastTicker.HasValue)
            {
                LastTicker = lastTicker.HasValue ? lastTicker.Value.ApplyDelta(ticker) ?? ticker : ticker;
            }
            else
            {
                var newTicker = lastTicker.Value.ApplyDelta(ticker);
                if (newTicker == null) return;
                LastTicker = newTicker;
            }

            if (ticker.MarkPrice != null) MarkPrice = ticker.MarkPrice;

            // A ticker with zero turnover updates local state but is not sent on the bus;
            // LastTicker has a value here because both branches above set it.
            if (ticker.Turnover != default(decimal))
                ProgramCore.BusService.SendTicker(this, typeof(TickersProcessor), LastTicker.Value, GetHashCode(), GuidUtility.GenerateNotCryptoQualityGuid());

            if (hasMarkPriceChanged) SendMarkPriceUpdate();
        }
        
        public void OnMarkPriceUpdate(long? markPrice)
        {
            // Nothing is sent when the value is unchanged, including null followed by null.
            if (MarkPrice == markPrice) return;
            MarkPrice = markPrice;
            SendMarkPriceUpdate();
        }

        public void OnAuctionPriceUpdate(long? auctionPrice)
        {
            // Same recorder interception as OnOrderBookUpdate, applied to auction prices.
            if (OrderBookStreamRecorder.IsActive &&
                OrderBookStreamRecorder.InterceptLiveAuctionPrice(this, auctionPrice))
                return;

            PublishAuctionPrice(auctionPrice);
        }

        /// <summary>
        /// Stores and broadcasts an auction price.
        /// </summary>
        public void PublishAuctionPrice(long? auctionPrice)
        {
            // An unchanged value sends nothing.
            if (AuctionPrice == auctionPrice) return;
            AuctionPrice = auctionPrice;
            var auctionInfo = new AuctionInfo { Symbol = this, AuctionPrice = auctionPrice };
            ProgramCore.BusService.SendMessage(this, typeof(IAuctionInfoListener), auctionInfo, GetHashCode(), GuidUtility.GenerateNotCryptoQualityGuid());
        }

        /// <summary>
        /// Null arguments keep the stored values instead of clearing them, and fields still null go
        /// out as 0 in the message. A call with both arguments null still sends the stored values
        /// unless they are both null too.
        /// </summary>
        public void OnFundingInfoUpdate(decimal? fundingRate, long? nextFundingTime)
        {
            if (FundingRate == fundingRate && NextFundingTime == nextFundingTime) return;
            if (fundingRate != null) FundingRate = fundingRate;
            if (nextFundingTime != null) NextFundingTime = nextFundingTime;
            var fundingInfo = new FundingInfo { Symbol = this, FundingRate = FundingRate ?? default, NextFundingTime = NextFundingTime ?? default };
            ProgramCore.BusService.SendMessage(this, typeof(IFundingInfoListener), fundingInfo, GetHashCode(), GuidUtility.GenerateNotCryptoQualityGuid());
        }

        public void OnTickUpdate(Tick tick)
        {
            // Touching PriceLevels and Drawings here creates both storages on the first tick,
            // which attaches their sync handlers.
            LastTick = tick;
            PriceLevels.ApplyNewTickAsync(tick);
            Drawings.ApplyNewTickAsync(tick);
            ProgramCore.BusService.SendTick(this, typeof(ITickListener), tick, GetHashCode());
        }

        /// <summary>
        /// Uses the fields, not the properties, so disposal never creates a storage. Handlers are
        /// detached before the price-level storage is disposed, so nothing raised during disposal
        /// reaches this symbol.
        /// </summary>
        public void Dispose()
        {
            if (m_Disposed) return;

            if (m_PriceLevels != null)
            {
                m_PriceLevels.OnLevelChanged -= SyncPriceLevelAndDrawing;
                m_PriceLevels.OnLevelAdded -= HandleLevelAdded;
                m_PriceLevels.OnLevelsRemoved -= HandleLevelsRemoved;
                m_PriceLevels.Dispose();
            }

            if (m_Drawings != null)
            {
                m_Drawings.OnDrawingObjectAdded -= HandleDrawingAdded;
                m_Drawings.OnDrawingObjectsRemoved -= HandleDrawingObjectsRemoved;
                m_Drawings.OnDrawingObjectChanged -= HandleDrawingObjectChanged;
            }
            
            m_OrderBook?.Dispose();
            
            m_Disposed = true;
        }

        public void SaveToDB(DbContext context)
        {
            throw new NotSupportedException("Saved in $ExchangeStorage.SaveChangesToDB");
        }

        /// <summary>
        /// m_Saving stays set during the load, so levels and drawings added by the load are not
        /// mirrored into each other. Only storages whose flags are set are touched. Drawings are
        /// pruned right after they load, when the price levels are already present.
        /// </summary>
        public void LoadFromDB(DbContext context)
        {
            try
            {
                m_Saving = true;
                
                InitStorageFlags();
                
                if (m_storageFlags.HasFlag(SymbolStorageFlags.PriceLevels)) PriceLevels.LoadFromDB(context);
                if (m_storageFlags.HasFlag(SymbolStorageFlags.Drawings))
                {
                    Drawings.LoadFromDB(context);

                    PruneOrphanedTradingViewLevels();
                }
                if (m_storageFlags.HasFlag(SymbolStorageFlags.VDrawings)) VDrawings.LoadFromDB(context);
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                m_Saving = false;

                if (context is ExchangeDBContext)
                {
                    WasLoaded = true; 
                    if (m_PriceLevels != null)
                    {
                        m_PriceLevels.IsLoaded = true;
                    }
                }
            }
        }

        public bool Equal(AssetType assetType)
        {
            return SymbolUtility.AssetTypeEqual(Type, assetType);
        }

        /// <summary>
        /// Truncates toward zero to a whole multiple of StepSize: 1.2345 with step 0.01 gives
        /// 123.45, then 123, then 1.23, and -1.237 gives -1.23. A zero StepSize throws
        /// DivideByZeroException.
        /// </summary>
        public decimal AdjustQuantityByStepSize(decimal quantity)
        {
            return (long)(quantity / StepSize) * StepSize;
        }

        public object GetIconPath()
        {
            return GetIconPath(Type);
        }

        public async Task<IEnumerable<Tick>> RequestTicks(CancellationToken? cancellationToken)
        {
            return await Owner.RequestTicks(this, cancellationToken).ConfigureAwait(false);
        }

        public DateTime? GetListingDateTime()
        {
            // 0 and long.MaxValue both mean no listing time; any other value is read with
            // DateTime.FromBinary and converted to the configured time zone.
            if (ListingTime is 0 or long.MaxValue) return null;

            return DateTimeUtility.ConvertToUTCTimeZone(DateTime.FromBinary(ListingTime), ProgramCore.ConfigManager.General.TimeZone);
        }

        private void SendMarkPriceUpdate()
        {
            var markPriceInfo = new MarkPriceInfo { Symbol = this, MarkPrice = MarkPrice };
            ProgramCore.BusService.SendMessage(this, typeof(IMarkPriceListener), markPriceInfo, GetHashCode(), GuidUtility.GenerateNotCryptoQualityGuid());
        }
        
        /// <summary>
        /// First, when the removal did not come from this symbol and no sync is in progress, a
        /// TradingView signal level linked to a removed drawing is removed as well; this runs even
        /// with level translation off. Then, with translation on and levels loaded, every user
        /// level (not Chart, Signal or Auto) at the price of a removed level drawing is removed on
        /// the UI thread. Because the match is by price, all such levels at that price go.
        /// </summary>
        private void HandleDrawingObjectsRemoved(object? sender, DrawingObjectsRemovedEventArgs args)
        {
            if (!ReferenceEquals(args.Source, this) && !m_Saving)
            {
                foreach (var drawing in args.RemovedDrawings)
                {
                    var linked = TradingViewSignalLevels.Find(this, drawing.ID);
                    if (linked != null)
                    {
                        PriceLevels.Remove(new[] { linked }, notifyDatabase: false);
                    }
                }
            }

            if (!ProgramCore.ConfigManager.Chart.LevelTranslation || !PriceLevels.IsLoaded) return;

            if (ReferenceEquals(args.Source, this) || m_Saving) return;

            // Invoke blocks the calling thread until the removal has run on the UI thread.
            Dispatcher.UIThread.Invoke(() =>
            {
                lock (m_SymbolEventLocker)
                {
                    try
                    {
                        m_Saving = true;

                        var priceLevels = args.RemovedDrawings
                            .Where(drawing => drawing.IsLevel && drawing.PriceLong > 0L)
                            .Select(drawing => drawing.PriceLong)
                            .Distinct()
                            .ToArray();

                        var levels = PriceLevels.Where(level => level.Source != PriceLevelSourceType.Chart &&
                                                                level.Type is not (PriceLevelType.Signal or PriceLevelType.Auto) &&
                                                                priceLevels.Contains(level.PriceLong)).ToArray();

                        PriceLevels.Remove(levels, notifyDatabase: false);
                    }
                    catch (Exception e)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
                    }
                    finally
                    {
                        m_Saving = false;
                    }
                }
            });
        }

        /// <summary>
        /// With translation on, a level drawing added by someone other than this symbol becomes a
        /// price level via TradingViewSignalLevels.FromDrawing. The level is added without database
        /// notice or broadcast, and m_Saving keeps HandleLevelAdded from drawing it back.
        /// </summary>
        private void HandleDrawingAdded(object? sender, DrawingObjectsAddedEventArgs args)
        {
            if (!ProgramCore.ConfigManager.Chart.LevelTranslation || !PriceLevels.IsLoaded) return;

            if (ReferenceEquals(args.Source, this) || m_Saving) return;

            if (args.AddedDrawing.IsLevel is false) return;

            Dispatcher.UIThread.Invoke(() =>
            {
                lock (m_SymbolEventLocker)
                {
                    // A drawing with no price (PriceLong 0) is not turned into a level.
                    if (args.AddedDrawing.PriceLong == 0) return;

                    m_Saving = true;

                    try
                    {
                        PriceLevels.Add(TradingViewSignalLevels.FromDrawing(this, args.AddedDrawing), notifyDatabase: false, broadcast: false);
                    }
                    catch (Exception e)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
                    }
                    finally
                    {
                        m_Saving = false;
                    }
                }
            });
        }

        /// <summary>
        /// A drawing linked to a TradingView signal level updates that level's price and style
        /// whatever the translation setting, and the method returns there. Otherwise, with
        /// translation on, every user level at the drawing's previous price moves to the new price
        /// and takes its style. Unlike the add and remove handlers, this runs on the calling
        /// thread.
        /// </summary>
        private void HandleDrawingObjectChanged(object? sender, DrawingObjectsChangedEventArgs args)
        {
            var linked = TradingViewSignalLevels.Find(this, args.NewValue.ID);
            if (linked != null && !ReferenceEquals(args.Source, this) && !m_Saving)
            {
                m_Saving = true;
                try
                {
                    PriceLevels.ChangePrice(linked, args.NewValue.PriceLong);
                    linked.Update(color: args.NewValue.Color, style: args.NewValue.DashStyle, thick: args.NewValue.Thick);

                    if (string.Equals(args.NewValue.ToolName, "horizontal_ray", StringComparison.Ordinal)
                        && args.NewValue.Points.Count > 0)
                    {
                        // Drawing points hold times in seconds, as built with ConvertToSeconds
                        // elsewhere here, and the factor of 1000 gives the level a millisecond
                        // TimePoint.
                        linked.TimePoint = args.NewValue.Points[0].Time * 1000L;
                    }
                }
                finally
                {
                    m_Saving = false;
                }

                return;
            }

            if (!ProgramCore.ConfigManager.Chart.LevelTranslation || !PriceLevels.IsLoaded ||
                ReferenceEquals(args.Source, this) || m_Saving || !args.NewValue.IsLevel) return;

            lock (m_SymbolEventLocker)
            {
                m_Saving = true;

                try
                {
                    foreach (var level in PriceLevels)
                    {
                        if (level.Source == PriceLevelSourceType.Chart ||
                            level.Type is PriceLevelType.Signal or PriceLevelType.Auto) continue;

                        if (level.PriceLong == args.PreviousValue.PriceLong)
                        {
                            PriceLevels.ChangePrice(level, args.NewValue.PriceLong);
                            // Color is assigned only when the drawing's color differs from what
                            // the level shows.
                            if (!args.NewValue.Color.Equals(level.VisibleColor)) level.Color = args.NewValue.Color;
                            level.Thick = args.NewValue.Thick;
                            level.DashStyle = args.NewValue.DashStyle;
                        }
                    }
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
                }
                finally
                {
                    m_Saving = false;
                }
            }
        }

        /// <summary>
        /// A removed Chart-source level always takes its drawing (matched by ID) with it. With
        /// translation on, level drawings at the prices of removed user levels are removed too.
        /// Passing this as the source makes the drawing handlers ignore these removals.
        /// </summary>
        private void HandleLevelsRemoved(object? sender, PriceLevelsEventArgs e)
        {
            foreach (var level in e.Levels)
            {
                if (level.Source == PriceLevelSourceType.Chart) Drawings.RemoveByID(level.ID, this);
            }

            if (!ProgramCore.ConfigManager.Chart.LevelTranslation || !PriceLevels.IsLoaded) return;

            if (m_Saving) return;

            lock (m_SymbolEventLocker)
            {
                m_Saving = true;
                
                try
                {
                    var priceLevels = e.Levels.Where(level => level.Source != PriceLevelSourceType.Chart &&
                                                              level.Type is not PriceLevelType.Auto &&
                                              level.Type is not PriceLevelType.Signal).Select(level => level.PriceLong).Distinct().ToArray();

                    foreach (var drawing in Drawings.Where(drawing => drawing.IsLevel && priceLevels.Contains(drawing.PriceLong)).ToArray())
                    {
                        Drawings.Remove(drawing, this);
                    }
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
                }
                finally
                {
                    m_Saving = false;
                }
            }
        }

        /// <summary>
        /// Draws a new user level as a one-point horizontal line at the level's price and the
        /// current time. The properties use the key names and numbers that the drawing properties
        /// carry: style Solid maps to 0, Dash to 2 and any other to 1. The same mapping is repeated
        /// in SyncPriceLevelAndDrawing and RestoreDrawingForSimpleLevel and has to stay identical
        /// in all three.
        /// </summary>
        private void HandleLevelAdded(object? sender, PriceLevelEventArgs e)
        {
            if (e.Level.Source == PriceLevelSourceType.Chart) return;
            
            if (!ProgramCore.ConfigManager.Chart.LevelTranslation || !PriceLevels.IsLoaded) return;

            if (m_Saving) return;
            
            if (e.Level.Type is PriceLevelType.Auto or PriceLevelType.Signal) return;

            lock (m_SymbolEventLocker)
            {
                m_Saving = true;
                try
                {
                    var points = new List<DrawingPoint> { new(e.Level.Price, DateTimeUtility.ConvertToSeconds(DateTime.UtcNow)!.Value) };
                    var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "linecolor", ColorsUtility.ToWebHEX(e.Level.VisibleColor) },
                        { "linewidth", e.Level.Thick },
                        { "linestyle", e.Level.DashStyle == DashStyle.Solid ? 0 : e.Level.DashStyle == DashStyle.Dash ? 2 : 1 }
                    };

                    Drawings.Add(new DrawingObject(e.Level.Price, e.Level.VisibleColor, e.Level.Thick, e.Level.TickSize, e.Level.DashStyle, points, properties), this);
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
                }
                finally
                {
                    m_Saving = false;
                }
            }
        }
        
        /// <summary>
        /// A Chart-source level keeps its drawing (found by the level's ID) in step: it is removed
        /// when the level is no longer Simple, otherwise it is rewritten from
        /// TradingViewSignalLevels.ToProperties. For user levels with translation on, a Type change
        /// goes to SyncConvertedDrawingVisibility, and a level whose restore is queued is ignored.
        /// Only changes with an empty name or to Color, Thick or DashStyle move on to redraw.
        /// </summary>
        private void SyncPriceLevelAndDrawing(object? sender, PriceLevelsChangedEventArgs args)
        {
            if (args.ChangedLevel.Source == PriceLevelSourceType.Chart)
            {
                var drawing = Drawings.GetDrawing(args.ChangedLevel.ID.ToString());
                
                if (drawing != null && !m_Saving)
                {
                    if (args.ChangedLevel.Type != PriceLevelType.Simple)
                    {
                        Drawings.Remove(drawing, this);
                        return;
                    }

                    var properties = TradingViewSignalLevels.ToProperties(args.ChangedLevel);
                    
                    Drawings.Update(drawing.ID, properties.ToolName, properties.Points, args.ChangedLevel.Color, args.ChangedLevel.Thick, args.ChangedLevel.DashStyle, properties.Properties, properties.JSON, this);
                }

                return;
            }

            if (!ProgramCore.ConfigManager.Chart.LevelTranslation || !PriceLevels.IsLoaded) return;

            if (string.Equals(args.Name, "Type", StringComparison.Ordinal))
            {
                SyncConvertedDrawingVisibility(args.ChangedLevel);
                return;
            }

            using (m_SymbolEventLocker.EnterScope())
            {
                if (m_UnprocessedLevelSignals.Contains(args.ChangedLevel.ID)) return;   
            }

            if (!string.IsNullOrWhiteSpace(args.Name) && args.Name is not ("Color" or "Thick" or "DashStyle")) return;

            if (m_Saving) return;

            if (args.ChangedLevel.Type is PriceLevelType.Signal or PriceLevelType.Auto) return;

            using (m_SymbolEventLocker.EnterScope())
            {
                // Drawings are looked up at the level's previous price, or at its current price
                // when no old price is given.
                var oldLevelPrice = args.OldPrice ?? args.ChangedLevel.PriceLong;
                m_Saving = true;
                try
                {
                    var drawings = Drawings.Where(drawing => drawing.IsLevel && drawing.PriceLong == oldLevelPrice).ToList();

                    if (drawings.Count > 1)
                    {
                        // When several level drawings share the old price and the price moved,
                        // only those matching the level's style are kept; a null OldPrice counts
                        // as moved.
                        if (args.OldPrice != args.ChangedLevel.PriceLong)
                        {
                            drawings = drawings.Where(drawing => drawing.Color == args.ChangedLevel.VisibleColor && drawing.DashStyle == args.ChangedLevel.DashStyle && drawing.Thick == args.ChangedLevel.Thick).ToList();
                        }
                    }

                    // With exactly one match the drawing is updated in place and keeps the time of
                    // its first point.
                    if (drawings.Count == 1)
                    {
                        foreach (var drawing in drawings)
                        {
                            var points = new List<DrawingPoint>();
                            points.Add(new DrawingPoint(args.ChangedLevel.Price, drawing.Points.Count > 0 ? drawing.Points[0].Time : DateTimeUtility.ConvertToSeconds(DateTime.UtcNow)!.Value));
                            var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                            {
                                { "linecolor", ColorsUtility.ToWebHEX(args.ChangedLevel.VisibleColor) },
                                { "linewidth", args.ChangedLevel.Thick },
                                { "linestyle", args.ChangedLevel.DashStyle == DashStyle.Solid ? 0 : args.ChangedLevel.DashStyle == DashStyle.Dash ? 2 : 1 }
                            };

                            Drawings.Update(drawing.ID, drawing.ToolName, points, args.ChangedLevel.VisibleColor, args.ChangedLevel.Thick, args.ChangedLevel.DashStyle, properties, string.Empty, this);
                            break;
                        }

                        m_Saving = false;
                        return;
                    }

                    // With no single match, level drawings that no longer have a level at their
                    // price are deleted first, and then a new drawing is added for this level.
                    var missingIDs = new List<Guid>();

                    foreach (var drawing in Drawings)
                    {
                        if (drawing.IsLevel && !PriceLevels.Any(x => x.PriceLong == drawing.PriceLong))
                            missingIDs.Add(drawing.ID);
                    }

                    foreach (var deleteID in missingIDs)
                    {
                        Drawings.RemoveByID(deleteID, this);
                    }

                    var newPoints = new List<DrawingPoint>();
                    newPoints.Add(new DrawingPoint(args.ChangedLevel.Price, DateTimeUtility.ConvertToSeconds(DateTime.UtcNow)!.Value));
                    var newProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "linecolor", ColorsUtility.ToWebHEX(args.ChangedLevel.VisibleColor) },
                        { "linewidth", args.ChangedLevel.Thick },
                        { "linestyle", args.ChangedLevel.DashStyle == DashStyle.Solid ? 0 : args.ChangedLevel.DashStyle == DashStyle.Dash ? 2 : 1 }
                    };

                    Drawings.Add(new DrawingObject(args.ChangedLevel.Price, args.ChangedLevel.VisibleColor, args.ChangedLevel.Thick, args.ChangedLevel.TickSize, args.ChangedLevel.DashStyle, newPoints, newProperties), this);
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
                }
                finally
                {
                    m_Saving = false;
                }
            }
        }
        
        /// <summary>
        /// Called when a level's Type changes. A level that is no longer Simple loses its drawings
        /// at its price. A Simple level with no drawing gets one restore queued on the UI thread,
        /// and HashSet.Add returning false keeps a second restore from being queued for the same
        /// ID.
        /// </summary>
        private void SyncConvertedDrawingVisibility(PriceLevel priceLevel)
        {
            if (m_Saving) return;

            using (m_SymbolEventLocker.EnterScope())
            {
                m_Saving = true;

                try
                {
                    var drawings = Drawings.Where(drawing => drawing.IsLevel &&
                                                             drawing.PriceLong == priceLevel.PriceLong)
                        .ToArray();

                    if (priceLevel.Type != PriceLevelType.Simple)
                    {
                        foreach (var drawing in drawings) Drawings.Remove(drawing, this);
                    }
                    else if (drawings.Length == 0 && m_UnprocessedLevelSignals.Add(priceLevel.ID))
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            RestoreDrawingForSimpleLevel(priceLevel);

                            // The ID is cleared in a later Background-priority post, which runs
                            // after normal-priority work already queued, so level changes raised
                            // by the restore are still skipped.
                            Dispatcher.UIThread.Post(() =>
                            {
                                using (m_SymbolEventLocker.EnterScope())
                                {
                                    m_UnprocessedLevelSignals.Remove(priceLevel.ID);
                                }
                            }, DispatcherPriority.Background);
                        });
                    }
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
                }
                finally
                {
                    m_Saving = false;
                }
            }
        }
        
        /// <summary>
        /// Prunes drawings against levels, then recreates a drawing for every non-Chart level;
        /// RestoreDrawingForSimpleLevel skips those that are not Simple or already drawn.
        /// </summary>
        internal void RestoreTranslation()
        {
            if (!PriceLevels.IsLoaded) return;

            using (m_SymbolEventLocker.EnterScope())
            {
                PruneOrphanedTradingViewLevels();
                var levels = PriceLevels.ToArray();
                foreach (var priceLevel in levels.Where(priceLevel => priceLevel.Source != PriceLevelSourceType.Chart)) RestoreDrawingForSimpleLevel(priceLevel);
            }
        }

        /// <summary>
        /// An unactivated Signal drawing with no linked level is turned into a level, and when the
        /// storage holds that new instance under its ID, a remove message is sent and the drawing
        /// deleted. A level drawing with no linked level is either deleted, when it has no JSON
        /// properties, is not a horizontal_ray and has no translated level, or is turned into a
        /// level that replaces its translated level.
        /// </summary>
        private void PruneOrphanedTradingViewLevels()
        {
            using (m_SymbolEventLocker.EnterScope())
            {
                foreach (var drawing in Drawings.ToArray())
                {
                    if (drawing.Type == PriceLevelType.Signal && !drawing.IsActivated &&
                        TradingViewSignalLevels.Find(this, drawing.ID) == null)
                    {
                        var level = TradingViewSignalLevels.FromDrawing(this, drawing);
                        PriceLevels.Add(level, notifyDatabase: false, broadcast: false);

                        // The indexer check confirms that the new instance is the one stored under
                        // its ID; if another instance is stored there, nothing further is done.
                        if (ReferenceEquals(PriceLevels[level.ID], level))
                        {
                            ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, this, drawing));
                            Drawings.Remove(drawing, this);
                        }
                    }
                    else if (drawing.IsLevel && TradingViewSignalLevels.Find(this, drawing.ID) == null)
                    {
                        var linked = TradingViewSignalLevels.FindTranslatedLevel(this, drawing);

                        if (string.IsNullOrEmpty(drawing.PropertiesJSON) &&
                            !string.Equals(drawing.ToolName, "horizontal_ray", StringComparison.Ordinal))
                        {
                            if (linked == null) Drawings.Remove(drawing, this);
                            continue;
                        }

                        var translated = TradingViewSignalLevels.FromDrawing(this, drawing);
                        PriceLevels.Add(translated, notifyDatabase: false, broadcast: false);

                        if (linked != null && ReferenceEquals(PriceLevels[translated.ID], translated))
                        {
                            PriceLevels.Remove(new[] { linked }, notifyDatabase: false);
                        }
                    }
                }
            }
        }

        private void RestoreDrawingForSimpleLevel(PriceLevel priceLevel)
        {
            using (m_SymbolEventLocker.EnterScope())
            {
                try
                {
                    // Nothing is drawn when the level is no longer Simple, is not the instance
                    // stored under its ID, or already has a level drawing at its price.
                    if (priceLevel.Type != PriceLevelType.Simple || !ReferenceEquals(PriceLevels[priceLevel.ID], priceLevel) || Drawings.Any(drawing => drawing.IsLevel && drawing.PriceLong == priceLevel.PriceLong)) return;

                    var points = new List<DrawingPoint>();
                    points.Add(new DrawingPoint(priceLevel.Price, DateTimeUtility.ConvertToSeconds(DateTime.UtcNow)!.Value));
                    var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "linecolor", ColorsUtility.ToWebHEX(priceLevel.VisibleColor) },
                        { "linewidth", priceLevel.Thick },
                        { "linestyle", priceLevel.DashStyle == DashStyle.Solid ? 0 : priceLevel.DashStyle == DashStyle.Dash ? 2 : 1 }
                    };

                    Drawings.Add(new DrawingObject(priceLevel.Price, priceLevel.VisibleColor, priceLevel.Thick, priceLevel.TickSize, priceLevel.DashStyle, points, properties), this);
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
                }
            }
        }

        /// <summary>
        /// Builds a group name only for symbols quoted in the owner's DefaultAsset. An entry for
        /// the Title in the exchange's GroupSymbolsExceptions wins. Otherwise any prefix up to the
        /// first ':' is dropped (no ':' gives IndexOf -1, so the start index is 0 and the whole
        /// string is kept). A base that has a digit before its first letter loses all digits and
        /// hyphens: "1000PEPE" gives "PEPE", "BTC2" stays "BTC2", and an all-digit base such as
        /// "1000" is kept as it is.
        /// </summary>
        private void GenerateGroupName()
        {
            if (string.IsNullOrWhiteSpace(QuoteAsset) || string.IsNullOrWhiteSpace(BaseAsset)) return;
            if (m_Owner == null || !QuoteAsset.Equals(m_Owner.DefaultAsset, StringComparison.OrdinalIgnoreCase)) return;
            
            if (TradingCore.ExchangeStorage[Exchange].GroupSymbolsExceptions.TryGetValue(Title, out var name))
            {
                GroupName = name;
                return;
            }
            
            var baseAsset = BaseAsset[(BaseAsset.IndexOf(':', StringComparison.Ordinal) + 1) ..];

            var hasDigit = false;
            foreach (var ch in baseAsset)
            {
                if (char.IsDigit(ch)) { hasDigit = true; break; }
                if (char.IsLetter(ch)) { break; }
            }

            if (!hasDigit)
            {
                GroupName = baseAsset;
                return;
            }

            var matchedGroupName = Regex.Replace(baseAsset, @"[\d-]", string.Empty);

            GroupName = string.IsNullOrWhiteSpace(matchedGroupName) ? baseAsset : matchedGroupName;
        }

        /// <summary>
        /// The first check avoids the lock once the book exists; the second, under the lock, stops
        /// two threads from both creating one.
        /// </summary>
        private void InitOrderBook()
        {
            if (m_OrderBook != null) return;
            using (m_Locker.EnterScope())
            {
                if (m_OrderBook != null) return;
                m_OrderBook = Owner.CreateOrderBook(this);
            }
        }
        
        private void InitKlineStorage()
        {
            if (m_Klines != null) return;
            using (m_Locker.EnterScope())
            {
                if (m_Klines != null) return;
                m_Klines = new KlineStorage(this);
            }
        }
        
        /// <summary>
        /// A symbol loaded before this storage existed passes its loaded state on here, since the
        /// translation handlers test IsLoaded. The handlers are attached inside the lock, so they
        /// are attached exactly once.
        /// </summary>
        private void InitPriceLevelStorage()
        {
            if (m_PriceLevels != null) return;
            using (m_Locker.EnterScope())
            {
                if (m_PriceLevels != null) return;
                m_PriceLevels = new PriceLevelsStorage(this);

                if (WasLoaded)
                {
                    m_PriceLevels.IsLoaded = true;
                }

                m_PriceLevels.OnLevelChanged += SyncPriceLevelAndDrawing;
                m_PriceLevels.OnLevelAdded += HandleLevelAdded;
                m_PriceLevels.OnLevelsRemoved += HandleLevelsRemoved;
            }
        }
        
        private void InitDrawingStorage()
        {
            if (m_Drawings != null) return;
            using (m_Locker.EnterScope())
            {
                if (m_Drawings != null) return;
                m_Drawings = new ChartDrawingsStorage(this);
                m_Drawings.OnDrawingObjectAdded += HandleDrawingAdded;
                m_Drawings.OnDrawingObjectsRemoved += HandleDrawingObjectsRemoved;
                m_Drawings.OnDrawingObjectChanged += HandleDrawingObjectChanged;
            }
        }
        
        private void InitVDrawingStorage()
        {
            if (m_VDrawings != null) return;
            using (m_Locker.EnterScope())
            {
                if (m_VDrawings != null) return;
                m_VDrawings = new VChartDrawingsStorage(this);
            }
        }

        /// <summary>
        /// The symbol's hash is its owner ID in the exchange storage's sets; a null set counts as
        /// not containing it. The flags are fixed after the first call.
        /// </summary>
        private void InitStorageFlags()
        {
            if (m_StoragesFlagsInitialized) return;
            
            using (m_Locker.EnterScope())
            {
                if (m_StoragesFlagsInitialized) return;

                var ID = GetHashCode();
                var flags = SymbolStorageFlags.None;
                if (TradingCore.ExchangeStorage.PriceLevelOwnerIds?.Contains(ID) ?? false)
                    flags |= SymbolStorageFlags.PriceLevels;
                if (TradingCore.ExchangeStorage.DrawingOwnerIds?.Contains(ID) ?? false) 
                    flags |= SymbolStorageFlags.Drawings;
                if (TradingCore.ExchangeStorage.VDrawingOwnerIds?.Contains(ID) ?? false) 
                    flags |= SymbolStorageFlags.VDrawings;

                m_storageFlags = flags;
                m_StoragesFlagsInitialized = true;
            }
        }
        
        /// <summary>
        /// Marks the symbol as loaded without a database load, so translation handlers start
        /// working.
        /// </summary>
        internal void RefreshForListing()
        {
            WasLoaded = true;
            if (m_PriceLevels != null)
            {
                m_PriceLevels.IsLoaded = true;
            }
        }
        
        /// <summary>
        /// Only storages that already exist are resubscribed; none are created here.
        /// </summary>
        internal void RestoreSubscriptions()
        {
            m_PriceLevels?.Subscribe();
            m_Drawings?.Subscribe();
        }

        /// <summary>
        /// BinanceAlphaSpotOrderBook and KucoinOrderBook may reject a snapshot, in which case it is
        /// neither applied nor published, and snapshotGeneration is passed only to the Kucoin book.
        /// Other books apply it through ForceUpdate. Unlike ApplyOrderBookUpdate, an accepted
        /// snapshot is published for every exchange, including Kucoin.
        /// </summary>
        internal bool TryForceOrderBookUpdate(OrderBookUpdate orderBook, long? snapshotGeneration = null)
        {
            if (OrderBook is BinanceAlphaSpotOrderBook binanceAlphaOrderBook)
            {
                if (!binanceAlphaOrderBook.TryInstallSnapshot(orderBook))
                    return false;
            }
            else if (OrderBook is KucoinOrderBook kucoinOrderBook)
            {
                if (!kucoinOrderBook.TryInstallSnapshot(orderBook, snapshotGeneration))
                    return false;
            }
            else
            {
                OrderBook.ForceUpdate(orderBook);
            }

            PublishOrderBookUpdate(orderBook);
            return true;
        }

        internal void PublishOrderBookUpdate(OrderBookUpdate orderBook)
        {
            // Subscribers are addressed by this symbol's stable hash, the same key used by every
            // other bus message here.
            ProgramCore.BusService.SendMessage(this, typeof(IOrderBookListener), orderBook, GetHashCode(), GuidUtility.GenerateNotCryptoQualityGuid());
        }
    }
}
