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
  public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string? senderID)
  {
    // The pattern binds result to false so the early return reports failure when there is nothing
    // tracked to cancel. With no open orders the exchange is never called.
    if (false is var result && _OpenOrders is null || _OpenOrders.Count == 0)
      return result;

    var symbolName = symbol.Name;

    var isSuccess = await CancelAllOrdersWithRetryAsync();

    // The filter runs after the bulk cancel, so local orders for this symbol are still cancelled
    // through CancelOrdersAsync even when the exchange request failed. closeExpIfFilled is false
    // for these.
    var ordersToCancel = _OpenOrders.Where(o => o.Symbol.Name == symbolName).ToArray();
    if (ordersToCancel.Length > 0)
      await CancelOrdersAsync(ordersToCancel, closeExpIfFilled: false, senderID);

    return isSuccess;
  }

  public async Task LoadTradesAsync(Symbol symbol)
  {
    var trades = await GetUserTradesAsync(symbol);

    foreach (var trade in trades)
      await ProcessUserTradeAsync(trade);
  }

  public async Task ModifyOrdersAsync(
    List<Order> modifiedOrders, // shares Symbol with originalOrders
    List<Order> originalOrders, // already filtred by receiver
    string? senderID, Guid chainID)
  {
    // Spot symbols and order types outside Limit, StopLimit and StopMarket cannot be amended in
    // place, so the whole batch goes through cancel and replace.
    if (modifiedOrders[0].Symbol.Type == SymbolType.Spot ||
        (modifiedOrders[0].Type & (OrderType.Limit | OrderType.StopLimit | OrderType.StopMarket)) == 0)
    {
      await CancelAndReplaceOrdersAsync(modifiedOrders, chainID); // it will be canceled and replaced
      return;
    }

    // All orders in the batch must be of one kind, all trigger or all plain, because a single
    // isTrigger flag picks the endpoint for every order. One mismatch sends the whole batch to
    // cancel and replace.
    bool? isTrigger = null;
    // modifiedOrders and originalOrders are paired by index, so both lists must have the same
    // order and length.
    for (int i = 0; i < modifiedOrders.Count; i++)
    {
      var requestedOrder = modifiedOrders[i];
      var originalOrder = originalOrders[i];
      var isOriginalTrigger = (originalOrder.Type & OrderType.Trigger) != 0;
      if (isOriginalTrigger != ((requestedOrder.Type & OrderType.Trigger) != 0))
      {
        await CancelAndReplaceOrdersAsync(modifiedOrders, chainID); // can't convert from Limit to Trigger. It will be canceled and replaced
        return;
      }
      isTrigger ??= isOriginalTrigger;
    }

    // The parallel amend is tied to the market connection's order channel token, so cancelling
    // that channel stops amendments still waiting to start.
    var options = new ParallelOptions
    {
      MaxDegreeOfParallelism = GateIoConsts.NumberOfConnections,
      CancellationToken = _MarketingConnection._ChannelOrders.Token,
    };
    await Parallel.ForEachAsync(modifiedOrders, options, async (ord, ct) =>
    {
      var foConvertedToOrder = TradeApp.Core.ProgramCore.SymbolManager.ConvertOrder(ord, ord.Price!.Value);
      if (foConvertedToOrder is null)
      {
        // Only the first order triggers cancel and replace for the batch. Any other order that
        // fails is just skipped, so the fallback runs at most once.
        if (ord == modifiedOrders[0])
        {
          // all will be canceled and replaced
          await CancelAndReplaceOrdersAsync(modifiedOrders, chainID);
        }
        return;
      }

      if (!isTrigger!.Value)
      {
        var args = new Dictionary<string, object?>(4, StringComparer.Ordinal)
        {
          ["price"] = foConvertedToOrder.Value.price.ToString(CultureInfoUtility.DefaultCultureInfo)
        };
        // A plain order is amended in place by its client ID, escaped because it goes into the URL
        // path. Only the price changes.
        var order = await $"futures/orders/{Uri.EscapeDataString(ord.ClientID)}"
          .PUT<Dictionary<string, object?>, GateIoFuturesOrder>(_RestClient, ctSource: null, args);

        if (order is null)
        {
          if (ord == modifiedOrders[0])
          {
            // all will be canceled and replaced
            await CancelAndReplaceOrdersAsync(modifiedOrders, chainID);
          }
          return;
        }

        var result = order.ToOrder(ord.Symbol, ord.Quantity, ord.ClientID) with
        {
          ReduceOnly = ord.ReduceOnly,
          TimeInForce = ord.TimeInForce,
          ChainID = chainID,
        };

        // Only the first order's result is published as an event. The other amended orders raise
        // no event here.
        if (ord == modifiedOrders[0])
        {
          try
          {
            var reqeust = new EventRequest(senderID, chainID, ExchangeEventu.GateIoOrderUpdated, result!);
            SendEvent(reqeust);
          }
          catch (Exception ex)
          {
            // A failed event send is logged and reported, but it does not undo the amendment that
            // has already been made on the exchange.
            LogException(ex);
            ReportEventFailure(nameof(ExchangeEventu.GateIoOrderUpdated), senderID, result, chainID);
          }
        }
      }
      else
      {
        var args = new Dictionary<string, object?>(4, StringComparer.Ordinal)
        {
          ["order_id"] = ord.GetExchangeID(Exchange.GateIo),
          ["trigger"] = new Dictionary<string, object?>(2, StringComparer.Ordinal)
          {
            ["price"] = ord.StopPrice!.Value.ToString(CultureInfoUtility.DefaultCultureInfo)
          },
          ["initial"] = new Dictionary<string, object?>(2, StringComparer.Ordinal) {
            ["price"] = ord.Price!.Value.ToString()
          }
        };
        // Trigger orders are addressed by exchange order ID. Any quote asset other than USDT goes
        // to the btc settlement path.
        var order = await $"futures/{(ord.Symbol.QuoteAsset == AssetType.USDT ? "usdt" : "btc")}/price_orders"
          .POST<Dictionary<string, object?>, GateIoFuturesTriggerOrder<string>>(_RestClient, ctSource: null, args);

        if (order is null)
        {
          if (ord == modifiedOrders[0])
          {
            // all will be canceled and replaced
            await CancelAndReplaceOrdersAsync(modifiedOrders, chainID);
          }
          return;
        }

        var result = order.ToOrder(ord.Symbol, ord.Quantity, ord.ClientID) with
        {
          ReduceOnly = ord.ReduceOnly,
          ChainID = chainID,
        };

        if (ord == modifiedOrders[0])
        {
          try
          {
            var reqeust = new EventRequest(senderID, chainID, ExchangeEventu.GateIoTriggerOrderUpdated, result!);
            SendEvent(reqeust);
          }
          catch (Exception ex)
          {
            LogException(ex);
            ReportEventFailure(nameof(ExchangeEventu.GateIoTriggerOrderUpdated), senderID, result, chainID);
          }
        }
      }
    });
  }

  public async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
  {
    // Both account lookups must succeed, otherwise an AppException is thrown before leverage is
    // sent.
    var accounts = await GetAccountsAsync(cancellationTokenSource) ?? throw new AppException(
        errorNotification: AppNotification.ErrorWithReason,
        args: [ExchangeEventsHandler.ProcessExchangeError(ExchangeEventu.GateIoOrderCanceled_FilledOnly_Failed, Exchange.GateIo)],
        dynamicNotification: true);

    var settlementAsset = GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset);

    var account = await GetAccountAsync(settlementAsset, cancellationTokenSource) ?? throw new AppException(
        errorNotification: AppNotification.ErrorWithReason,
        args: [ExchangeEventsHandler.ProcessExchangeError(ExchangeEventu.GateIoOrderCanceled_FilledOnly_Failed, Exchange.GateIo)],
        dynamicNotification: true);

    // leverage must box a decimal, because the unboxing cast throws for any other boxed type. It
    // is formatted with the invariant culture so the decimal point stays a dot.
    var leverageText = ((decimal)leverage).ToString(NumericUtility.InvariantCultureInfo);
    var query = new Dictionary<string, object?>(2, StringComparer.Ordinal)
    {
      ["leverage"] = leverageText,
    };

    var settle = GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset);
    // The call succeeds only when the exchange returns a position body.
    return await $"futures/{settle}/positions/{symbol.Name}/leverage"
      .POST<Dictionary<string, object?>, GateIoFuturesPosition>(_RestClient, cancellationTokenSource, query) is not null;
  }

  public Task<bool> UpdateAssetsAsync() => Task.FromResult(true);

  /// <summary>
  /// The "t-" prefix is added to every client order ID; the same value is sent as the order "text"
  /// field.
  /// </summary>
  public string GenerateClientOrderID() => "t-" + GuidUtility.GenerateOrderID();

  public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
  {
    // The available balance limits a new position. GetMaxPurchasingPower uses the total balance
    // instead and always works in dollars.
    var availableBalance = GetUserData().Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.AvailableBalance;
    if (availableBalance is null)
      return null;

    return CalculateMaxPosition(symbol, targetLeverage, availableBalance.Value, ConfigManager.DOM.OrdersInDollars);
  }

  public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
  {
    if (leverage is null)
      return null;

    var totalBalance = GetUserData().Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.TotalBalance;
    if (totalBalance is null)
      return null;

    return CalculateMaxPosition(symbol, leverage.Value, totalBalance.Value, ordersInDollars: true);
  }

  public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

  public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

  internal static Dictionary<string, object?> GeneratePlaceOrderQuery(Order order)
  {
    // Futures size is sent in contracts, not in base units: quantity 0.5 with a contract value of
    // 0.01 gives 50. A sell is sent as a negative size, so the sign carries the side.
    var dpqq = order.Quantity / order.Symbol.ContractValue!.Value;
    string sized = order.Side == OrderSide.Sell ? (-dpqq).ToString("G0", NumericUtility.InvariantCultureInfo) : dpqq.ToString("G0", NumericUtility.InvariantCultureInfo);

    var args = new Dictionary<string, object?>(capacity: 3, StringComparer.Ordinal)
    {
      ["contract"] = order.Symbol.Name,
      ["size"] = sized,
      ["text"] = order.ClientID,
    };

    switch (order.Type)
    {
      // A market order is sent as an IOC order with price 0.
      case OrderType.Market:
        args["price"] = "0";
        args["tif"] = GateIoTimeInForce.ioc;
        break;

      case OrderType.Limit:
        var realPrice = order.Symbol.GetRealPrice(order.Price!.Value).ToString(CultureInfoUtility.DefaultCultureInfo);
        args["price"] = realPrice;
        args["tif"] = GateIoEnumConverters.ConvertTimeInForce(order.TimeInForce);
        break;

      // These types must go through GeneratePlaceTriggerOrderQuery; placing them here throws.
      case OrderType.StopMarket:
      case OrderType.StopLimit:
      case OrderType.StopLoss:
        throw new AppException(AppNotification.ExchangeOrderNotSupportedType, order.Symbol.Type, order);

      // TakeProfit is placed as a plain order priced at its stop price and carries no tif.
      case OrderType.TakeProfit:
        realPrice = order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo);
        args["price"] = realPrice;
        break;
    }

    if (order.ReduceOnly)
      args["reduce_only"] = "true";

    return args;
  }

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
      // StopLoss closes the whole position, so it sends no amount.
      case OrderType.StopLoss:
        initial["close"] = true;
        break;

      case OrderType.StopLimit:
      case OrderType.StopMarket:
        var qSized = order.Quantity / order.Symbol.ContractValue!.Value;
        var sized = (order.Side == OrderSide.Sell ? -qSized : qSized).ToString(CultureInfo.InvariantCulture);
        initial["amount"] = sized;
        break;
    }

    // Every type except StopLimit fills at market after triggering, so it is sent with price 0 and
    // IOC.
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

  private static PeriodicSocketSubscriptionArgs CreatePingSubscriptionArgs() => new(payload: JsonSerializer.Generic.Utf16.Serialize(new GateIoSocketRequest(id: null, channel: "futures.ping", eventType: string.Empty, payload: null)), 5);

  private List<ISocketRequest> CreateUserSubscriptionRequests()
  {
    var subscriptions = new List<ISocketRequest>(capacity: 3);
    var authRequest = new GateIoSocketAuthRequest(GenerateRequestID, "futures.usertrades", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(GenerateRequestID, "futures.orders", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(GenerateRequestID, "futures.balances", "subscribe", null);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(GenerateRequestID, "futures.autoorders", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    authRequest = new GateIoSocketAuthRequest(GenerateRequestID, "futures.positions", "subscribe", GateIoConsts.SubscriptionPayload);
    subscriptions.Add(authRequest);
    return subscriptions;
  }

  private async Task<List<GateIoFuturesAccount>?> GetAccountsAsync(CancellationTokenSource? cancellationTokenSource = null)
    => await "futures/accounts".GET<GateIoFuturesAccount[]>(_RestClient, cancellationTokenSource) is GateIoFuturesAccount[] arr
      ? (arr is [] ? [] : [.. arr])
      : null;

  private async Task<GateIoFuturesAccount?> GetAccountAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
    => await $"futures/{settlementAsset}/accounts".GET<GateIoFuturesAccount>(_RestClient, cancellationTokenSource) is GateIoFuturesAccount account
      ? account
      : null;

  private async Task<(List<GateIoFuturesOrder>? orders, List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>? triggerOrders)?> GetOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    List<GateIoFuturesOrder>? orders = null; List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>? triggerOrders = null;
    // Orders are gathered from every settlement asset. Plain orders are fetched in a single call,
    // while trigger orders are paged by offset.
    foreach (var settlementAsset in Enum.GetValues<GateIoFuturesSettleAssetType>())
    {
      var tmp = await GetOrdersAsync(settlementAsset, cancellationTokenSource);
      if (tmp is { Length: > 0 })
      {
        orders ??= [];
        orders.AddRange(tmp);
      }

      int i = 0;
      // Trigger order IDs are tracked so that overlapping pages are not added twice. Paging stops
      // on an empty page, on a page with nothing new, or once a duplicate makes the count fall
      // behind the offset.
      var tmp2 = new HashSet<long>();
      do
      {
        var tmp3 = await GetTriggerOrdersAsync(settlementAsset, i, cancellationTokenSource);
        // A failed trigger page throws away everything gathered so far and returns null.
        if (tmp3 is null)
          return null;
        if (tmp3.Length == 0)
          break;
        if (tmp3 is { Length: > 0 })
        {
          triggerOrders ??= [];
          i += tmp3.Length;
          var addedCount = 0;
          foreach (var item in tmp3)
          {
            if (tmp2.Add(item.ID))
            {
              triggerOrders.Add(item); addedCount++;
            }
          }

          if (addedCount == 0)
          {
            break;
          }
        }
      } while (tmp2.Count == i);
    }
    return (orders, triggerOrders);
  }

  private async Task<GateIoFuturesOrder[]?> GetOrdersAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
  {
    return await $"futures/{settlementAsset}/orders".GET<GateIoFuturesOrder[]>(_RestClient, cancellationTokenSource);
  }

  private async Task<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>[]?> GetTriggerOrdersAsync(GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource = null)
  {
    return await $"futures/{settlementAsset}/price_orders".GET<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>[]>(_RestClient, cancellationTokenSource,
      args: new Dictionary<string, object>(1, StringComparer.Ordinal)
      {
        ["offset"] = offset.ToString(NumericUtility.InvariantCultureInfo),
      });
  }

  private async Task<List<GateIoFuturesPosition>?> GetPositionsAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    List<GateIoFuturesPosition>? allPositions = null;
    foreach (var settlementAsset in Enum.GetValues<GateIoFuturesSettleAssetType>())
    {
      var positions = await GetPositionsPageAsync(settlementAsset, offset: 0, cancellationTokenSource);
      if (positions is null)
        return null;

      int i = 0;
      while (positions.Length > 0)
      {
        allPositions ??= [];
        allPositions.AddRange(positions);

        i += positions.Length;
        var  newPositions = await GetPositionsPageAsync(settlementAsset, i, cancellationTokenSource);
        if (newPositions is null)
          return null;
        // Each new page is reduced to the positions not seen before, which ends the loop when the
        // exchange repeats a page. This relies on GateIoFuturesPosition equality.
        positions = [.. newPositions.Except(allPositions)];
      };
    }
    return allPositions;
  }

  private async Task<GateIoFuturesPosition[]?> GetPositionsPageAsync(GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource = null)
    => await $"futures/{settlementAsset}/positions"
      .GET<GateIoFuturesPosition[]>(_RestClient, cancellationTokenSource, new Dictionary<string, object>(1, StringComparer.Ordinal)
      {
        ["offset"] = offset.ToString(NumericUtility.InvariantCultureInfo)
      });

  private async Task<bool> CancelAllOrdersRequestAsync(CancellationTokenSource? cancellationTokenSource = null) => await "futures/orders".DELETE<string>(_RestClient, cancellationTokenSource) is not null;

  private async Task<GateIoFuturesRiskTier[]?> GetRiskTiersAsync(GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource = null)
    => await $"futures/{settlementAsset}/risk_limit_tiers"
      .GET<GateIoFuturesRiskTier[]>(_RestClient, cancellationTokenSource, new Dictionary<string, object>(1, StringComparer.Ordinal)
      {
        ["offset"] = offset.ToString(NumericUtility.InvariantCultureInfo)
      });

  private async Task<bool> LoadFeesAsync(CancellationTokenSource? cancellationTokenSource = null) => await "fees".GET<GateIoFuture>(_RestClient, cancellationTokenSource) is not null;

  private async Task<Dictionary<string, GateIoFuturesFeeRate>?> GetFeeRatesAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
  {
    var result = await $"futures/{settlementAsset}/account_book".GET<GateIoFuturesAccountBook[]>(_RestClient, cancellationTokenSource, new Dictionary<string, object?>(1, StringComparer.Ordinal)
    {
      ["type"] = "fee",
    }, linkedNext: false);
    if (result is { Length: > 0 })
    {
      var feeRates = new Dictionary<string, GateIoFuturesFeeRate>(result.Length, StringComparer.Ordinal);
      // Only fee entries from the last two days count. Only the first negative change per symbol
      // is kept, which is the first one in response order.
      var lastTimestamp = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds();
      foreach (var item in result)
      {
        if (item.Time < lastTimestamp)
          continue;

        if (item.Change >= 0 || item.Symbol is null || item.Symbol == "null" || feeRates.ContainsKey(item.Symbol))
        {
          continue;
        }

        feeRates[item.Symbol] = new GateIoFuturesFeeRate(item);
      }
      return feeRates;
    }

    return null;
  }

  private async Task<GateIoFuturesUserTrade[]?> GetUserTradesAsync(Symbol symbol, string? lastTradeId = null, CancellationTokenSource? cancellationTokenSource = null)
=> await "futures/usdt/my_trades_timerange".GET<GateIoFuturesUserTrade[]>(_RestClient, cancellationTokenSource, args: new Dictionary<string, object?>(4, StringComparer.Ordinal)
{
  ["contract"] = symbol.Name,
  ["last_id"] = lastTradeId,
  ["from"] = DateTimeOffset.UtcNow.AddDays(-16).ToUnixTimeSeconds().ToString(),
  ["to"] = DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeSeconds().ToString(),
});

  private async Task<bool> CloseAllPositionsAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    var positions = await GetPositionsAsync(cancellationTokenSource);
    if (positions is { Count: > 0 })
    {
      var tasks = new List<Task>();
      foreach (var position in positions)
      {
        var query = new Dictionary<string, object?>(1, StringComparer.Ordinal)
        {
          ["market_type"] = "F",
        };

        // Every position gets two requests at once: a close and a liquidate IOC order. Both run in
        // parallel.
        var task = $"futures/{position.FuturesSettleAsset}/positions/{position.Name}/close"
          .POST<Dictionary<string, object?>, GateIoFuturesOrder>(_RestClient, cancellationTokenSource, query);
        tasks.Add(task);

        var query2 = new Dictionary<string, object?>(3, StringComparer.Ordinal)
        {
          ["settle"] = position.FuturesSettleAsset.ToString(),
          ["contract"] = position.Name,
          ["order_type"] = "liquidate_ioc"
        };
        task = $"futures/{position.FuturesSettleAsset}/liq_orders".POST<Dictionary<string, object?>, GateIoFuturesOrder>(_RestClient, cancellationTokenSource, query2);
        tasks.Add(task);
      }

      // Task.WhenAll rethrows if any request faults, so the status check below only runs when
      // every request finished. The 2-second delay gives the exchange time before the caller
      // carries on.
      await Task.WhenAll(tasks);
      await Task.Delay(2000);
      foreach (var task in tasks)
      {
        if (task.Status != TaskStatus.RanToCompletion)
          return false;
      }
    }
    return true;
  }
}
