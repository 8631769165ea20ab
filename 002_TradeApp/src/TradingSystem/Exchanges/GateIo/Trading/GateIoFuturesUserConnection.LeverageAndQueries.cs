/*
 * Part of a futures user connection for Gate.io that handles leverage changes, buying-power
 * estimates and outgoing request shapes. SetLeverageAsync checks that accounts load, then posts a
 * signed leverage request whose success depends only on getting a position back. The two sizing
 * methods read the owner's futures balance for the symbol's quote asset and pass it to
 * CalculateMaxLeverage. The two query builders turn an Order into plain dictionaries for regular
 * or trigger orders, signing sell sizes negative. The socket helpers build a ping request and the
 * authenticated user-channel subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using Braroro.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Order = TradeApp.Models.TradingSystem.Order;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
  public async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
  {
    // Both account loads act as guards: a null result from either raises ExchangeLoadAccountFailed
    // before any leverage request is sent.
    var accounts = await GetAccountByAllSettlementAssetsAsync(cancellationTokenSource) ?? throw new AppException(
        AppNotification.ExchangeLoadAccountFailed, Owner.Type, SymbolType, Owner.Settings.Title);

    var settlementAsset = GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset);

    var account = await GetAccountBySettlementAssetAsync(settlementAsset, cancellationTokenSource) ?? throw new AppException(
        AppNotification.ExchangeLoadAccountFailed, Owner.Type, SymbolType, Owner.Settings.Title);

    // Unboxing requires leverage to hold a boxed decimal; a boxed int or double throws
    // InvalidCastException here.
    var leverageText = ((decimal)leverage).ToString(NumericUtility.InvariantCultureInfo);
    var query = new Dictionary<string, object>(2, StringComparer.Ordinal)
    {
      ["leverage"] = leverageText,
    };

    var settle = GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset);
    try
    {
      // The leverage goes in the query rather than the path, and the call counts as successful
      // whenever any position is deserialized.
      return await _restService.SendSignedAsync<GateIoFuturesPosition>(
        string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.SetPositionLeverageUri, settle, symbol.Name),
        HttpMethod.Post, SyncDateTime, GateIoRestService.DefaultRecvWindow, cancellationTokenSource?.Token ?? default, query).ConfigureAwait(false) is not null;
    }
    catch (DefaultRestException ex)
    {
      HandleRestException(ex, null, symbol, null, query);
      return false;
    }
  }

  /// <summary>
  /// No load is done here and the method always reports success, like the risk-tier and leverage
  /// loaders below.
  /// </summary>
  public Task<bool> UpdateAssetsAsync() => Task.FromResult(true);

  public string GenerateClientOrderID() => "t-" + GuidUtility.GenerateOrderID();

  public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
  {
    // Sizing uses the available balance and the OrdersInDollars setting, whereas purchasing power
    // below uses the total balance and always settles in quote.
    var availableBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.AvailableBalance;
    if (availableBalance is null)
      return null;

    return CalculateMaxLeverage(symbol, targetLeverage, availableBalance.Value, ConfigManager.DOM.OrdersInDollars);
  }

  public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
  {
    if (leverage is null)
      return null;

    var totalBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.TotalBalance;
    if (totalBalance is null)
      return null;

    return CalculateMaxLeverage(symbol, leverage.Value, totalBalance.Value, settleInQuote: true);
  }

  public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

  public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

  /// <summary>
  /// Orders are sized in contracts: quantity divided by ContractValue, which must be set or the
  /// access throws.
  /// </summary>
  internal static Dictionary<string, object?> GeneratePlaceOrderQuery(Order order)
  {
    var dpqq = order.Quantity / order.Symbol.ContractValue!.Value;
    // A sell is sent as a negative size, so 0.5 at a contract value of 0.0001 becomes "-5000".
    string sized = order.Side == OrderSide.Sell ? (-dpqq).ToString("G0", NumericUtility.InvariantCultureInfo) : dpqq.ToString("G0", NumericUtility.InvariantCultureInfo);

    var args = new Dictionary<string, object?>(capacity: 3, StringComparer.Ordinal)
    {
      ["contract"] = order.Symbol.Name,
      ["size"] = sized,
      ["text"] = order.ClientID,
    };

    switch (order.Type)
    {
      // A market order is sent as price "0" with immediate-or-cancel.
      case OrderType.Market:
        args["price"] = "0";
        args["tif"] = GateIoTimeInForce.ioc;
        break;

      case OrderType.Limit:
        var realPrice = order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo);
        args["price"] = realPrice;
        args["tif"] = GateIoEnumConverters.ConvertTimeInForce(order.TimeInForce);
        break;

      // Stop types cannot go through this path and are rejected with
      // ExchangeOrderNotSupportedType.
      case OrderType.StopMarket:
      case OrderType.StopLimit:
      case OrderType.StopLoss:
        throw new AppException(AppNotification.ExchangeOrderNotSupportedType, order.Symbol.Type, order);

      // A take-profit order uses its StopPrice as the price and gets no tif, so the exchange
      // default applies.
      case OrderType.TakeProfit:
        realPrice = order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo);
        args["price"] = realPrice;
        break;
    }

    if (order.ReduceOnly)
      args["reduce_only"] = "true";

    return args;
  }

  /// <summary>
  /// Builds a nested body with a trigger block for the firing condition, an initial block for the
  /// order placed when it fires, and the settle asset.
  /// </summary>
  private Dictionary<string, object?> GeneratePlaceTriggerOrderQuery(Order order)
  {
    var symbolName = order.Symbol.Name;
    var trigger = new Dictionary<string, object?>(3, StringComparer.Ordinal)
    {
      ["price"] = order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo),
      ["price_type"] = 0,
      ["strategy_type"] = 0,
      ["rule"] = order.Side == OrderSide.Sell ? 2 : 1,
    };

    var initial = new Dictionary<string, object?>(4, StringComparer.Ordinal)
    {
      ["contract"] = symbolName,
      ["text"] = order.ClientID
    };

    switch (order.Type)
    {
      // A stop-loss sends close instead of an amount, so it carries no size.
      case OrderType.StopLoss:
        initial["close"] = true;
        break;

      case OrderType.StopLimit:
      case OrderType.StopMarket:
        var qSized = order.Quantity / order.Symbol.ContractValue!.Value;
        // The size is signed the same way as in GeneratePlaceOrderQuery, but it is formatted with
        // InvariantCulture instead of "G0".
        var sized = (order.Side == OrderSide.Sell ? -qSized : qSized).ToString(CultureInfo.InvariantCulture);
        initial["amount"] = sized;
        break;
    }

    // Every type except StopLimit fires as a market order with price "0" and ioc; StopLimit uses
    // its limit Price and sets no tif.
    if (order.Type != OrderType.StopLimit)
    {
      initial["price"] = "0";
      initial["tif"] = "ioc";
    }
    else
    {
      var realPrice = order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo);
      initial["price"] = realPrice;
    }

    return new Dictionary<string, object?>(3, StringComparer.Ordinal)
    {
      ["trigger"] = trigger,
      ["initial"] = initial,
      ["settle"] = GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset),
    };
  }

  private static PeriodicSocketSubscriptionArgs CreatePingSubscriptionArgs() => new(JsonSerializer.Generic.Utf16.Serialize(new GateIoSocketRequest { Channel = "futures.ping", Event = string.Empty }), 5);

  /// <summary>
  /// Each request carries SendAuthentication, so every channel subscribes with signed credentials;
  /// the list grows past its initial capacity to five entries.
  /// </summary>
  private List<ISocketRequest> CreateUserSubscriptionRequests()
  {
    var subscriptions = new List<ISocketRequest>(capacity: 3);
    var authRequest = new GateIoSocketAuthRequest(SendAuthentication, "futures.usertrades", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(SendAuthentication, "futures.orders", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    // The balances channel is the only one subscribed without the shared payload.
    authRequest = new GateIoSocketAuthRequest(SendAuthentication, "futures.balances", "subscribe", null);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(SendAuthentication, "futures.autoorders", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(SendAuthentication, "futures.positions", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    return subscriptions;
  }
}
