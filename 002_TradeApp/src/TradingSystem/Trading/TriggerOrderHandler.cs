/*
 * Holds trigger orders locally and turns each into an ordinary exchange order once a trade price
 * crosses its stop price. Bus messages (place, cancel, cancel by symbol, cancel all) come in on
 * the Messages channel and trades on the TickMessages channel. Two async loops, started from the
 * constructor, drain these channels. Placing or removing a trigger order reports it to the trading
 * system and to order listeners, then adjusts trade subscriptions so that only symbols with live
 * trigger orders stay subscribed. Clear moves orders into a cache, and RestoreCached places them
 * again once the connection reports its data loaded.
 */
using EnumsNET;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.TradingSystem;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Bus;
using TradeApp.Core.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Newtonsoft.Json;
using TradeApp.Models.Notification;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading
{
	internal sealed class TriggerOrderHandler : ITickListener, IPositionListener, IBusListener, IBusSender, IDisposable
	{
        private readonly Task _task;
		/// <summary>
		/// Live trigger orders keyed by the app-side order's ClientID, compared ordinally.
		/// </summary>
		private readonly ConcurrentDictionary<string, TriggerOrder> _triggerOrders;
		/// <summary>
		/// Orders taken out by Clear and waiting for RestoreCached, under the same ClientID key.
		/// </summary>
		private readonly ConcurrentDictionary<string, TriggerOrder> _cacheOrders;
		/// <summary>
		/// Symbols this handler currently holds a trade subscription for; it is rebuilt on every
		/// place or cancel, and ticks for any other symbol are ignored.
		/// </summary>
		private readonly Stack<Symbol> _triggerPreorderedSymbols;
		private CancellationTokenSource _cancelTokenSource;
		private bool _isDisposed;

		private Channel<BusMessage> _messages;
		private Channel<Ticker> _tickerMessages;
		private Channel<Tick> _tickMessages;

		private long _conditionHash;

		public TriggerOrderHandler()
		{
			AdditionalConditionHash = long.MaxValue;
			ConditionHash = 0;
			_triggerOrders = new(StringComparer.Ordinal);
			_cacheOrders = new(StringComparer.Ordinal);
			_triggerPreorderedSymbols = new();

			((IBusListener)this).InitListener();
			ProgramCore.BusService.Subscribe(this);

			_cancelTokenSource = new();
			// SendLoop starts both channel loops; the token lets Dispose stop their waits.
			_task = Task.Run(SendLoop, _cancelTokenSource.Token);
		}
		
		public Channel<BusMessage> Messages
		{
			get => _messages;
			set => _messages = value;
		}

		public Channel<Ticker> TickerMessages
		{
			get => _tickerMessages;
			set => _tickerMessages = value;
		}

		public Channel<Tick> TickMessages
		{
			get => _tickMessages;
			set => _tickMessages = value;
		}

		public long ConditionHash
		{
			get => _conditionHash;
			set => _conditionHash = value;
		}

		public long AdditionalConditionHash { get; set; }

		public void Dispose()
		{
			if (_isDisposed)
				return;

			_isDisposed = true;
			// Cancelling makes the pending WaitToReadAsync calls throw OperationCanceledException,
			// which both loops catch to exit.
			_cancelTokenSource?.Cancel();
			_cancelTokenSource?.Dispose();
			if (_task?.Status == TaskStatus.RanToCompletion)
				_task.Dispose();

			ProgramCore.BusService.UnSubscribe(this);
		}

		public bool IsSenderReceiving(IBusSender sender)
		{
			// Accepts bus messages from every sender.
			return true;
		}

		public Order GetTriggerOrderByID(string clientOrderID)
		{
			return _triggerOrders.TryGetValue(clientOrderID, out TriggerOrder triggerOrder) ? triggerOrder?.AppSideOrder : null;
		}

		public List<Order> GetTriggerOrders(IExchangeUserConnection connection, Symbol symbol)
		{
			List<Order> result = new();
			AddTriggerOrders(connection, symbol, result);

			return result;
		}

		/// <summary>
		/// Appends to the caller's list without clearing it, keeping only orders on this connection
		/// and symbol.
		/// </summary>
		public void AddTriggerOrders(IExchangeUserConnection connection, Symbol symbol, List<Order> result)
		{
			foreach (var orderItem in _triggerOrders)
			{
				Order order = orderItem.Value.AppSideOrder;
				if (order.ExchangeConnectionID != connection.ID)
					continue;

				if (order.Symbol.Equals(symbol))
					result.Add(order);
			}
		}

		public List<Order> GetTriggerOrders(IExchangeUserConnection connection)
		{
			List<Order> result = new List<Order>();
			foreach (var orderItem in _triggerOrders)
			{
				Order order = orderItem.Value.AppSideOrder;
				if (order.ExchangeConnectionID != connection.ID)
					continue;

				result.Add(order);
			}

			return result;
		}

		public void Clear(System.Guid connection, SymbolType symbolType)
		{
			// Iterates a snapshot, because UnPlaceOrder removes entries from _triggerOrders during
			// the loop.
			foreach (var item in _triggerOrders.Values.ToList())
			{
				Order order = item.AppSideOrder;
				if (order.ExchangeConnectionID != connection)
					continue;
				if (!(order.Symbol.Type == symbolType))
					continue;

				// TryAdd comes first, so an order whose ClientID is already cached is not
				// cancelled or reported a second time.
				if (_cacheOrders.TryAdd(order.ClientID, item))
					UnPlaceOrder(order);
			}
		}

		public void RestoreCached(IExchangeUserConnection connection, SymbolType symbolType)
		{
			// Until the connection has loaded data for this market type, the cache is left
			// untouched.
			if (symbolType == SymbolType.Spot && !connection.WasSpotDataLoaded ||
				symbolType == SymbolType.Future && !connection.WasFuturesDataLoaded)
				return;

			if (_cacheOrders.Values.Count == 0)
				return;

			foreach (TriggerOrder orderItem in _cacheOrders.Values.ToArray())
			{
				Order order = orderItem.AppSideOrder;
				if (order.ExchangeConnectionID != connection.ID)
					continue;
				if (!(order.Symbol.Type == symbolType))
					continue;

				// An entry leaves the cache only when placement succeeds; if its ClientID is
				// already live, it stays cached.
				if (PlaceTriggerOrder(orderItem))
					_cacheOrders.TryRemove(order.ClientID, out _);
			}
		}

		/// <summary>
		/// A Buy trigger fires at or above the stop and a Sell at or below. For example, a buy with
		/// stop 100 fires on a trade at 100 but not at 99.5. Any other TriggerSide never fires.
		/// </summary>
		private static bool IsOrderCondition(Order order, Tick trade)
		{
			if (order.TriggerSide == OrderSide.Buy && trade.Price >= order.StopPrice)
			{
				return true;
			}
			else if (order.TriggerSide == OrderSide.Sell && trade.Price <= order.StopPrice)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// TriggerLimit becomes a Limit order that keeps the price, and TriggerMarket becomes a
		/// Market order without a price; other types give null. The new client ID comes from the
		/// connection for the symbol's type and is null if that connection is absent.
		/// </summary>
		private static Order GenerateExchangeOrderFromTriggerOrder(Order order)
		{
			var marketplaceConnection = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetUserConnection(order.Symbol.Type);
			if (order.Type == OrderType.TriggerLimit)
			{
				return new Order(marketplaceConnection?.GenerateClientOrderID(), order.Symbol, OrderType.Limit, order.Side, DateTime.Now)
				{
					ExchangeConnectionID = order.ExchangeConnectionID,
					Quantity = order.Quantity,
					Price = order.Price,
				};
			}
			else if (order.Type == OrderType.TriggerMarket)
			{
				return new Order(marketplaceConnection?.GenerateClientOrderID(), order.Symbol, OrderType.Market, order.Side, DateTime.Now)
				{
					ExchangeConnectionID = order.ExchangeConnectionID,
					Quantity = order.Quantity,
				};
			}

			return null;
		}

		/// <summary>
		/// Both callees are async void, so each runs only until its first await; SendLoop then
		/// returns while both loops continue.
		/// </summary>
		private void SendLoop()
		{
			InputQueueSender();
			TickQueueSender();
		}

		private async void InputQueueSender()
		{
			try
			{
				CancellationToken token = _cancelTokenSource?.Token ?? CancellationToken.None;
				while (_cancelTokenSource != null)
				{
					// Drains every buffered message before waiting again; a failing message is
					// logged and skipped.
					while (_messages.Reader.TryRead(out BusMessage message))
					{
						try
						{
							ProccessMessage(message);
						}
						catch (Exception ex)
						{
							ProgramCore.LogManager.Logging(AppNotification.SohProcessMessageError, message.Sender.GetType().Name + "|" + message.Value.GetType().Name, ex);
							continue;
						}
					}

					if (_cancelTokenSource == null)
						break;
					// WaitToReadAsync returns false once the channel is completed, which ends the
					// loop.
					if (!await _messages.Reader.WaitToReadAsync(token).ConfigureAwait(false))
						break;
				}
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				// Swapping the field to null before disposing also makes the tick loop's null
				// check end that loop.
				CancellationTokenSource tmp = _cancelTokenSource;
				_cancelTokenSource = null;
				tmp?.Dispose();
			}
		}

		private async void TickQueueSender()
		{
			try
			{
				CancellationToken token = _cancelTokenSource?.Token ?? CancellationToken.None;
				while (_cancelTokenSource != null && !_cancelTokenSource.IsCancellationRequested)
				{
					while (_tickMessages.Reader.TryRead(out Tick tick))
					{
						ProccessTick(tick);
					}

					if (_cancelTokenSource == null)
						break;
					if (!await _tickMessages.Reader.WaitToReadAsync(token).ConfigureAwait(false))
						break;
				}
			}
			catch (OperationCanceledException) { }
		}

		private void ProccessMessage(BusMessage message)
		{
			if (message == null)
				return;

			switch (message.Value)
			{
				case InputPlaceOrder inputPlaceOrder:
					// Placing a ClientID that is already live cancels the old order first, so the
					// new one replaces it.
					if (_triggerOrders.ContainsKey(inputPlaceOrder.Order.ClientID))
						UnPlaceOrder(inputPlaceOrder.Order);
					
					// The exchange order is built now, at placement, not when the trigger fires.
					var triggerOrder = new TriggerOrder(inputPlaceOrder.Order, GenerateExchangeOrderFromTriggerOrder(inputPlaceOrder.Order));
					PlaceTriggerOrder(triggerOrder);
					break;

				case InputCancelOrder cancelOrder:
					UnPlaceOrder(cancelOrder.Order);
					break;

				case InputCancelOrders cancelOrders:
					// Enumerating the concurrent dictionary while UnPlaceOrder removes from it is
					// allowed.
					foreach (var orderKvp in _triggerOrders)
					{
						if (Equals(orderKvp.Value.AppSideOrder.Symbol, cancelOrders.Symbol))
							UnPlaceOrder(orderKvp.Value.AppSideOrder);
					}
					break;

				case InputCancelAllOrders _:
					CancelAllOrders();
					break;

				default:
					break;
			}
		}

		private bool PlaceTriggerOrder(TriggerOrder triggerOrder)
		{
			// A duplicate ClientID returns false and sends nothing.
			if (_triggerOrders.TryAdd(triggerOrder.AppSideOrder.ClientID, triggerOrder))
			{
				Order appSideOrder = triggerOrder.AppSideOrder;
				appSideOrder.Status = OrderStatus.Open;
				ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new OutputPlaceOrder(appSideOrder));
				ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), appSideOrder, appSideOrder.Symbol.GetHashCode());
				UpdateTradingSymbolSubscribtions();
				
				return true;
			}

			return false;
		}

		private void CancelAllOrders()
		{
			foreach (var orderKvp in _triggerOrders)
			{
				UnPlaceOrder(orderKvp.Value.AppSideOrder);
			}
		}

		private bool UnPlaceOrder(Order order)
		{
			// Only a removal that actually happens is reported, so a second cancel of the same
			// ClientID returns false. The status is set on the order passed in, not on the stored
			// instance.
			if (_triggerOrders.TryRemove(order.ClientID, out TriggerOrder triggerOrder))
			{
				order.Status = OrderStatus.Cancelled;
				ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new OutputCancelOrder { CancelOrder = order, IsSuccess = true });
				ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), order, order.Symbol.GetHashCode());
				UpdateTradingSymbolSubscribtions();

				return true;
			}

			return false;
		}

		private void ProccessTick(Tick tick)
		{
			// Cheap filter before scanning all trigger orders.
			if (!_triggerPreorderedSymbols.Contains(tick.Symbol))
				return;

			foreach (var orderKvp in _triggerOrders)
			{
				TriggerOrder triggerOrder = orderKvp.Value;
				Order appSideOrder = triggerOrder.AppSideOrder;
				if (tick.Symbol.Equals(appSideOrder.Symbol))
				{
					if (IsOrderCondition(appSideOrder, tick))
					{
						// Requiring a successful removal stops a trigger from firing twice. The
						// app-side order is reported as Cancelled, and then its prepared exchange
						// order is sent to the trading system for placement.
						if (UnPlaceOrder(appSideOrder))
						{
							ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputPlaceOrder(triggerOrder.ExchangeOrder));
						}
					}
				}
			}
		}

		/// <summary>
		/// Compares the live symbols with the tracked stack. Tracked symbols no longer live are
		/// unsubscribed, and live symbols are pushed back, subscribing only those not tracked
		/// before. Example: tracked {A,B}, live {B,C}: A is unsubscribed, B is kept without
		/// resubscribing, C is subscribed, and the stack ends as {B,C}.
		/// </summary>
		private void UpdateTradingSymbolSubscribtions()
		{
			HashSet<Symbol> liveResult = new HashSet<Symbol>();
			foreach (var item in _triggerOrders)
			{
				liveResult.Add(item.Value.AppSideOrder.Symbol);
			}

			List<Symbol> unsubscribes = new List<Symbol>();
			List<Symbol> nonprearrangedUnsubscribes = new List<Symbol>();
			while (_triggerPreorderedSymbols.Count > 0)
			{
				Symbol symb = _triggerPreorderedSymbols.Pop();
				if (symb == null)
					continue;

				if (liveResult.Contains(symb))
					nonprearrangedUnsubscribes.Add(symb);
				else
					unsubscribes.Add(symb);
			}
			foreach (Symbol symb in unsubscribes)
			{
				symb.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
			}
			foreach (Symbol symb in liveResult)
			{
				_triggerPreorderedSymbols.Push(symb);
				if (!nonprearrangedUnsubscribes.Contains(symb))
					symb.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades), false);
			}
		}

		/// <summary>
		/// Pairs the order shown in the app with the exchange order to send when it triggers.
		/// </summary>
		private sealed record TriggerOrder(Order AppSideOrder, Order ExchangeOrder);
	}
}
