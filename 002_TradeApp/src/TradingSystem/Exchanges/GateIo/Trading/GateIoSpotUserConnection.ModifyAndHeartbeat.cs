/*
 * Loads a symbol's recent spot trades and hands the mapped trades to the account. It also amends a
 * batch of open orders in one signed request, reporting each result through the placed or error
 * events, and checks channel confirmation on a timer while connecting. Before sending an amend,
 * each order is registered as a waited message; on any failure its price and stop price are copied
 * back from the matching original. The heartbeat resends subscriptions while its counter allows
 * and otherwise closes the connection. Ping is the round-trip time of a server-time request.
 */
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
		// A null result means the service was missing or disposed, or the request failed; the
		// account is then left untouched.
		GateIoSpotUserTrade[] items = await LoadSymbolTradesAsync(symbol).ConfigureAwait(continueOnCapturedContext: false);
		if (items != null)
		{
			List<Trade> list = new List<Trade>(items.Length);
			GateIoSpotUserTrade[] array = items;
			foreach (GateIoSpotUserTrade gateIoSpotUserTrade in array)
			{
				// Items the mapper returns as null are dropped, so the list passed on can be
				// shorter than the response, or empty.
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
		// The check is true both when the service is null and when it is disposed.
		if (_currentTraderService?.IsDisposed != false)
		{
			return null;
		}
		// Only one page of at most 500 trades is requested; nothing pages further back.
		Dictionary<string, object> urlParams = new Dictionary<string, object>(StringComparer.Ordinal)
		{
			{ "currency_pair", symbol.Name },
			{ "limit", 500 }
		};
		try
		{
			GateIoSpotUserTrade[] result;
			// The token cancels the call after 120 seconds, separately from the 45000 argument.
			using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(120.0)))
			{
				result = await _currentTraderService.SendSignedAsync<GateIoSpotUserTrade[]>("/api/v4/spot/my_trades", HttpMethod.Get, SyncDateTime, 45000, cts.Token, urlParams).ConfigureAwait(continueOnCapturedContext: false);
			}
			return result;
		}
		catch (DefaultRestException ex)
		{
			// REST errors are handed to ProcessException and other errors are logged; both paths
			// fall through to return null.
			ex.ProcessException(ExchangeType, SymbolType, this);
		}
		catch (Exception arg)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, arg);
		}
		return null;
	}

	/// <summary>
	/// originalOrders must be index-aligned with modifiedOrders: item i of each describes the same
	/// order before and after the change.
	/// </summary>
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
			Owner.AddWaitedMessage(modify.ClientID, new BusMessage(this, new OutputModifyOrder(modify), chainID));
			// order_id falls back to the ClientID when the exchange ID is blank; amend_text
			// carries the ClientID.
			Dictionary<string, object> urlParams = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				{
					"order_id",
					!string.IsNullOrWhiteSpace(modify.ExchangeOrderID) ? modify.ExchangeOrderID : modify.ClientID
				},
				{ "currency_pair", modify.Symbol.Name },
				{ "amend_text", modify.ClientID },
				{
					"account",
					GateIoSpotAccountType.spot
				}
			};
			// amount is the total size, remaining plus executed, and is sent only when it changed.
			// Example: original Quantity 10, new remaining 6 with 3 executed gives 9, so "9" is
			// sent.
			if (modify.Quantity + modify.ExecutedQuantity != baseOrder.Quantity)
			{
				urlParams.Add("amount", (modify.Quantity + modify.ExecutedQuantity).ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			long? price = modify.Price;
			// Price is sent only when the new price is set and differs from the original; the
			// stored long is converted with GetRealPrice first.
			if (price.HasValue)
			{
				price = modify.Price;
				long? price2 = baseOrder.Price;
				if (!(price.GetValueOrDefault() == price2.GetValueOrDefault() && price.HasValue == price2.HasValue))
				{
					urlParams.Add("price", modify.Symbol.GetRealPrice(modify.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
				}
			}
			if (modify.Type == OrderType.StopLimit || modify.Type == OrderType.StopMarket)
			{
				// This throws before anything is sent and outside the try, so it escapes to the
				// caller, and orders earlier in the loop stay registered as waited messages.
				throw new AppException(AppNotification.ExchangeOrderNotSupportedType, Owner.Type, baseOrder);
			}
			batch.Add(urlParams);
		}
		// The elapsed time of the single batch request becomes the Ping of every order in it.
		Stopwatch watch = Stopwatch.StartNew();
		try
		{
			using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15.0));
			GateIoSpotOrderResult[] items = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult[]>("/api/v4/spot/amend_batch_orders", HttpMethod.Post, SyncDateTime, 45000, cts.Token, null, batch).ConfigureAwait(continueOnCapturedContext: false);
			watch.Stop();
			// Results are matched to orders by position: the nth result updates modifiedOrders[n].
			int index = 0;
			GateIoSpotOrderResult[] array = items;
			foreach (GateIoSpotOrderResult gateIoSpotOrderResult in array)
			{
				Order order = modifiedOrders[index];
				order.ModifyingStatus = OrderModifyingStatus.None;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				if (!gateIoSpotOrderResult.Succeeded)
				{
					// A rejected amend restores the original prices and turns the error code into
					// an int, using -1 when it is not numeric. It then goes through the same
					// ProcessException path as a request-level error, together with the whole
					// batch.
					order.Price = originalOrders[index].Price;
					order.StopPrice = originalOrders[index].StopPrice;
					this.OnOrderPlacedError?.Invoke(this, new OrderIdInfo(gateIoSpotOrderResult.Id.ToString(CultureInfo.InvariantCulture), gateIoSpotOrderResult.Text));
					int result = -1;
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
					this.OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(gateIoSpotOrderResult.Id.ToString(CultureInfo.InvariantCulture), gateIoSpotOrderResult.Text));
				}
				index++;
			}
		}
		catch (DefaultRestException ex2)
		{
			// When the whole request fails, every order is reset, its position's IsClosing flag is
			// cleared, and the error event fires with the exchange ID and ClientID.
			watch.Stop();
			int q = 0;
			uint elapsedMilliseconds = (uint)watch.ElapsedMilliseconds;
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
				this.OnOrderPlacedError?.Invoke(this, new OrderIdInfo(item.ExchangeOrderID, item.ClientID));
				ex2.ProcessException(ExchangeType, SymbolType, this, senderID, item.Symbol, item, batch);
				q++;
			}
		}
		catch (Exception arg)
		{
			// The reset matches the REST-error branch, but each order is logged instead of
			// processed.
			watch.Stop();
			int num = 0;
			uint elapsedMilliseconds2 = (uint)watch.ElapsedMilliseconds;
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
				this.OnOrderPlacedError?.Invoke(this, new OrderIdInfo(item2.ExchangeOrderID, item2.ClientID));
				ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, new object[] { item2.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, arg);
				num++;
			}
		}
	}

	/// <summary>
	/// Timer callback: it runs only for a socket state object with a known socket state, and acts
	/// only while connecting or reconnecting with unconfirmed channels.
	/// </summary>
	private async void DoHeartbeat(object state)
	{
		WebSocketState socketState = _socketStatus;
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
			// Example: a counter at 3 is raised to 4 and subscriptions are resent; on the next
			// tick 4 exceeds 3, so the connection is closed and the socket failure handler runs.
			if (socketState.ReconnectionCount <= 3)
			{
				int num2 = ++socketState.ReconnectionCount;
				if (await ResendSubscriptionsAsync(num2).ConfigureAwait(continueOnCapturedContext: false))
				{
					ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, new object[] { ExchangeType, num2 }, null);
				}
				else
				{
					// A resend fails when the socket is not open, which is handled like a failed
					// close.
					OnWebSocketCloseFailed(socketState);
				}
			}
			else
			{
				await CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
				OnWebSocketCloseFailed(socketState);
			}
			break;
		}
	}

	/// <summary>
	/// Sends the socket's subscriptions again, so the channels not yet confirmed can answer; false
	/// when the socket is not open.
	/// </summary>
	private Task<bool> ResendSubscriptionsAsync(int reconnectionCount)
	{
		// The pattern also matches a null socket.
		if (_currentSocket is not { IsOpen: true })
		{
			return Task.FromResult(false);
		}
		_currentSocket.SendSubscriptionRequests();
		return Task.FromResult(true);
	}

	public async Task<long?> GetPingAsync()
	{
		// This is wall-clock time around the whole server-time call; null is returned when the
		// server time comes back empty.
		DateTime start = DateTime.UtcNow;
		SyncDateTime serverTime = await GetServerTimeAsync(null).ConfigureAwait(continueOnCapturedContext: false);
		if (!serverTime.IsEmpty())
		{
			return (long)(DateTime.UtcNow - start).TotalMilliseconds;
		}
		return null;
	}

}
