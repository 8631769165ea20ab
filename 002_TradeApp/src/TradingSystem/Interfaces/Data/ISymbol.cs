using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.Core.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    /// <summary>
    /// Tradable instrument on one exchange. It converts between real values and the scaled long
    /// values used by order books, ticks and positions, and it owns the symbol's order book and
    /// candle storage.
    /// </summary>
    interface ISymbol : IEquatable<ISymbol>, IBusSender, IDisposable, IMappable<ISymbol>, IDBData
    {
        #region Events

        // Define the delegate for KlineReceived event
        delegate void KlineReceivedEventHandler(IKline kline);

        // Define the delegate for OrderBookReceived event
        delegate void OrderBookReceivedEventHandler(IOrderBookUpdate orderBook);

        // Define the delegate for TickerReceived event
        delegate void TickerReceivedEventHandler(ITicker ticker);

        // Define the delegate for TradeReceived event
        delegate void TradeReceivedEventHandler(ITick tick);

        #endregion

        IMarketDataProvider Owner { get; }

        HashSet<OrderType> AllowedOrderTypes { get; }

        string Name { get; }

        string Title { get; }

        ExchangeType Exchange { get; }

        long ListingTime { get; set; }

        SymbolType Type { get; }

        /// <summary>
        /// Server hash code for a symbol. Needs to determine previous symbols update time if they exists.
        /// </summary>
        int ServerHashCode { get; set; }

        /// <summary>
        /// Exchange trading status. IsActive is read-only and separate from it.
        /// </summary>
        TradeStatus Status { get; set; }

        /// <summary>
        /// Specifies if the symbol is Inverse (coin-margined) or Linear (USD-margined) 
        /// </summary>
        ContractType ContractType { get; set; }


        bool IsActive { get; }

        string BaseAsset { get; set; }

        string QuoteAsset { get; set; }

        string GroupName { get; }

        /// <summary>
        /// No realprice. Only for internal usage.
        /// </summary>
        long MinPrice { get; set; }

        /// <summary>
        /// No realprice. Only for internal usage.
        /// </summary>
        long MaxPrice { get; set; }

        decimal TickSize { get; set; }

        string TickSizeFormat { get; }

        string TickSizeFormatSeparated { get; }

        /// <summary>
        /// Minimal quantity (LOT_SIZE/minQty).
        /// </summary>
        decimal MinQuantity { get; set; }

        /// <summary>
        /// Min quote quantity (MIN_NOTIONAL/minNotional).
        /// </summary>
        decimal? MinQuoteQuantity { get; set; }

        /// <summary>
        /// Maximal quantity (LOT_SIZE/maxQty).
        /// </summary>
        decimal MaxQuantity { get; set; }

        /// <summary>
        /// Equivalent to the LOT_SIZE/stepSize parameter.
        /// </summary>
        decimal StepSize { get; set; }

        /// <summary>
        /// Market maximal quantity.
        /// </summary>
        decimal MarketMaxQuantity { get; set; }

        string StepSizeFormat { get; }

        string StepSizeFormatSeparated { get; }

        /// <summary>
        /// Multipliers for upward and downward price moves, kept per symbol.
        /// </summary>
        decimal MultiplierUp { get; set; }

        decimal MultiplierDown { get; set; }

        long MinNotional { get; set; }

        /// <summary>
        /// Decimal places of the step, tick and money sizes, used when scaling to and from longs
        /// and when formatting.
        /// </summary>
        byte StepSizeCount { get; }

        byte TickSizeCount { get; }
        byte MoneySizeCount { get; }

        decimal MinLeverage { get; }

        decimal MaxLeverage { get; set; }

        decimal LeverageStep { get; }

        decimal TakerFeeRate { get; }

        /// <summary>
        /// Related symbol (for futures). 
        /// </summary>
        ISymbol RelatedSymbol { get; set; }

        /// <summary>
        /// Order book owned by the symbol and supplied through Initialize.
        /// </summary>
        IOrderBook OrderBook { get; }

        IKlineStorage Klines { get; }

        ITicker LastTicker { get; }

        ITick LastTick { get; }

        decimal? ContractValue { get; set; }

        PriceLevelsStorage PriceLevels { get; set; }

        ChartDrawingsStorage Drawings { get; set; }

        bool WasLoaded { get; set; }


        /// <summary>
        /// Combined market data updating (subscribing or unsubscribing on multiple market methods).
        /// </summary>
        /// <param name="subscriptionParams">Parameters for combined market method subscription and/or order book snapshot's loading.</param>
        /// <returns>True when successfully did send a combined request or there is nothing update to send.</returns>
        Task<bool> CombinedSubscribeAsync(SubscriptionParams subscriptionParams);

        /// <summary>
        /// Combined unsubscribing  from multiple market methods.
        /// </summary>
        /// <param name="subscriptionParams">Parameters for combined market method unsubscription.</param>
        /// <returns>True when successfully did send a combined request or there is nothing update to send.</returns>
        Task<bool> CombinedUnsubscribeAsync(SubscriptionParams subscriptionParams);

        /// <summary>
        /// Separated loading a current depth (order book) snapshot by API.
        /// </summary>
        /// <returns>True when successfuly did send a API request to load a snapshot.</returns>
        Task<bool> RequestOrderbookSnapshot();

        /// <summary>
        /// Separated loading a current klines by API.
        /// </summary>
        /// <returns>True when successfuly did send a API request to load klines.</returns>
        Task<IKlineData> RequestKlines(KlineIntervalType intervalType);

        /// <summary>
        /// Loads candles for an explicit range in Unix timestamps, unlike the overload that loads
        /// only the current candles.
        /// </summary>
        Task<IKlineData> RequestKlines(KlineIntervalType intervalType, long start, long end);

        /// <summary>
        /// Applies an order book update through the forced path, unlike OnOrderBookUpdate.
        /// </summary>
        void OnForceOrderBookUpdate(IOrderBookUpdate orderBook);

        /// <summary>
        /// Executes when recieving a new data event from a market WS for a depth snapshot.
        /// </summary>
        /// <param name="orderBook">Recieved order book snapshot.</param>
        void OnOrderBookUpdate(IOrderBookUpdate orderBook);


        void OnTickersUpdate(ITicker ticker);

        void OnFundingInfoUpdate(decimal? fundingRate, long? nextFundingTime);

        /// <summary>
        /// Executes when recieving a new data event from a market WS for a trade tick.
        /// </summary>
        /// <param name="tick">Recieved trade tick.</param>
        void OnTickUpdate(ITick tick);

        /// <summary>
        /// Must be called before market data arrives, so the owner and order book are set first.
        /// </summary>
        void Initialize(IMarketDataProvider owner, IOrderBook orderBook);

        #region Cases

        /// <summary>
        /// Redeclared so that hashing stays consistent with the IEquatable equality.
        /// </summary>
        int GetHashCode();

        /// <summary>
        /// Converts a price to a long (PERCENT).
        /// </summary>
        long GetLongPrice(decimal price);

        /// <summary>
        /// Calculates quantity in lots using a price in USD
        /// </summary>
        /// <param name="priceInUSD">Price in USD</param>
        /// <returns>Quantity in lots</returns>
        decimal GetLotsFromUSD(decimal priceInUSD);

        /// <summary>
        /// Converts a quantity to a long (PERCENT).
        /// </summary>
        long GetLongQuantity(decimal quantity);

        /// <summary>
        /// Converts quantityUSD to long.
        /// </summary>
        long GetLongMoney(decimal quantityUSD);

        /// <summary>
        /// Money amount from a scaled quantity and a scaled price, without converting either to
        /// decimal first.
        /// </summary>
        long GetLongMoney(long quantity, long price);

        /// <summary>
        /// Gets current price of the symbol.
        /// </summary>
        decimal GetRealPrice(long price);

        /// <summary>
        /// Gets current quantity of the symbol.
        /// </summary>
        decimal GetRealQuantity(long quantity);

        /// <summary>
        /// Converts a money amount (in quote currency) from long to current money.
        /// </summary>
        decimal GetRealMoney(long money);

        bool Equal(AssetType assetType);

        /// <summary>
        /// Rounds a quantity to the symbol's lot step.
        /// </summary>
        decimal AdjustQuantityByStepSize(decimal quantity);

        object GetIconPath();

        Task<IEnumerable<ITick>> RequestTicks();

        DateTime? GetListingDateTime();

        /// <summary>
        /// Smoothed ping. IsPingWarmedUp tells whether enough samples have been taken for the value
        /// to be used.
        /// </summary>
        long SmoothedLatencyPing { get; set; }

        /// <summary>
        /// Tick used by the UI to refresh the ping
        /// </summary>
        long LastPingUIUpdate { get; set; }

        bool IsPingWarmedUp { get; set; }

        decimal? FundingRate { get; set; }
        long? FundingInterval { get; set; }
        long? NextFundingTime { get; set; }
        /// <summary>
        /// When false, candle storage is not saved to the cache for this symbol.
        /// </summary>
        bool CacheSavingEnabled { get; }

        /// <summary>
        /// A coefficient used to convert quantity to USD when calculating an order quantity or displaying it in quantity input fields. Set automatically during position restoring from DB using the entry price.
        /// </summary>
        decimal ConversionRate { get; set; }

        #endregion
    }
}
