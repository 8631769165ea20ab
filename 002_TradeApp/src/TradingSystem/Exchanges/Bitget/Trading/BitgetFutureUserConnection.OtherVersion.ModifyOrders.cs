/*
 * Amends open Bitget futures orders in batches. Each modified order is paired by list index with
 * its original and sent as its own request; requests start 100 ms apart and are then awaited
 * together, and a flag keeps a second batch from overlapping. An order that already has an
 * executed quantity is replaced instead: the original is cancelled and a fresh order is placed.
 * Any other order is amended through the limit or plan modify endpoint. Results are reported
 * through the order-placed and order-placed-error events.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading {
	internal sealed partial class BitgetFutureUserConnection {
		public override async Task ModifyOrders(List<Order> originalOrders, List<Order> modifiedOrders, string senderID) {
			// When a batch is already running, the new request is dropped and the originals'
			// modifying status is reset, so they are not left marked as modifying.
			if (_isModifyOrders) {
				originalOrders.ForEach(x => x.ModifyingStatus = OrderModifyingStatus.None);
				return;
			}
			_isModifyOrders = true;

			try {
				var tasks = new List<Task>();
				// The loop runs over modifiedOrders, so originalOrders must hold at least as many
				// items, matched by index.
				int count = modifiedOrders.Count;

				for (int i = 0; i < count; i++) {
					var modifiedOrder = modifiedOrders[i];
					var originalOrder = originalOrders[i];
					tasks.Add(ModifyOrderAsync(modifiedOrder, originalOrder, senderID));
					// This staggers the request starts. With three orders, the requests start at
					// about 0, 100 and 200 ms, and the earlier ones are already in flight when the
					// later ones start.
					await Task.Delay(100).ConfigureAwait(false);
				}

				if (tasks.Count > 0) {
					await Task.WhenAll(tasks).ConfigureAwait(false);
				}
			} finally {
				// The flag is cleared in finally so that a failed batch does not block later ones.
				_isModifyOrders = false;
			}
		}

		private async Task ModifyOrderAsync(Order modifiedOrder, Order originalOrder, string senderID) {
			if (RestService?.IsDisposed != false) {
				ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Bitget.Futures.ModifyOrders");
				return;
			}

			// A partly filled order is not amended. It gets a new client ID, the original is
			// cancelled, and the new order is placed.
			if (modifiedOrder.ExecutedQuantity != decimal.Zero) {
				modifiedOrder.ClientID = GuidUtility.GenerateOrderID();
				await CancelOrderAsync(originalOrder, senderID).ConfigureAwait(false);
				await PlaceNewOrderAsync(modifiedOrder, senderID).ConfigureAwait(false);
				return;
			}

			// A limit amendment gets a new client ID, which is also sent as newClientOid; a plan
			// order keeps its ID.
			if (modifiedOrder.Type == OrderType.Limit) {
				modifiedOrder.ClientID = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
			}
			// The modify message is registered with the owner under the order's current client ID
			// before any request is sent.
			Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputModifyOrder(modifiedOrder)));
			Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.Ordinal) {
				{ "productType", BitgetEnumConverters.ConvertToSymbolTypeString(modifiedOrder.Symbol.Type, modifiedOrder.Symbol.QuoteAsset) },
				{ "symbol", modifiedOrder.Symbol.Name }
			};
			parameters.Add("newSize", modifiedOrder.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));

			// The original order is addressed by its exchange ID when one is known, otherwise by
			// its client ID.
			if (string.IsNullOrWhiteSpace(originalOrder.ExchangeOrderID)) {
				parameters.Add("clientOid", originalOrder.ClientID);
			} else {
				parameters.Add("orderId", originalOrder.ExchangeOrderID);
			}

			if (modifiedOrder.Price.HasValue) {
				parameters.Add("newPrice", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
			}

			string endpoint;

			// Every non-limit order is treated as a plan order, so StopPrice must have a value to
			// build newTriggerPrice.
			if (modifiedOrder.Type == OrderType.Limit) {
				endpoint = "/api/v2/mix/order/modify-order";
				parameters.Add("newClientOid", modifiedOrder.ClientID);
			} else {
				endpoint = "/api/v2/mix/order/modify-plan-order";
				parameters.Add("newTriggerPrice", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
			}

			var stopWatch = System.Diagnostics.Stopwatch.StartNew();
			try {
				var content = JsonConvert.SerializeObject(parameters);

				// The token cancels the call after 15 seconds.
				using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
				BitgetRestResponse<BitgetOrderResponse> response = await RestService.SendSignedAsync<BitgetRestResponse<BitgetOrderResponse>>(
					endpoint,
					HttpMethod.Post,
					SyncDateTime,
					45000,
					timeoutCts.Token,
					body: content
				).ConfigureAwait(false);

				stopWatch.Stop();

				// A missing data payload becomes a DefaultRestException carrying the API code, so
				// it takes the same error path as other REST failures below.
				if (response.Data == null) {
					throw new DefaultRestException(response.Message) {
						ApiException = new BitgetAPIException(response.Message, response.Code)
					};
				}

				modifiedOrder.Ping = originalOrder.Ping = (uint?)stopWatch.ElapsedMilliseconds;

				// Only a message equal to success, ignoring case, counts as applied. Any other
				// message rolls the modified prices back to the original's and reports the
				// payload's error message.
				if (response.Message is not null && response.Message.Equals("success", StringComparison.OrdinalIgnoreCase)) {
					modifiedOrder.Ping = (uint)stopWatch.ElapsedMilliseconds;
					RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(response.Data.OrderId, response.Data.ClientOrderId));
				} else {
					modifiedOrder.Price = originalOrder.Price;
					modifiedOrder.StopPrice = originalOrder.StopPrice;
					RaiseOnOrderPlacedError(this, response.Data.ClientOrderId);

					var apiException = new DefaultRestException(response.Data.ErrorMessage) {
						ApiException = new BitgetAPIException(response.Data.ErrorMessage, null)
					};

					apiException.ProcessException(ExchangeType, SymbolType, this, senderID, modifiedOrder.Symbol, modifiedOrder, parameters, out _);
				}

				modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
				await UpdateAssetsAsync().ConfigureAwait(false);
			} catch (DefaultRestException ex) {
				stopWatch.Stop();
				modifiedOrder.Ping = (uint?)stopWatch.ElapsedMilliseconds;

				// The position's closing flag is cleared so the position is not left marked as
				// closing after a failed change.
				if (modifiedOrder.Position != null) {
					modifiedOrder.Position.IsClosing = false;
				}

				RaiseOnOrderPlacedError(this, modifiedOrder.ClientID);
				ex.ProcessException(ExchangeType, SymbolType, this, senderID, modifiedOrder.Symbol, modifiedOrder, parameters, out _);
			} catch (Exception ex) {
				stopWatch.Stop();
				modifiedOrder.Ping = (uint?)stopWatch.ElapsedMilliseconds;

				if (modifiedOrder.Position != null) {
					modifiedOrder.Position.IsClosing = false;
				}

				RaiseOnOrderPlacedError(this, modifiedOrder.ClientID);
				ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, modifiedOrder.ClientID, Owner.Type, SymbolType, Owner.Settings.Title, exception: ex);
			} finally {
				// This runs on every outcome past the request setup, so Ping holds the final
				// elapsed time and the modifying status ends as None.
				stopWatch.Stop();

				modifiedOrder.Ping = (uint?)stopWatch.ElapsedMilliseconds;
				modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
			}
		}
	}
}
