/*
 * Declares the contract for one exchange user connection bound to a single symbol type. It covers
 * account and socket setup, connecting, placing, cancelling and modifying orders, leverage and
 * risk-tier queries, and status reporting. Placing, cancelling and modifying orders return plain
 * Tasks, so their outcomes reach callers through the OnOrder events rather than through return
 * values. CancelAllOrdersAsync is the one cancel method that returns a bool. Disposal is
 * asynchronous through IAsyncDisposable.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IExchangeUserConnectionByType : IRestProvider, IAsyncDisposable
{
    event EventHandler<OrderPlacedEventArgs> OnOrderPlaced;
    event EventHandler<EventArgs> OnStatusChanged;
    event EventHandler<OrderIdInfo> OnOrderPlacedError;
    event EventHandler<OrderCancelledEventArgs> OnOrderCancelled;
    event EventHandler<OrderIdInfo> OnOrderCancelledError;
    event EventHandler<OrdersCancelledEventArgs> OnOrdersCancelled;

    ExchangeType ExchangeType { get; }
    SymbolType SymbolType { get; }
    ConnectionStatus Status { get; }
    ConnectionIssueReason? LastConnectionIssue { get; }
    bool AccountCanTrade { get; }
    bool IsSupportType(SymbolType type);
    Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null);
    Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null);
    Task LoadTradesAsync(Symbol symbol);
    Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null);
    Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null);
    Task DisconnectAsync();
    Task<bool> UpdateAssetsAsync();
    Task PlaceNewOrderAsync(Order order, string senderID);
    Task CancelOrderAsync(Order order, string senderID);
    Task CancelOrdersAsync(List<Order> orders, string senderID);
    Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID);
    Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID);
    /// <summary>
    /// Leverage is typed as object, so each implementation decides which value types it accepts.
    /// </summary>
    Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null);
    Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null);
    string GenerateClientOrderID();
    decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage);
    decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage);
    Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null);
    bool IsSupportOrder(Order order);
    /// <summary>
    /// The default body reports risk tiers as already loaded, and implementations may supply their
    /// own value instead.
    /// </summary>
    RiskTiersLoadStatus RiskTiersLoadStatus => RiskTiersLoadStatus.Loaded;
}
