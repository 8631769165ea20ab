using EnumsNET;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using Asset = TradeApp.Models.TradingSystem.Asset;
using State = TradeApp.Core.Net.WebSocketState;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender, IAuthorizable
{
   readonly TimeSpan? _authTimeout = TimeSpan.FromSeconds(20);
   readonly List<string> _privateChannels =
   [
      "spot@private.account.v3.api.pb",
      "spot@private.deals.v3.api.pb",
      "spot@private.orders.v3.api.pb"
   ];
   readonly Lock _socketSyncRoot = new();
   /// <summary>
   /// Ordinal comparison keeps symbol keys case-sensitive and culture-independent.
   /// </summary>
   readonly ConcurrentDictionary<string, List<Trade>> _tradesBySymbol = new(StringComparer.Ordinal);
   readonly IExchangeUserConnection _actuator;
   ExchangeWebSocket? _exchangeWebSocket;
   bool _isConnected;
   bool _isStatusChanged;
   MexcRestService? _restService;
   MexcRestBrowserService? _restBrowserService;
   bool _isRotten;
   ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;
   volatile bool _isLoadingUserBalance;
   bool _canTrade;
   bool _isBanned;
   State _websocketState;
   CancellationTokenSource? _reconnectingCancellationTokenSource;
   volatile bool _isReconnecting;
   bool _isPrivateStreamStarted;
   PrivateSocketStatus _privateSocketStatus = PrivateSocketStatus.Disconnected;
   IListenKey? _listenKey;
   volatile bool _isInitializingStream;
   readonly System.Net.Http.HttpMessageHandler? _handler;

   public MexcSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
   {
      _actuator = owner;
      _handler = handler;
   }

   public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;
   public event EventHandler<EventArgs>? OnStatusChanged;
   public event EventHandler<OrderIdInfo>? OnOrderPlacedError;
   public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;
   public event EventHandler<OrderIdInfo>? OnOrderCancelledError;
   public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;
   public SymbolType SymbolType => SymbolType.Spot;

   public ConnectionStatus Status
   {
      get => _connectionStatus;
      private set
      {
         // Transition rules: leaving Connected sets _isStatusChanged. While that flag is set,
         // Disconnected cancels any pending reconnect, clears the spot account and marks the
         // private stream as stopped. Connected restarts the private stream and returns early,
         // before the bus message, the stored status and OnStatusChanged. Without the flag,
         // Connected (the first connection) cancels and drops any pending reconnect source.
         if (value == _connectionStatus) return;

         // Checked against the old value, so any move away from Connected, including
         // Disconnecting, marks the connection as having been live.
         if (_connectionStatus == ConnectionStatus.Connected)
            _isStatusChanged = true;
         else if (_isStatusChanged)
         {
            if (value == ConnectionStatus.Disconnected)
            {
               // The reconnect source is swapped and disposed under this lock elsewhere, so it is
               // cancelled under the same lock.
               lock (_socketSyncRoot)
               {
                  _reconnectingCancellationTokenSource?.Cancel();
               }

               // The returned task is discarded, so clearing the account may still run after the
               // new status is published.
               _ = _actuator.Account.ClearAccount(this.SymbolType);
               _isPrivateStreamStarted = false;
            }

            if (value == ConnectionStatus.Connected)
            {
               _ = StartPrivateStreamAsync().ConfigureAwait(false);
               return;
            }
         }
         else if (value == ConnectionStatus.Connected)
         {
            // The first successful connection ends any pending reconnect attempt, and the source
            // is disposed and nulled so it is not cancelled twice.
            lock (_socketSyncRoot)
            {
               _reconnectingCancellationTokenSource?.Cancel();
               _reconnectingCancellationTokenSource?.Dispose();
               _reconnectingCancellationTokenSource = null;
            }
         }

         // The bus message is sent before _connectionStatus is assigned, and the returned task is
         // not awaited.
         _ = ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());

         _connectionStatus = value;
         OnStatusChanged?.Invoke(this, EventArgs.Empty);
      }
   }

   public ConnectionIssueReason? LastConnectionIssue { get; private set; }
   public SyncDateTime SyncDateTime { get; private set; }
   public string BaseURL => "https://api.mexc.com";

   [IgnoreDataMember]
   public ExchangeType ExchangeType => this._actuator.Type;

   [IgnoreDataMember]
   public bool AccountCanTrade
   {
      get => this._canTrade;
      private set => this._canTrade = value;
   }


   [IgnoreDataMember]
   public bool IsRotten
   {
      get => this._isRotten;
      set
      {
         if (this._isRotten == value) return;

         this._isRotten = value;
         // Rotten maps to Reconnecting with ConnectionLost. Recovery takes the socket's own
         // status, or Disconnected when there is no socket.
         this.LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
         this.Status = IsRotten ? ConnectionStatus.Reconnecting : this._exchangeWebSocket?.Status ?? ConnectionStatus.Disconnected;
      }
   }

   [IgnoreDataMember]
   public bool IsActive => Status == ConnectionStatus.Connected;

   [IgnoreDataMember]
   public DateTime? BannedUntil { get; set; }



   internal bool IsBanned
   {
      get => this._isBanned;
      set
      {
         if (this._isBanned == value)
            return;

         this._isBanned = value;
         // The ban is mirrored into the spot market data provider and broadcast, so both sides
         // stop together.
         Exchange.MarketDataProvider[SymbolType].IsBanned = value;
         ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(this._isBanned));
         this.LastConnectionIssue = value ? ConnectionIssueReason.ConnectionBanned : null;
      }
   }

   [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
   IExchangeUserConnection UserConnection => this._actuator;

// ReSharper disable once InconsistentNaming
   System.Net.Http.HttpMessageHandler? HttpHandler => this._handler;

   [IgnoreDataMember]
   IExchange Exchange => TradingCore.ExchangeStorage[UserConnection.Type];

   public bool IsSupportType(SymbolType type) => type == SymbolType;

   public async Task<long?> PingAsync(bool isLoggable)
   {
      if (this._restService == null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(PingAsync)}] rest service is null");
         return null;
      }

      var sw = System.Diagnostics.Stopwatch.StartNew();
      var result = await this._restService.Send(MexcSpotRest.GetPing).ConfigureAwait(false);
      sw.Stop();

      if (!result.Success || result.Result == null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(PingAsync)}] {result.Error.Message}");
         return null;
      }

      // This is measured around the whole Send call, so it includes local request handling, not
      // just network time.
      return (long)sw.Elapsed.TotalMilliseconds;
   }

   public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null!)
   {
      // Without a REST service, and on a failed request, a zero offset is returned, which looks
      // the same as clocks that are exactly in sync.
      if (this._restService == null) return new SyncDateTime(TimeSpan.Zero, TimeSpan.Zero);
      var restResult = await this._restService.Send(MexcSpotRest.GetServerTime, 1, cancellationTokenSource).ConfigureAwait(false);

      if (!restResult.Success || restResult.Result == null)
      {
         var msg = $"[{GetType().Name}.{nameof(GetServerTimeAsync)}] {restResult.Error.Code} {restResult.Error.Message}";
         LoggerService.Error(msg);

         return new SyncDateTime(TimeSpan.Zero, TimeSpan.Zero);
      }

      var result = default(SyncDateTime);
      var rtt = restResult.Elapsed.Ticks;
      var serverTime = restResult.Result.ServerTime;

      // RTT/2
      result = new SyncDateTime(serverTime.Add(TimeSpan.FromTicks(rtt / 2)) - restResult.CreatedAt, restResult.CreatedAt);

      return result;
   }

   public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null!)
   {
      if (this._restService == null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(InitializeAccountAsync)}] {ExchangeType} rest service is null");
         return false;
      }

      // While this flag is set, PlaceNewOrderAsync skips its asset refresh on error codes. The
      // finally block clears it even if loading throws.
      this._isLoadingUserBalance = true;

      try
      {
         _ = await UpdateAssetsAsync();

         // Исполняем балансы
         await this._actuator.Account.LoadAccount(this.UserConnection.Type).ConfigureAwait(false);
      }
      finally
      {
         this._isLoadingUserBalance = false;
      }

      // Trades are loaded only for TON/USDT spot, and only after the balance flag has been
      // cleared.
      await LoadTradesAsync(new Symbol("TON", "USDT", SymbolType.Spot, 0)).ConfigureAwait(false);

      return true;
   }


   public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null!)
   {
      // Сначала запускаем публичные стримы (торговля)
      await this._actuator.PublicSocketConnectorStart();

      // Account loading runs only if the provider has not loaded yet. Otherwise a completed task
      // stands in so the await has the same shape.
      await ((this._actuator.AccountProvider.IsLoaded == false)
         ? this.InitializeAccountAsync()
         : Task.FromResult(true));

      // Polls every 100 ms until another path sets Status to Connected. The method does not return
      // true before then.
      while (Status != ConnectionStatus.Connected)
         await Task.Delay(100).ConfigureAwait(false); // ждём Status -> Connected

      return true;
   }

   public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null!)
   {
      // Calling this again while connected or mid-connection is a no-op that reports success.
      if (Status is ConnectionStatus.Connected or ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
         return true;

      Status = ConnectionStatus.Connecting;

      var result = default(Value<bool, Error>);

      var accountResult = await this._restService!.Send(MexcSpotRest.GetAccount).ConfigureAwait(false);

      if (!accountResult.Success || accountResult.Result == null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(ConnectAsync)}] {accountResult.Error.Message}");

         // HTTP 429 (rate limit) becomes Delayed, so a later retry is expected. Any other failure
         // becomes Disconnected.
         this.Status = accountResult.Error.Code == 429 ? ConnectionStatus.Delayed : ConnectionStatus.Disconnected;

         // Resetting the flag makes the next Connected count as a first connection in the Status
         // setter.
         this._isStatusChanged = false;

         this._canTrade = false;

         result = Value.Err(new Error('[' + GetType().Name + ']' + ' ' + accountResult.Error.Message));
      }
      else if (this._isStatusChanged == false && accountResult.Success)
      {
         this._canTrade = accountResult.Result.CanTrade;

         // Only these transient or credential reasons clear on success. Other reasons, such as a
         // ban, stay set.
         if (this.LastConnectionIssue is ConnectionIssueReason.InvalidCredential
             or ConnectionIssueReason.Unknown
             or ConnectionIssueReason.ConnectionLost)
            this.LastConnectionIssue = null;

         this.Status = ConnectionStatus.Connected;

         result = Value.Ok(true);
      }

      // This runs after both branches. A failed request also leaves _canTrade false, so the final
      // status is NeedApiKey even after Delayed or Disconnected was set.
      if (this._canTrade == false)
      {
         this.Status = ConnectionStatus.NeedApiKey;
      }

      return result.IsOk;
   }

   public async Task DisconnectAsync()
   {
      // Moving through Disconnecting first sets _isStatusChanged if the connection was live. It is
      // then reset, so the Disconnected transition does not clear the account or cancel a
      // reconnect.
      Status = ConnectionStatus.Disconnecting;
      this._isStatusChanged = false;
      this._canTrade = false;
      Status = ConnectionStatus.Disconnected;
   }

   public async ValueTask DisposeAsync()
   {
      // Pending reconnects are cancelled before disconnecting, so none can restart the connection
      // afterwards.
      lock (_socketSyncRoot)
      {
         _reconnectingCancellationTokenSource?.Cancel();
         _reconnectingCancellationTokenSource?.Dispose();
         _reconnectingCancellationTokenSource = null;
      }

      await DisconnectAsync();
   }

   public async Task PlaceNewOrderAsync(Order order, string senderID)
   {
      if (this._restService == null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(PlaceNewOrderAsync)}] REST service is null");
         return;
      }

      var remainingSize = order.RemainingSize;
      if (remainingSize == null)
      {
         // A missing remaining size becomes zero in the base asset for spot. The order is then
         // rejected below unless it is TriggerMarket.
         remainingSize = new Amount(0m, order.Symbol.Type == SymbolType.Spot
            ? order.Symbol.BaseAsset
            : FuturesHelper.CurrencyName(order.SymbolContractType, order.Symbol));

         order.RemainingSize = remainingSize;
      }

      // TriggerMarket orders are exempt because they may be placed without a known remaining size.
      if (remainingSize.Value.Quantity <= 0m && order.Type != OrderType.TriggerMarket)
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, [{order.Symbol}], Недостаточно средств [return]");
         await order.SetRejectedStatusAsync();
         return;
      }

      var result = await this._restService
         .Send(MexcSpotRest.PlaceOrder, new PlaceOrderParams(order), senderID)
         .ConfigureAwait(false);

      // Rejection codes arrive inside a successful HTTP result, so each is matched on Result.Code
      // before the generic success path.
      if (result is { Success: true, Result: { Code: 30002 } })
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, закончились средства");
         await order.SetRejectedStatusAsync();
         return;
      }

      if (result is { Success: true, Result: { Code: 400 } })
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, слишком малый объём");
         await order.SetRejectedStatusAsync();
         return;
      }

      if (result is { Success: true, Result.Code: 30203 or 30054 }) // Баланс не достаточный
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, 30203 | 30054 Баланс не достаточный");
         await order.SetRejectedStatusAsync();
         // The asset refresh runs without waiting, so the rejection is reported immediately.
         _ = UpdateAssetsAsync();
         return;
      }

      if (result is { Success: true, Result.Code: 602 or 30201 or 600 }) // одновременно Слишком большое количество ордеров || одновременно
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, 30201 Слишком большое количество ордеров, или 602 ордер не проходит по маржевым требованиям 600 Invalid parameter");
         await order.SetRejectedStatusAsync();
         // Unlike the other rejections, this group also raises OnOrderPlacedError so strategies
         // can react.
         this.OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ID, order.StreamID, order.GroupIDs, order.CreatedFormStrategy));
         _ = UpdateAssetsAsync();
         return;
      }

      if (result is { Success: true, Result: { Code: 30209 } })
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, 30209 Недостаточно маржи != нулю, для перевода вручную");

         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, авто перевод");


         // The identical order is sent once more. Only a balance rejection on this retry is
         // handled. Any other outcome raises OnOrderPlacedError.
         var res = await this._restService
            .Send(MexcSpotRest.PlaceOrder, new PlaceOrderParams(order), senderID)
            .ConfigureAwait(false);

         if (res.Result is { Code: 30203 or 30054 })
         {
            LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, 30203 | 30054 Баланс не достаточный");
            await order.SetRejectedStatusAsync();
            _ = UpdateAssetsAsync();
            return;
         }

         this.OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ID, order.StreamID, order.GroupIDs, order.CreatedFormStrategy));

         return;
      }

      if (result is { Success: true, Result.Code: 30217 }) // нету сделок на эту позицию
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, {result.Result.Code} {result.Result.Message}");
         await order.SetRejectedStatusAsync();

         // The order is already marked rejected before the one-second wait and resend. The
         // resend's result is not inspected, and OnOrderPlacedError is raised regardless.
         await Task.Delay(1000);

         if (order.ClosingIds?.Count > 0)
         {
            var fetchResult = await this._restService.Send(MexcSpotRest.GetFeatureOrder, new MexcGetFeatureOrderParams(Order: order, OrderId: order.ClosingIds.Last())).ConfigureAwait(false);
         }

         result = await this._restService
            .Send(MexcSpotRest.PlaceOrder, new PlaceOrderParams(order), senderID)
            .ConfigureAwait(false);

         OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ID, order.StreamID, order.GroupIDs, order.CreatedFormStrategy));

         return;
      }

      if (result is { Success: true, Result.Code: 10007 }) // Not support symbol
      {
         LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, кошелек неподдерживаем");

         await order.SetRejectedStatusAsync();

         return;
      }

      #region 710

      // The refresh is skipped while the initial balance load is running, so two loads do not
      // overlap.
      if (this._isLoadingUserBalance == false)
      {
         // Covers a transport failure with no body, these exchange codes, and HTTP 400. Handling
         // then continues to the success/error events below.
         if (result is { Success: false, Result: null } or { Result.Code: 710 or 11282 or 30005 or 2009 } or { Error.Code: 400 })
         {
            LoggerService.Information($"{nameof(MexcSpotUserConnection)}, {nameof(PlaceNewOrderAsync)}, Error 710 SendOrder {result.Result?.Code} {result.Result?.Message}");
            await UpdateAssetsAsync();
         }
      }

      #endregion

      // Any successful result that no branch above has caught counts as placed and reads
      // Result.Data.ID.
      if (result.Success)
      {
         OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(
            OrderId: result.Result.Data.ID,
            ClientOrderIdentifier: order.ClientOrderID,
            SymbolContractType: order.SymbolContractType,
            StreamID: order.StreamID,
            Symbol: order.Symbol,
            GroupIDs: order.GroupIDs,
            Type: order.Type,
            Side: order.Side,
            OrderStatus: OrderStatus.New,
            CumulativeFilledSize: null,
            Size: null,
            Price: null,
            AveragePrice: null,
            TriggerPrice: null,
            TriggerType: order.TriggerType,
            StrategyOrderType: order.StrategyOrderType,
            CreatedFormStrategy: order.CreatedFormStrategy));
      }
      else
      {
         this.OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ID, order.StreamID, order.GroupIDs, order.CreatedFormStrategy));
      }
   }

   public bool IsSupportOrder(Order order) =>
      order.Type is OrderType.Limit
         or OrderType.Market
         or OrderType.TriggerLimit
         or OrderType.TriggerMarket;

   public async Task CancelOrderAsync(Order order, string senderID)
   {
      if (this._restService == null) return;

      var result = await this._restService
         .Send(MexcSpotRest.CancelOrder, new MexcCancelOrderParams(order), senderID)
         .ConfigureAwait(false);

      // An order the exchange no longer knows is marked cancelled locally, but
      // OnOrderCancelledError is still raised so listeners learn the cancel request itself did not
      // go through.
      if (result.Success && (result.Result.Code == 10007 || (result.Result.Code == -2011 && result.Result.Message == "Unknown order sent.")))
      {
         await order.SetCanceledStatus();
         this.OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ID, order.StreamID, order.GroupIDs, order.CreatedFormStrategy));

         LoggerService.Warning($"{nameof(MexcSpotUserConnection)}, {nameof(CancelOrderAsync)}, {order.Symbol}, {order.ID}, {result.Result.Code}, {result.Result.Message}");

         return;
      }

      if (result.Success)
      {
         OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(
            orderID: order.ID, streamID: order.StreamID, groupIDs: order.GroupIDs, createdFormStrategy: order.CreatedFormStrategy));
         return;
      }

      LoggerService.Error(
         $"[{GetType().Name}.{nameof(CancelOrderAsync)}] {order.ID} {result.Error.Message}");

      OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ID, order.StreamID, order.GroupIDs, order.CreatedFormStrategy));
   }

   public async Task CancelOrdersAsync(List<Order> orders, string senderID)
   {
      if (this._restService == null) return;

      // Orders are cancelled one at a time. A failure is logged and skipped, raises no error
      // event, and does not stop the rest.
      foreach (var order in orders)
      {
         var result = await this._restService
            .Send(MexcSpotRest.CancelOrder, new MexcCancelOrderParams(order), senderID)
            .ConfigureAwait(false);

         if (result.Success == false)
         {
            LoggerService.Error(
               $"[{GetType().Name}.{nameof(CancelOrdersAsync)}] {order.ID} {result.Error.Message}");
            continue;
         }

         OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(orderID: order.ID, streamID: order.StreamID, groupIDs: order.GroupIDs, createdFormStrategy: order.CreatedFormStrategy));
      }
   }

   public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID)
   {
      if (this._restService == null) return false;

      var result = await this._restService
         .Send(MexcSpotRest.CancelAllOrder, new MexcCancelAllOrderParams(symbol), senderID)
         .ConfigureAwait(false);

      if (result.Success) this.OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol.IdString, SymbolType.Spot));

      return result.Success;
   }

   public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
   {
      // Orders are paired by ID. Only pairs whose quantity or price differ are sent to the
      // exchange. Unmatched and unchanged orders go only to the closing-order step.
      var updateOrder = modifiedOrders
         .Join(originalOrders,
            t => t.ID,
            s => s.ID,
            (t, s) => new { Modified = t, Original = s })
         .Where(x => x.Modified.Size.Value.Quantity != x.Original.Size.Value.Quantity ||
                     x.Modified.Price != x.Original.Price)
         .ToList();

      foreach (var update in updateOrder)
      {
         var result = await this._restService.Send(MexcSpotRest.ChangePendingOrder,
            new MexcChangePendingOrderParams(update.Modified, update.Modified.ID), senderID);

         if (result is { Success: true })
         {
            // Modified event args are attached only outside a chain, while errors are attached in
            // either case.
            if (chainID == Guid.Empty)
               update.Modified.TriggerEventArgs = new OrderModifiedEventArgs(update.Modified, update.Original);
         }
         else
         {
            update.Modified.TriggerEventArgs = new OrderPlacedErrorEventArgs(
               OrderId: update.Modified.ID,
               StreamId: update.Modified.StreamID,
               GroupIds: update.Modified.GroupIDs,
               CreatedFormStrategy: update.Modified.CreatedFormStrategy);
         }
      }

      // Closing orders are placed after every modification request has finished.
      await ClosingOrderHelper.PlaceClosingOrder(this, modifiedOrders, originalOrders, chainID, senderID);
   }

   public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource cancellationTokenSource = null!)
   {
      return Task.FromResult(false);
   }

   public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
   {
      return null;
   }

   public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
   {
      // Spot has no leverage, so the purchasing power is the quote asset's total balance. It is
      // null when the account holds no such asset.
      var asset = this.UserConnection.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot);
      return asset?.TotalBalance;
   }

   public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null!)
   {
      return Task.FromResult(true);
   }

   public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null!)
   {
      return Task.FromResult(true);
   }

   public Task<bool> UpdateAssetsAsync()
   {
      return Task.FromResult(true);
   }

   public async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
   {
      if (this._restService == null)
      {
         var message = $"{GetType().Name} apiRest is not created.";
         LoggerService.Error(message);

         return CredentialValidationResult.Error(message);
      }

      var result = await this._restService.Send(MexcSpotRest.GetUserData).ConfigureAwait(false);

      // A transport failure is an error, a success with no body counts as invalid credentials, and
      // anything else is valid.
      return result switch
      {
         { Success: false } => CredentialValidationResult.Error(result.Error.Message),
         { Result: null } => CredentialValidationResult.NotValid(),
         _ => CredentialValidationResult.Valid()
      };
   }

   public async Task LoadTradesAsync(Symbol symbol)
   {
      if (this._restService == null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(LoadTradesAsync)}] rest is null");
         return;
      }

      await this._restService.Send(MexcSpotRest.GetTrades, symbol.RawFormat).ConfigureAwait(false);
   }

   public string GenerateClientOrderID() => GuidUtility.GenerateOrderID();

   public async Task<bool> PingListenKeyAsync(string listenKey)
   {
      // Throws for a null or empty key before any request is made.
      Guard.Against.NullOrEmpty(listenKey, nameof(listenKey));

      if (this._restService is null)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(PingListenKeyAsync)}] REST is null");
         return false;
      }

      var result = await this._restService.Send(MexcSpotRest.PingListenKey).ConfigureAwait(false);

      if (!result.Success)
      {
         LoggerService.Error($"[{GetType().Name}.{nameof(PingListenKeyAsync)}] BinancePingListenKey: {result.Error.Message}");

         return false;
      }

      LoggerService.Information($"[{GetType().Name}.{nameof(PingListenKeyAsync)}] BinancePingListenKey: Success:{result.Success}");

      return result.Success;
   }
}
