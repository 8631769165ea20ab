/*
 * Keeps the connection state for one account's spot trading and exposes it through the exchange
 * user connection interfaces. The Status setter drives most of the behaviour: once status has left
 * Connected, a later drop to Disconnected clears the spot account, and a return to Connected
 * restarts the user stream. Changes to IsRotten and IsBanned feed into that status and its issue
 * reason and are broadcast on the bus. Order, trade and credential calls are forwarded to the
 * class's own helper methods. Leverage and risk-tier requests return fixed results.
 */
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
using TradeApp.Models.Notification;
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
   /// <summary>
   /// Guards _reconnectingCancellationTokenSource, which the Status setter cancels and disposes
   /// from whichever thread changes the status.
   /// </summary>
   readonly Lock _socketSyncRoot = new();
   /// <summary>
   /// Ordinal comparison keeps order ID keys case-sensitive and culture-independent.
   /// </summary>
   readonly ConcurrentDictionary<string, List<Trade>> _tradesByOrderId = new(StringComparer.Ordinal);
   readonly IExchangeUserConnection _owner;
   ExchangeWebSocket? _exchangeWebSocket;
   bool _isConnected;
   /// <summary>
   /// Set the first time status moves away from Connected; after that, Disconnected and Connected
   /// take the recovery branch of the Status setter instead of the plain path.
   /// </summary>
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
   bool isDisposed;
   bool isInitialized;
   bool accountCantTradeReported;
   bool _isInitializing;
   bool _restartInitialization;
   bool _isAccountRequestRejected;

   public MexcSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
   {
      _owner = owner;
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
      // Example sequence: Connected to Reconnecting sets _isStatusChanged. Reconnecting to
      // Disconnected then cancels the reconnect token and clears the spot account. Disconnected to
      // Connected then only starts the user stream.
      private set
      {
         // Repeated values do nothing, so listeners never receive duplicate notifications for the
         // same status.
         if (value == _connectionStatus) return;

         if (_connectionStatus == ConnectionStatus.Connected)
            _isStatusChanged = true;
         else if (_isStatusChanged)
         {
            if (value == ConnectionStatus.Disconnected)
            {
               lock (_socketSyncRoot)
               {
                  // The token source is cancelled here but not disposed or cleared, unlike in the
                  // first-connection branch below.
                  _reconnectingCancellationTokenSource?.Cancel();
               }

               _owner.Account.ClearAccount(this.SymbolType);
               // Resetting this flag lets the next stream start subscribe to the private channels
               // again.
               _isPrivateStreamStarted = false;
            }

            if (value == ConnectionStatus.Connected)
            {
               // The stream is started without awaiting, using a fresh token source. The setter
               // returns before the bus message, the stored value and the event below.
               _ = ConnectUserStreamAsync(new CancellationTokenSource()).ConfigureAwait(false);
               return;
            }
         }
         else if (value == ConnectionStatus.Connected)
         {
            // On a first connection, any pending reconnect attempt is stopped and its token source
            // released, so a later reconnect starts from null.
            lock (_socketSyncRoot)
            {
               _reconnectingCancellationTokenSource?.Cancel();
               _reconnectingCancellationTokenSource?.Dispose();
               _reconnectingCancellationTokenSource = null;
            }
         }

         // The bus message goes out before _connectionStatus is assigned, so bus handlers that
         // read Status still see the previous value.
         ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());

         _connectionStatus = value;
         // The event is raised only after the new value is stored, so handlers reading Status see
         // the new one.
         OnStatusChanged?.Invoke(this, EventArgs.Empty);
      }
   }

   public ConnectionIssueReason? LastConnectionIssue { get; private set; }
   public SyncDateTime SyncDateTime { get; private set; }
   public string BaseURL => MexcConsts.ApiUrl;

   [IgnoreDataMember]
   public ExchangeType ExchangeType => this._owner.Type;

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
      // Marking the connection rotten reports Reconnecting with ConnectionLost. Clearing the flag
      // takes the socket's own status, or Disconnected when there is no socket.
      set
      {
         if (this._isRotten == value) return;

         this._isRotten = value;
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
      // A ban is mirrored to the market data provider for the same symbol type and broadcast to
      // ban listeners. Lifting the ban also clears the issue reason.
      set
      {
         if (this._isBanned == value)
            return;

         this._isBanned = value;
         Exchange.MarketDataProvider[SymbolType].IsBanned = value;
         ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(this._isBanned));
         this.LastConnectionIssue = value ? ConnectionIssueReason.ConnectionBanned : null;
      }
   }

   [SuppressMessage("ReSharper", "ConvertToAutoProperty")]
   IExchangeUserConnection UserConnection => this._owner;

