using MessagePack;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.TradingSystem.Messages;
using TradeApp.Models.Notification;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading
{
    internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
    {
        #region Fields

        private static readonly ConcurrentDictionary<Symbol, BitgetRiskLimitCacheItem> RiskLimitBySymbol = new();
        private static readonly TimeSpan RiskLimitCacheTtl = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan LowPriorityLeveragePollingPeriod;
        private static readonly TimeSpan UserInvisibleLeveragePollingPeriod;

        private readonly Lock _leveragePollingStateLocker = null;
        private readonly Lock _adlRankUpdatingStateLocker = null;

        private Boolean _updateADLRanks = false;
        private CancellationTokenSource _assetsCancellationTokenSource = null;
        private volatile Boolean _userHasActiveSubscriptions = false;
        private volatile Boolean _wasDataSentSinceLastPolling = false;
        private CancellationTokenSource _leveragePollingCancellationTokenSource = null;
        private Task _leveragePollingProcess = null;
        private CancellationTokenSource _auxiliaryCancellationTokenSource = null;
        private CancellationTokenSource _adlRankUpdatingCancellationTokenSource = null;
        private Task _adlRankUpdatingProcess = null;
        private Int32 _isLowPriorityLeveragePolling = 0;
        private Int32 _hasUserActiveLeverageSubscriptions = 0;
        private ConcurrentDictionary<Symbol, Int32> _leveragesUpdateTargetSymbols = null;

        #endregion

        #region Properties

        public override SymbolType SymbolType => SymbolType.Future;
        protected override String PlaceOrderUrl => "/api/v2/mix/order/place-order";
        protected override String CancelOrderUrl => "/api/v2/mix/order/cancel-order";
        protected override String CancelOrdersUrl => "/api/v2/mix/order/batch-cancel-orders";
        protected override String CancelAllOrdersUrl => "/api/v2/mix/order/batch-cancel-orders";
        protected override String PlaceTriggerOrderUrl => "/api/v2/mix/order/place-plan-order";
        protected override String CancelTriggerOrderUrl => "/api/v2/mix/order/cancel-plan-order";
        protected override String CancelAllTriggerOrdersUrl => "/api/v2/mix/order/cancel-plan-order";
        protected override String PlaceSltpOrderUrl => "/api/v2/mix/order/place-tpsl-order";
        protected override String CancelSltpOrderUrl => "/api/v2/mix/order/cancel-plan-order";

        #endregion

        #region Constructors

        public BitgetFutureUserConnection(IExchangeUserConnection owner, HttpMessageHandler handler = null) : base(owner, handler)
        {
            _leveragePollingStateLocker = new();
            _adlRankUpdatingStateLocker = new();
            _leveragesUpdateTargetSymbols = new();
        }

        #endregion

        #region Methods

        #region Public methods

        public override async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, String senderID, Guid chainID)
        {
            if (modifiedOrders.Count > BitgetConsts.MaxBatchModifyOrdersCount)
            {
                Int32 batchCount = (modifiedOrders.Count + BitgetConsts.MaxBatchModifyOrdersCount - 1) / BitgetConsts.MaxBatchModifyOrdersCount;

                for (Int32 batchIndex = 0; batchIndex < batchCount; batchIndex++)
                {
                    Int32 startIndex = batchIndex * BitgetConsts.MaxBatchModifyOrdersCount;
                    Int32 endIndex = Math.Min(startIndex + BitgetConsts.MaxBatchModifyOrdersCount, modifiedOrders.Count);

                    await ModifyOrdersAsync(modifiedOrders.GetRange(startIndex, endIndex - startIndex), originalOrders.GetRange(startIndex, endIndex - startIndex), senderID, chainID);
                }
            }
            else
            {
                // ModifyOpenOrderAsync takes the order as asked for first, then the order it changes.
                for (var i = 0; i < modifiedOrders.Count; i++)
                    await ModifyOpenOrderAsync(senderID, modifiedOrders[i], originalOrders[i], null);
            }
        }

        public override Task<Boolean> UpdateAssetsAsync()
        {
            // Отменяем предыдущую задачу, если она существует
            if (_assetsCancellationTokenSource is not null)
            {
                _assetsCancellationTokenSource?.Cancel();
                _assetsCancellationTokenSource?.Dispose();
                _assetsCancellationTokenSource = null;
            }

            _assetsCancellationTokenSource = new CancellationTokenSource();

            CancellationToken cancellationToken = _assetsCancellationTokenSource.Token;

            // REST POLLING

            _ = RunBalanceSnapshot(cancellationToken);

            // REST POLLING

            return Task.FromResult(true);
        }

        public async override Task<Boolean> SetLeverageAsync(Symbol symbol, Object leverage, CancellationTokenSource cancellationTokenSource = null)
        {
            await RestService.SendSignedAsync<BitgetRestResponse>("/api/v2/mix/account/set-leverage", HttpMethod.Post, SyncDateTime, 45000, cancellationTokenSource?.Token ?? CancellationToken.None, content: Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<String, Object>(3)
                {
                    { "symbol", symbol.Name },
                    { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) },
                    { "marginCoin", BitgetEnumConverters.ConvertToMarginCoin(symbol.Type, symbol.QuoteAsset) },
                    { "leverage", leverage.ToString() }
                }));

            return true;
        }

        public override Decimal? GetMaxPositionByLeverage(Symbol symbol, Decimal targetLeverage)
        {
            Decimal? availableBalance = Owner
                .Account
                .GetAsset(symbol.QuoteAsset, AssetType.Future)?
                .AvailableBalance;

            if (availableBalance is null)
            {
                return null;
            }

            return GetMaxMarketOrderSizeCore(symbol, targetLeverage, availableBalance.Value, ProgramCore.ConfigManager.DOM.OrdersInDollars);
        }

        public override Decimal? GetMaxPurchasingPower(Symbol symbol, Decimal? leverage)
        {
            if (leverage is null)
            {
                return null;
            }

            Decimal? totalBalance = Owner
                .Account
                .GetAsset(symbol.QuoteAsset, AssetType.Future)?
                .TotalBalance;

            if (totalBalance is null)
            {
                return null;
            }

            return GetMaxMarketOrderSizeCore(symbol, leverage.Value, totalBalance.Value, true);
        }

        public async override Task<Boolean> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
        {
            if (cancellationTokenSource is null
                || symbol is null)
            {
                return false;
            }

            if (RiskLimitBySymbol.TryGetValue(symbol, out BitgetRiskLimitCacheItem cachedRiskTiers) && !cachedRiskTiers.IsExpired((Int64)RiskLimitCacheTtl.TotalMilliseconds))
            {
                return true;
            }

            String request = "/api/v2/mix/market/query-position-lever";
            Dictionary<String, Object> queryParams = new(2, StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) }
            };

            while (true)
            {
                if (cancellationTokenSource.Token.IsCancellationRequested)
                {
                    return false;
                }

                BitgetRestResponse<BitgetFuturesRiskTier[]> leverageMessage = null;
                try
                {
                    leverageMessage = await RestService.SendPublicAsync<BitgetRestResponse<BitgetFuturesRiskTier[]>>(request, HttpMethod.Get, cancellationTokenSource.Token, queryParams);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
                }

                if (leverageMessage is not null
                    && leverageMessage.Code == 0
                    && leverageMessage.Data is not null
                    && leverageMessage.Data.Length > 0
                    && TryUpdateCachedRiskLimits(symbol, leverageMessage.Data))
                {
                    return true;
                }

                await Task.Delay(RetryDelay, cancellationTokenSource.Token);
            }
        }

        public override Task<Boolean> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
        {
            if (cancellationTokenSource is not null && symbol is not null)
            {
                _leveragesUpdateTargetSymbols.AddOrUpdate(symbol, 1, static (_, count) => count + 1);

                cancellationTokenSource.Token.Register(() =>
                {
                    if (_leveragesUpdateTargetSymbols.AddOrUpdate(symbol, 0, static (_, count) => count - 1) <= 0)
                    {
                        _leveragesUpdateTargetSymbols.TryRemove(symbol, out _);
                    }
                });
            }

            return Task.FromResult(false);
        }

        public override Task LoadTradesAsync(Symbol symbol) => LoadDailyTradeAsync(symbol);

        #endregion

        #region Static

        internal static Byte NormalizeAdlRiskLevel(Decimal rank)
        {
            if (rank <= 0m)
            {
                return 0;
            }

            return (Byte)Math.Min((Int32)Math.Ceiling(rank * 5m), 5);
        }

        internal static Dictionary<String, Object> GenerateInternalPlaceOrderQuery(Order order, MarginMode marginMode)
        {
            Dictionary<String, Object> query = new Dictionary<String, Object>(11, StringComparer.Ordinal)
            {
                { "symbol", order.Symbol.Name },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(order.Symbol.Type, order.Symbol.QuoteAsset) }
            };

            query.Add("marginMode", marginMode == MarginMode.Isolated ? "isolated" : "crossed");
            query.Add("marginCoin", BitgetEnumConverters.ConvertToMarginCoin(order.Symbol.Type, order.Symbol.QuoteAsset));
            query.Add("side", order.Side == OrderSide.Buy ? "buy" : "sell");
            query.Add("size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
            query.Add("clientOid", order.ClientID);

            Dictionary<String, Object> parameters = query;

            if (order is not null
                && order.ReduceOnly
                && order.IsAltCloseMode is false)
            {
                parameters.Add("reduceOnly", "YES");
            }

            switch (order.Type)
            {
                case OrderType.Market:
                    {
                        parameters.Add("orderType", "market");

                        break;
                    }
                case OrderType.Limit:
                    {
                        parameters.Add("price", order.Symbol.GetRealPrice(order.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
                        parameters.Add("orderType", "limit");
                        parameters.Add("force", BitgetEnumConverters.ConvertTimeInForce(order.TimeInForce).ToString());

                        break;
                    }
            }

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalPlaceTriggerOrderQuery(Order order, MarginMode marginMode)
        {
            Dictionary<String, Object> query = new Dictionary<String, Object>(11, StringComparer.Ordinal)
            {
                { "symbol", order.Symbol.Name },
                { "planType", "normal_plan" },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(order.Symbol.Type, order.Symbol.QuoteAsset) }
            };

            query.Add("marginMode", marginMode == MarginMode.Isolated ? "isolated" : "crossed");
            query.Add("marginCoin", BitgetEnumConverters.ConvertToMarginCoin(order.Symbol.Type, order.Symbol.QuoteAsset));
            query.Add("side", order.Side == OrderSide.Buy ? "buy" : "sell");
            query.Add("clientOid", order.ClientID);
            query.Add("size", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
            query.Add("triggerType", "fill_price");
            query.Add("triggerPrice", order.Symbol.GetRealPrice(order.StopPrice.Value).ToString(CultureInfoUtility.DefaultCultureInfo));

            Dictionary<String, Object> parameters = query;

            switch (order.Type)
            {
                case OrderType.StopMarket:
                    {
                        parameters.Add("orderType", "market");

                        break;
                    }
                case OrderType.StopLimit:
                    {
                        parameters.Add("orderType", "limit");
                        parameters.Add("price", order.Symbol.GetRealPrice(order.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));

                        break;
                    }
            }

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalPlaceSLTpOrderQuery(Order order, MarginMode marginMode)
        {
            Dictionary<String, Object> parameters = new Dictionary<String, Object>(12, StringComparer.Ordinal)
            {
                { "symbol", order.Symbol.Name },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(order.Symbol.Type, order.Symbol.QuoteAsset) },
                { "orderType", "market" }, // Only market orders supported
                { "marginMode", marginMode == MarginMode.Isolated ? "isolated" : "crossed" },
                { "marginCoin", BitgetEnumConverters.ConvertToMarginCoin(order.Symbol.Type, order.Symbol.QuoteAsset) },
                { "side", order.Side == OrderSide.Buy ? "buy" : "sell" },
                { "holdSide", order.Side == OrderSide.Sell ? "buy" : "sell" },
                { "clientOid", order.ClientID },
                { "triggerType", "fill_price" },
                { "triggerPrice", order.Symbol.GetRealPrice(order.StopPrice.Value).ToString(CultureInfoUtility.DefaultCultureInfo) }
            };

            switch (order.Type)
            {
                case OrderType.StopLoss:
                    {
                        parameters.Add("planType", "pos_loss");

                        break;
                    }
                case OrderType.TakeProfit:
                    {
                        parameters.Add("planType", "pos_profit");

                        break;
                    }
            }

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalCancelOrderQuery(Order order)
        {
            Dictionary<String, Object> parameters = new Dictionary<String, Object>(3, StringComparer.Ordinal)
            {
                { "symbol", order.Symbol.Name },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(order.Symbol.Type, order.Symbol.QuoteAsset) }
            };

            if (String.IsNullOrWhiteSpace(order.ExchangeOrderID))
            {
                parameters.Add("clientOid", order.ClientID);
            }
            else
            {
                parameters.Add("orderId", order.ExchangeOrderID);
            }

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalCancelTriggerOrderQuery(Order order)
        {
            List<Dictionary<String, Object>> orderList = new(1);

            Dictionary<String, Object> cancelOrderParameters = new Dictionary<String, Object>(2, StringComparer.Ordinal);

            if (String.IsNullOrWhiteSpace(order.ExchangeOrderID))
            {
                cancelOrderParameters.Add("clientOid", order.ClientID);
            }
            else
            {
                cancelOrderParameters.Add("orderId", order.ExchangeOrderID);
            }

            orderList.Add(cancelOrderParameters);

            Dictionary<String, Object> parameters = new Dictionary<String, Object>(2, StringComparer.Ordinal)
            {
                { "orderIdList", orderList },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(order.Symbol.Type, order.Symbol.QuoteAsset) }
            };

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalCancelSlTpOrderQuery(Order order)
        {
            var parameters = GenerateInternalCancelTriggerOrderQuery(order);

            switch (order.Type)
            {
                case OrderType.TakeProfit:
                    {
                        parameters.Add("planType", "pos_profit");

                        break;
                    }
                case OrderType.StopLoss:
                    {
                        parameters.Add("planType", "pos_loss");

                        break;
                    }
                default:
                    {
                        return new Dictionary<String, Object>(StringComparer.Ordinal);
                    }
            }

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalCancelOrdersQuery(List<Order> orders)
        {
            List<Dictionary<String, Object>> orderList = new List<Dictionary<String, Object>>(orders.Count);

            foreach (var order in orders)
            {
                Dictionary<String, Object> cancelOrderParameters = new Dictionary<String, Object>(2, StringComparer.Ordinal);

                if (String.IsNullOrWhiteSpace(order.ExchangeOrderID))
                {
                    cancelOrderParameters.Add("clientOid", order.ClientID);
                }
                else
                {
                    cancelOrderParameters.Add("orderId", order.ExchangeOrderID);
                }

                orderList.Add(cancelOrderParameters);
            }

            Dictionary<String, Object> parameters = new Dictionary<String, Object>(2, StringComparer.Ordinal)
            {
                { "orderList", orderList },
                { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(orders[0].Symbol.Type, orders[0].Symbol.QuoteAsset) }
            };

            return parameters;
        }

        internal static Dictionary<String, Object> GenerateInternalCancelAllOrdersQuery(Symbol symbol) => new(3, StringComparer.Ordinal)
        {
            { "symbol", symbol.Name },
            { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) }
        };

        internal static Dictionary<String, Object> GenerateInternalCancelAllTriggerOrdersQuery(Symbol symbol) => new(3, StringComparer.Ordinal)
        {
            { "symbol", symbol.Name },
            { "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) }
        };

        #endregion

        #region Protected methods

        protected override void SocketMessageProcess(ReadOnlySpan<Byte> message)
        {
            ReadOnlySpan<Byte> channel = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.ChannelKey, message);

            if (channel.SequenceEqual(BitgetConsts.UserTradeChannelNameBytes))
            {
                _wasDataSentSinceLastPolling = _userHasActiveSubscriptions;

                BitgetSocketMessage<BitgetFuturesFillMessage[]> result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetFuturesFillMessage[]>>(message);

                UpdateTradeBySocket(result.Data);

                if (result.Data is { Length: > 0 })
                {
                    TryStartAdlRankUpdatingLoop();
                }
            }
            else if (channel.SequenceEqual(BitgetConsts.OrdersChannelNameBytes))
            {
                _wasDataSentSinceLastPolling = _userHasActiveSubscriptions;

                BitgetSocketMessage<BitgetFuturesOrderMessage[]> result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetFuturesOrderMessage[]>>(message);

                UpdateOrderBySocket(result.Data);
            }
            else if (channel.SequenceEqual(BitgetConsts.AlgoOrdersChannelNameBytes))
            {
                _wasDataSentSinceLastPolling = _userHasActiveSubscriptions;

                BitgetSocketMessage<BitgetFuturesOrderMessage[]> result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetFuturesOrderMessage[]>>(message);

                UpdateAlgoOrderBySocket(result.Data);
            }
            else if (channel.SequenceEqual(BitgetConsts.AccountChannelNameBytes))
            {
                _wasDataSentSinceLastPolling = _userHasActiveSubscriptions;

                BitgetSocketMessage<BitgetFuturesAccountMessage[]> result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetFuturesAccountMessage[]>>(message);

                HandleFuturesBalance(result.Data);
            }
            else if (channel.SequenceEqual(BitgetConsts.PositionsChannelNameBytes))
            {
                _wasDataSentSinceLastPolling = _userHasActiveSubscriptions;

                BitgetSocketMessage<BitgetFuturesPositionMessage[]> result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetFuturesPositionMessage[]>>(message);

                LoadLeveragesFromPositions(result.Data);
            }
        }

        protected override void OnTradeBySocketUpdated(Trade trade)
        {
            TryStartAdlRankUpdatingLoop();
        }

        protected override Dictionary<String, Object> GeneratePlaceOrderQuery(Order order)
        {
            return GenerateInternalPlaceOrderQuery(order, Owner.Settings.MarginMode);
        }

        protected override Dictionary<String, Object> GeneratePlaceTriggerOrderQuery(Order order)
        {
            return GenerateInternalPlaceTriggerOrderQuery(order, Owner.Settings.MarginMode);
        }

        protected override Dictionary<String, Object> GeneratePlaceSlTpOrderQuery(Order order)
        {
            return GenerateInternalPlaceSLTpOrderQuery(order, Owner.Settings.MarginMode);
        }

        protected override Dictionary<String, Object> GenerateCancelOrderQuery(Order order)
        {
            return GenerateInternalCancelOrderQuery(order);
        }

        protected override Dictionary<String, Object> GenerateCancelTriggerOrderQuery(Order order)
        {
            return GenerateInternalCancelTriggerOrderQuery(order);
        }

        protected override Dictionary<String, Object> GenerateCancelSlTpOrderQuery(Order order)
        {
            return GenerateInternalCancelSlTpOrderQuery(order);
        }

        protected override Dictionary<String, Object> GenerateCancelOrdersQuery(List<Order> orders)
        {
            return GenerateInternalCancelOrdersQuery(orders);
        }

        protected override Dictionary<String, Object> GenerateCancelAllOrdersQuery(Symbol symbol)
        {
            return GenerateInternalCancelAllOrdersQuery(symbol);
        }

        protected override Dictionary<String, Object> GenerateCancelAllTriggerOrdersQuery(Symbol symbol)
        {
            return GenerateInternalCancelAllTriggerOrdersQuery(symbol);
        }

        protected override void StartLeveragePolling()
        {
            TradingCore.SymbolsManager.OnDelisting += OnSymbolListUpdated;

            using (_leveragePollingStateLocker.EnterScope())
            {
                if (_leveragePollingProcess is not null && !_leveragePollingProcess.IsCompleted)
                {
                    return;
                }

                _leveragePollingCancellationTokenSource?.Dispose();
                _leveragePollingCancellationTokenSource = new CancellationTokenSource();
                _leveragePollingProcess = LoadLeverage(_leveragePollingCancellationTokenSource.Token);
            }

            StartAdlRankUpdatingLoop();
        }

        protected override async Task StopLeveragePollingAsync()
        {
            _leveragePollingCancellationTokenSource?.Cancel();

            while (true)
            {
                using (_leveragePollingStateLocker.EnterScope())
                {
                    if (_leveragePollingProcess is null || _leveragePollingProcess.IsCompleted)
                    {
                        _userHasActiveSubscriptions = false;
                        _hasUserActiveLeverageSubscriptions = 0;
                        _leveragesUpdateTargetSymbols.Clear();

                        return;
                    }
                }

                await Task.Delay(250);
            }
        }

        protected override async Task<Boolean> InitializeExchangeDataAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            if (!IsConnected || !IsAuthenticated)
            {
                return false;
            }

            Task[] initializerTask =
            [
                LoadDataTask(cancellationTokenSource?.Token ?? CancellationToken.None),
                TryLoadBalanceSnapshot(cancellationTokenSource?.Token ?? CancellationToken.None)
            ];

            await Task.WhenAll(initializerTask);

            Task publishDataTask = PublishExchangeDataAsync(cancellationTokenSource?.Token ?? CancellationToken.None);

            await publishDataTask;

            return true;
        }

        #endregion

        #region Private methods

        private Boolean IsConnected => Status != ConnectionStatus.Disconnected;

        private Boolean IsAuthenticated => SignatureService is not null;

        private async Task PublishExchangeDataAsync(CancellationToken cancellationToken)
        {
            using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            List<BitgetFuturesOrder> openOrders = await LoadOpenOrders(cancellationTokenSource);
            foreach (BitgetFuturesOrder item in openOrders ?? [])
            {
                Order order = BitgetOrderMapper.ToOrder(item, Exchange);
                if (order is null)
                {
                    continue;
                }

                order.ExchangeConnectionID = Owner.ID;
                Owner.Account.Append(order);
            }
        }

        private void TryStartAdlRankUpdatingLoop()
        {
            _updateADLRanks = true;
            StartAdlRankUpdatingLoop();
        }

        private void StartAdlRankUpdatingLoop()
        {
            using (_adlRankUpdatingStateLocker.EnterScope())
            {
                if (_adlRankUpdatingProcess is not null && !_adlRankUpdatingProcess.IsCompleted)
                {
                    return;
                }

                _adlRankUpdatingCancellationTokenSource?.Dispose();
                _adlRankUpdatingCancellationTokenSource = new CancellationTokenSource();
                _adlRankUpdatingProcess = UpdateAdlRanksAsync(_adlRankUpdatingCancellationTokenSource);
            }
        }

        private async Task UpdateAdlRanksAsync(CancellationTokenSource cancellationTokenSource)
        {
            // Runs while a fill asks for new ranks or a position still has none.
            while (_updateADLRanks && !cancellationTokenSource.IsCancellationRequested)
            {
                _updateADLRanks = false;
                List<BitgetPositionAdlRank> adlRanks = await LoadPositionAdlRanks(cancellationTokenSource);
                if (adlRanks is null || !UpdateAdlRiskLevelAndReportResult(adlRanks, Owner.Account.GetPositions()))
                {
                    _updateADLRanks = true;
                    await Task.Delay(5000);
                }
            }
        }

        private Boolean TryUpdateCachedRiskLimits(Symbol symbol, BitgetFuturesRiskTier[] tiers)
        {
            BitgetRiskLimitCacheItem riskLimit = RiskLimitBySymbol.GetOrAdd(symbol, static _ => new BitgetRiskLimitCacheItem());
            riskLimit.LastUpdatedMs = TradingCore.GetFastUnixTimeMs();
            foreach (BitgetFuturesRiskTier tier in tiers)
            {
                riskLimit.Tiers[tier.MaxLeverage] = tier;
            }

            ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), new RiskTiersLoadedMessage(symbol, Owner), symbol.GetHashCode());
            return true;
        }

        private static Dictionary<String, BitgetPositionAdlRank> GetAdlRanksByPosition(IEnumerable<BitgetPositionAdlRank> adlRanks)
        {
            return adlRanks?.ToDictionary(static rank => $"{rank.Symbol}:{rank.PositionSide}", StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #endregion
    }
}
