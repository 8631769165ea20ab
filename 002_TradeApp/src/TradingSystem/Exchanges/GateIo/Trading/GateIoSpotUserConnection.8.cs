using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
	public async Task UpdateDailyTradesAsync(Symbol symbol)
	{
		GateIoSpotUserTrade[] items = await LoadSymbolTradesAsync(symbol).ConfigureAwait(continueOnCapturedContext: false);
		if (items != null)
		{
			List<Trade> list = new List<Trade>(items.Length);
			GateIoSpotUserTrade[] array = items;
			foreach (GateIoSpotUserTrade gateIoSpotUserTrade in array)
			{
				// The mapper can return null, and those trades are dropped rather than passed to
				// the account.
				Trade trade = GateTradeMapper.ToTrade(gateIoSpotUserTrade, Exchange, symbol.Type);
				if (trade != null)
				{
					list.Add(trade);
				}
			}
			Owner.Account.UpdateDailyTrades(symbol, list);
		}
	}

	private async Task<GateIoSpotUserTrade[]> LoadSymbolTradesAsync(Symbol symbol)
	{
		// Returns null both when the client is missing and when it has been disposed, because a
		// null client makes the comparison null, which is not false.
		if (_currentTraderService?.IsDisposed != false)
		{
			return null;
		}
		Dictionary<string, object> urlParams = new Dictionary<string, object>(StringComparer.Ordinal)
		{
			{ "currency_pair", symbol.Name },
			{ "limit", 500 }
		};
		try
		{
			GateIoSpotUserTrade[] result;
			using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(120.0)))
			{
				// The token caps the whole request at 120 seconds, no matter what the 45000
				// argument allows.
				result = await _currentTraderService.SendSignedAsync<GateIoSpotUserTrade[]>("/api/v4/spot/my_trades", HttpMethod.Get, SyncDateTime, 45000, cts.Token, urlParams).ConfigureAwait(continueOnCapturedContext: false);
			}
			return result;
		}
		catch (DefaultRestException ex)
		{
			ex.ProcessException(ExchangeType, SymbolType, this);
		}
		catch (Exception arg)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, arg);
		}
		return null;
	}

	public async Task ModifyOrders(List<Order> modifiedOrders, List<Order> originalOrders, Guid chainID, string senderID)
	{
		if (_currentTraderService?.IsDisposed != false)
		{
			ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.ModifyOrders");
			return;
		}
		List<Dictionary<string, object>> batch = new List<Dictionary<string, object>>(modifiedOrders.Count);
		for (int i = 0; i < modifiedOrders.Count; i++)
		{
			Order modify = modifiedOrders[i];
			Order baseOrder = originalOrders[i];
			// The waited message is registered under the client ID before the request, so replies
			// arriving on the socket can be matched to this chain.
			Owner.AddWaitedMessage(modify.ClientID, new BusMessage(this, new OutputModifyOrder(modify), chainID));
			Dictionary<string, object> urlParams = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				{
					"order_id",
					(!string.IsNullOrWhiteSpace(modify.ExchangeOrderID)) ? ((object)modify.ExchangeOrderID) : ((object)modify.ClientID)
				},
				{ "currency_pair", modify.Symbol.Name },
				{ "amend_text", modify.ClientID },
				{
					"account",
					GateIoSpotAccountType.spot
				}
			};
			// The amount sent is the new total size, meaning remaining plus already executed. For
			// example, 3 left and 2 filled sends 5. It is only sent when that total differs from
			// the original order's quantity.
			if (modify.Quantity + modify.ExecutedQuantity != baseOrder.Quantity)
			{
				urlParams.Add("amount", (modify.Quantity + modify.ExecutedQuantity).ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			long? price = modify.Price;
			if (price.HasValue)
			{
				price = modify.Price;
				long? price2 = baseOrder.Price;
				// This is nullable equality, so the price is sent only when it actually changed,
				// converted from ticks to a real price.
				if (!(price.GetValueOrDefault() == price2.GetValueOrDefault() && price.HasValue == price2.HasValue))
				{
					urlParams.Add("price", modify.Symbol.GetRealPrice(modify.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
				}
			}
			// Stop orders cannot be amended here, and the whole batch is aborted on the first one.
			if (modify.Type == OrderType.StopLimit || modify.Type == OrderType.StopMarket)
			{
				throw new AppException(AppNotification.ExchangeOrderNotSupportedType, Owner.Type, baseOrder);
			}
			batch.Add(urlParams);
		}
		Stopwatch watch = Stopwatch.StartNew();
		try
		{
			using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15.0));
			GateIoSpotOrderResult[] items = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult[]>("/api/v4/spot/amend_batch_orders", HttpMethod.Post, SyncDateTime, 45000, cts.Token, null, batch).ConfigureAwait(continueOnCapturedContext: false);
			watch.Stop();
			// Results are paired with modifiedOrders by position. The response must keep the batch
			// order and length.
			int index = 0;
			GateIoSpotOrderResult[] array = items;
			foreach (GateIoSpotOrderResult gateIoSpotOrderResult in array)
			{
				Order order = modifiedOrders[index];
				order.ModifyingStatus = OrderModifyingStatus.None;
				// One stopwatch times the whole batch, so every order gets the same ping.
				order.Ping = (uint)watch.ElapsedMilliseconds;
				if (!gateIoSpotOrderResult.Succeeded)
				{
					// On a per-order rejection, the local price and stop price are rolled back to
					// the original values.
					order.Price = originalOrders[index].Price;
					order.StopPrice = originalOrders[index].StopPrice;
					this.OrderRejected?.Invoke(this, new OrderIdInfo(gateIoSpotOrderResult.Id.ToString(CultureInfo.InvariantCulture), gateIoSpotOrderResult.Text));
					int result = -1;
					// A non-numeric or missing error code is reported as -1.
					if (int.TryParse(gateIoSpotOrderResult.ErrorCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result2))
					{
						result = result2;
					}
					DefaultRestException ex = new DefaultRestException(gateIoSpotOrderResult.ErrorMessage)
					{
						ApiException = new GateIoApiException(gateIoSpotOrderResult.ErrorMessage, result)
					};
					ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, batch);
				}
				else
				{
					this.OrderPlaced?.Invoke(this, new OrderPlacedEventArgs(gateIoSpotOrderResult.Id, gateIoSpotOrderResult.Text));
				}
				index++;
			}
		}
		catch (DefaultRestException ex2)
		{
			watch.Stop();
			int q = 0;
			uint elapsedMilliseconds = (uint)watch.ElapsedMilliseconds;
			// The whole request failed, so every order in the batch is rolled back, unmarked as
			// closing, and reported rejected.
			foreach (Order item in modifiedOrders)
			{
				item.Ping = elapsedMilliseconds;
				item.ModifyingStatus = OrderModifyingStatus.None;
				item.Price = originalOrders[q].Price;
				item.StopPrice = originalOrders[q].StopPrice;
				if (item.Position != null)
				{
					item.Position.IsClosing = false;
				}
				this.OrderRejected?.Invoke(this, new OrderIdInfo(item.ExchangeOrderID, item.ClientID));
				ex2.ProcessException(ExchangeType, SymbolType, this, senderID, item.Symbol, item, batch);
				q++;
			}
		}
		catch (Exception arg)
		{
			watch.Stop();
			int num = 0;
			uint elapsedMilliseconds2 = (uint)watch.ElapsedMilliseconds;
			// This is the same rollback as above, but the failure is only logged, with no REST
			// error handling.
			foreach (Order item2 in modifiedOrders)
			{
				item2.Ping = elapsedMilliseconds2;
				item2.ModifyingStatus = OrderModifyingStatus.None;
				item2.Price = originalOrders[num].Price;
				item2.StopPrice = originalOrders[num].StopPrice;
				if (item2.Position != null)
				{
					item2.Position.IsClosing = false;
				}
				this.OrderRejected?.Invoke(this, new OrderIdInfo(item2.ExchangeOrderID, item2.ClientID));
				ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, new object[] { item2.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, arg);
				num++;
			}
		}
	}

	/// <summary>
	/// This is a timer callback. It acts only while connecting or reconnecting and while some
	/// required channels are still unconfirmed.
	/// </summary>
	private async void DoHeartbeat(object state)
	{
		WebSocketState socketState = _socketState;
		if (!(state is ExchangeWebSocket) || socketState == null)
		{
			return;
		}
		switch (Status)
		{
		case ConnectionStatus.Connecting:
		case ConnectionStatus.Reconnecting:
			if (socketState.ConfirmedChannels.Count >= socketState.RequiredChannels.Count)
			{
				break;
			}
			// Subscriptions are resent with counts 1 through 4. After that, the socket is closed
			// and restarted. A failed resend restarts at once.
			if (socketState.ReconnectionCount <= 3)
			{
				int num2 = ++socketState.ReconnectionCount;
				if (await ResendSubscriptionsAsync(num2).ConfigureAwait(continueOnCapturedContext: false))
				{
					ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, new object[] { ExchangeType, num2 }, null);
				}
				else
				{
					RestartSocket(socketState);
				}
			}
			else
			{
				await CloseSocketAsync().ConfigureAwait(continueOnCapturedContext: false);
				RestartSocket(socketState);
			}
			break;
		}
	}

	public async Task<long?> GetPingAsync()
	{
		// Ping is the wall-clock round trip of a server-time request. An empty server time yields
		// null.
		DateTime start = DateTime.UtcNow;
		SyncDateTime serverTime = await GetServerTimeAsync(null).ConfigureAwait(continueOnCapturedContext: false);
		if (!serverTime.IsEmpty())
		{
			return (long)(DateTime.UtcNow - start).TotalMilliseconds;
		}
		return null;
	}

	public async Task OpenOrderAsync(Order order, string senderID)
	{
		try
		{
			// The stopwatch is rented from a shared pool and must be returned on every path that
			// reaches the request.
			Stopwatch watch = Account.Exchange.StopwatchPool.Rent();
			Dictionary<string, object> urlParams = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				{ "currency_pair", order.Symbol.Name },
				{ "account", GateIoSpotAccountType.spot }
			};
			if (order.IsReduceOnly)
			{
				urlParams.Add("4_eOy8FsEP", true);
			}
			if (!string.IsNullOrWhiteSpace(order.ClientID) && order.ClientID.StartsWith(AppSettings.OrderClientIdPrefix))
			{
				urlParams.Add("text", order.ClientID);
			}
			decimal price;
			switch (order.Type)
			{
			case OrderType.Limit:
				urlParams.Add("type", GateIoSpotOrderSide.limit);
				// Prices are in ticks. A sell is lowered by the symbol's negative offset and
				// floored, and a buy is raised by the positive offset and ceiled. For example,
				// 10050 minus 3 gives 10047 ticks.
				if (order.Side == OrderSide.Sell && order.Symbol.Negative.Price != null)
				{
					price = order.Symbol.GetRealPrice(Math.Floor(order.Price.Value - order.Symbol.Negative.Price.Value));
				}
				else if (order.Side == OrderSide.Buy && order.Symbol.Positive.Price != null)
				{
					price = order.Symbol.GetRealPrice(Math.Ceiling(order.Price.Value + order.Symbol.Positive.Price.Value));
				}
				else
				{
					price = order.Symbol.GetRealPrice(order.Price.Value);
				}
				urlParams.Add("price", price.ToString(CultureInfoUtility.DefaultCultureInfo));
				break;
			case OrderType.Market:
				// Market orders go out as limit orders at an offset price, paired below with
				// immediate-or-cancel, so they never rest on the book.
				urlParams.Add("type", GateIoSpotOrderSide.limit);
				if (order.Symbol.Negative.Price != null)
				{
					price = order.Symbol.GetRealPrice(Math.Floor(order.Price.Value - order.Symbol.Negative.Price.Value));
				}
				else
				{
					price = order.Symbol.GetRealPrice(order.Price.Value);
				}
				urlParams.Add("price", price.ToString(CultureInfoUtility.DefaultCultureInfo));
				break;
			default:
				throw new AppException(AppNotification.ExchangeOrderNotSupportedType, Owner.Type, order);
			}
			// A reduce-only spot order takes precedence over the market and user time-in-force
			// choices.
			if (order.IsReduceOnly && order.Symbol.Type == SymbolType.Spot)
			{
				urlParams.Add("time_in_force", GateIoSpotTimeInForce.PendingOrCancelled);
			}
			else if (order.Type == OrderType.Market)
			{
				urlParams.Add("time_in_force", GateIoSpotTimeInForce.ImmediateOrCancelled);
			}
			else
			{
				switch (order.TimeInForce)
				{
				case OrderTimeInForce.FillOrKill:
					urlParams.Add("time_in_force", GateIoSpotTimeInForce.FillOrKill);
					break;
				case OrderTimeInForce.ImmediateCancel:
					urlParams.Add("time_in_force", GateIoSpotTimeInForce.ImmediateOrCancelled);
					break;
				case OrderTimeInForce.GoodTillCancel:
					urlParams.Add("time_in_force", GateIoSpotTimeInForce.GoodTillCancelled);
					break;
				default:
					throw new AppException(AppNotification.ExchangeOrderNotSupportedTimeInForce, Owner.Type, order);
				}
			}
			// Quantity offsets mirror the price offsets. For example, selling 10.4 with an offset
			// of 0.5 sends floor(9.9), which is 9.
			if (order.Side == OrderSide.Sell && order.Symbol.Negative.Quantity != null)
			{
				decimal value = Math.Floor(order.Quantity - order.Symbol.Negative.Quantity.Value);
				urlParams.Add("amount", value.ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			else if (order.Side == OrderSide.Buy && order.Symbol.Positive.Quantity != null)
			{
				decimal value2 = Math.Ceiling(order.Quantity + order.Symbol.Positive.Quantity.Value);
				urlParams.Add("amount", value2.ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			else
			{
				urlParams.Add("amount", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			// The exchange expects the side as a lowercase enum name, "buy" or "sell".
			urlParams.Add("side", order.Side.ToString().ToLower());
			switch (Account.Settings.MarginType)
			{
			case MarginModeType.Isolated:
				// The indexer is used because "account" was already added above, and Add would
				// throw on the duplicate key.
				urlParams["account"] = "margin";
				if (!order.IsReduceOnly)
				{
					// Opening orders borrow automatically, while reduce-only orders repay
					// automatically.
					urlParams.Add("auto_borrow", true);
				}
				else
				{
					urlParams.Add("auto_repay", true);
				}
				break;
			case MarginModeType.Cross:
				urlParams["account"] = "cross_margin";
				if (!order.IsReduceOnly)
				{
					urlParams.Add("auto_borrow", true);
				}
				else
				{
					urlParams.Add("auto_repay", true);
				}
				break;
			case MarginModeType.Custom:
			{
				string customMarginType = order.Symbol.CustomMarginType;
				string text = customMarginType;
				// Custom mode reads the per-symbol setting. Only "isolated" and "cross" are
				// accepted, and anything else, including null, throws.
				if (!(text == "isolated"))
				{
					if (!(text == "cross"))
					{
						throw new AppException(AppNotification.ExchangeInvalidCustomSymbolMarginMode, Owner.Type, SymbolType, Account.Settings.Title, order.Symbol.ToString());
					}
					urlParams["account"] = "cross_margin";
				}
				else
				{
					urlParams["account"] = "margin";
				}
				if (!order.IsReduceOnly)
				{
					urlParams.Add("auto_borrow", true);
				}
				else
				{
					urlParams.Add("auto_repay", true);
				}
				break;
			}
			default:
				throw new AppException(AppNotification.ExchangeInvalidSymbolMarginMode, Owner.Type, order.Symbol.MarginMode);
			}
			// The order is marked as opening and registered before sending, so a socket update
			// that beats the REST reply still finds it.
			order.ModifyingStatus = OrderModifyingStatus.Opening;
			order.Status = OrderStatus.New;
			Owner.AddWaitedMessage(order.ClientID, new BusMessage(this, new OutputOpenOrder(order), Guid.Empty));
			try
			{
				using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15.0));
				GateIoSpotOrder gateIoSpotOrder = await _currentTraderService.SendSignedAsync<GateIoSpotOrder>("/api/v4/spot/orders", HttpMethod.Post, SyncDateTime, 45000, cts.Token, urlParams).ConfigureAwait(continueOnCapturedContext: false);
				// The open timestamp is taken right after the response, before the other
				// bookkeeping.
				long ts = Stopwatch.GetTimestamp();
				watch.Stop();
				order.OpenedTimestamp = ts;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				this.OrderPlaced?.Invoke(this, new OrderPlacedEventArgs(gateIoSpotOrder.Id, gateIoSpotOrder.Text));
				Account.Exchange.StopwatchPool.Return(watch);
			}
			catch (DefaultRestException ex)
			{
				watch.Stop();
				order.ModifyingStatus = OrderModifyingStatus.None;
				order.Status = OrderStatus.Cancelled;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				// The exchange ID is sent as null when blank, so the rejection is matched by
				// client ID.
				this.OrderRejected?.Invoke(this, new OrderIdInfo((!string.IsNullOrWhiteSpace(order.ExchangeOrderID)) ? order.ExchangeOrderID : null, order.ClientID, PositionIdType.Common));
				ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, urlParams);
				Account.Exchange.StopwatchPool.Return(watch);
			}
			catch (Exception arg2)
			{
				watch.Stop();
				Account.Exchange.StopwatchPool.Return(watch);
				ProgramCore.LogManager.Logging(AppNotification.ExchangeOpenOrderFailed, new object[] { order.Symbol, Owner.Type, SymbolType, Owner.Settings.Title }, arg2);
				order.ModifyingStatus = OrderModifyingStatus.None;
				order.Status = OrderStatus.Cancelled;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				this.OrderRejected?.Invoke(this, new OrderIdInfo((!string.IsNullOrWhiteSpace(order.ExchangeOrderID)) ? order.ExchangeOrderID : null, order.ClientID, PositionIdType.Common));
			}
		}
		catch (Exception ex2)
		{
			// This catches failures while building the request, such as an unsupported type,
			// time-in-force or margin mode. The order state is left unchanged.
			ProgramCore.LogManager.Logging(ex2);
		}
	}
}