// ReSharper disable once InconsistentNaming
   System.Net.Http.HttpMessageHandler? HttpHandler => this._handler;

   [IgnoreDataMember]
   IExchange Exchange => TradingCore.ExchangeStorage[_owner.Type];

   public bool IsSupportType(SymbolType type) => type == SymbolType;

   /// <summary>
   /// Returns the round-trip time in milliseconds of a public ping request, or null when the
   /// request cannot be sent or fails.
   /// </summary>
   public async Task<long?> PingAsync(bool isLoggable)
   {
      // A missing REST service counts as disposed because of the null-coalescing true, so no
      // request is attempted.
      if (this._restService?.IsDisposed ?? true)
         return null;

      var sw = System.Diagnostics.Stopwatch.StartNew();
      try
      {
         // The 120-second timeout bounds the request; a timeout ends in the catch block like any
         // other failure.
         using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(120));
         await this._restService.SendPublicAsync<object>("/api/v3/ping", HttpMethod.Get, cancellation.Token).ConfigureAwait(false);
      }
      catch (Exception e)
      {
         // Failures are logged only when the caller asks for it; either way the method returns
         // null.
         if (isLoggable)
            ProgramCore.LogManager.Logging(AppNotification.ExchangePingFailed, [_owner.Type, SymbolType, _owner.Settings.Title], e);
         return null;
      }
      sw.Stop();

      // This is measured around the whole request, so it includes local request handling, not
      // just network time.
      return (long)sw.Elapsed.TotalMilliseconds;
   }

   /// <summary>
   /// A null argument is replaced with a new token source, so the stream code always receives one.
   /// </summary>
   public Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null!) =>
      ConnectUserStreamAsync(cancellationTokenSource ?? new CancellationTokenSource());

   public Task PlaceNewOrderAsync(Order order, string senderID) => PlaceNewOrder(order, senderID);

   /// <summary>
   /// Only these four order types are accepted; any other type is reported as unsupported.
   /// </summary>
   public bool IsSupportOrder(Order order) =>
      order.Type is OrderType.Limit
         or OrderType.Market
         or OrderType.TriggerLimit
         or OrderType.TriggerMarket;

   public Task CancelOrderAsync(Order order, string senderID) => CancelOrder(order, senderID);

   public Task CancelOrdersAsync(List<Order> orders, string senderID) => CancelManyOrderAsync(orders, senderID);

   public Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID) => CancelAllOrders(symbol, senderID);

   public Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID) =>
      ExecuteUpdateOrdersAsync(modifiedOrders, originalOrders, senderID, chainID);

   /// <summary>
   /// Leverage cannot be set here; the call reports failure without sending any request.
   /// </summary>
   public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource cancellationTokenSource = null!)
   {
      return Task.FromResult(false);
   }

   public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
   {
      return null;
   }

   /// <summary>
   /// Purchasing power is the total balance of the symbol's quote asset, and leverage is ignored.
   /// For example, a symbol quoted in an asset with a total balance of 500 yields 500. It yields
   /// null when that asset is not in the account.
   /// </summary>
   public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
   {
      var asset = this._owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot);
      return asset?.TotalBalance;
   }

   /// <summary>
   /// Reports success without loading anything, so callers continue as if risk tiers were
   /// available.
   /// </summary>
   public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null!)
   {
      return Task.FromResult(true);
   }

   public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null!)
   {
      return Task.FromResult(true);
   }

   /// <summary>
   /// Assets are not refreshed here; the call only reports success.
   /// </summary>
   public Task<bool> UpdateAssetsAsync()
   {
      return Task.FromResult(true);
   }

   /// <summary>
   /// Neither the credential nor the token source is passed on to the validation.
   /// </summary>
   public Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken) =>
      ValidateCredentialAsync();

   public Task LoadTradesAsync(Symbol symbol) => GetSymbolTradesAsync(symbol);

   public string GenerateClientOrderID() => GuidUtility.GenerateOrderID();

}
