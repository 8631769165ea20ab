/*
 * Sets a symbol's leverage through Bitget's futures REST API and rebuilds a position's trade
 * history from its fills. The history is rebuilt by paging through fills and netting their signed
 * quantities against the position size until it reaches zero. The collected trades are then
 * replayed into the position.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading {
	internal sealed partial class BitgetFutureUserConnection {
		public override async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource cancellationTokenSource) {
			using CancellationTokenSource? linkedTokenSource = cancellationTokenSource != null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token) : null;

			try {
				var parameters = new Dictionary<string, object>(StringComparer.Ordinal) {
					{ "productType", BitgetEnumConverters.ConvertToSymbolTypeString(symbol.Type, symbol.QuoteAsset) },
					{ "symbol", symbol.Name },
					{ "leverage", Convert.ToDecimal(leverage) },
					{ "marginCoin", symbol.QuoteAsset }
				};

				var response = await RestService!.SendSignedAsync<BitgetRestResponse<BitgetFuturesSetLeverageResponse>>(
					"/api/v2/mix/account/set-leverage",
					HttpMethod.Post,
					SyncDateTime,
					cancellationToken: linkedTokenSource?.Token ?? CancellationToken.None,
					body: Newtonsoft.Json.JsonConvert.SerializeObject(parameters)
				).ConfigureAwait(false);

				// True means the exchange returned data. A null payload, or any exception such as
				// a leverage value that Convert.ToDecimal cannot read, yields false.
				if (response.Data == null) {
					return false;
				}

				return true;
			} catch (Exception ex) {
				ProgramCore.LogManager.Logging(AppNotification.SetLeverageFailed, symbol.Name, leverage, exception: ex);
			}

			return false;
		}

		public override async Task<bool> RestorePositionTradeAsync(Position position, CancellationTokenSource cancellationTokenSource) {
			Symbol symbol = position.Symbol;
			long quantity = position.Quantity;
			var trades = new List<Trade>();
			string lastTradeId = string.Empty;

			while (true) {
				var fills = await GetPositionFillAsync(symbol, lastTradeId, cancellationTokenSource).ConfigureAwait(false);
				if (fills == null) {
					return false;
				}

				if (fills.Length != 0) {
					foreach (var fill in fills) {
						var trade = BitgetTradeMapper.ToTrade(fill, Exchange);
						if (trade == null) {
							break;
						}

						trades.Add(trade);

						// Sells add back and buys subtract. For example, a long of 3 with buy
						// fills of 2 then 1 goes 3, 1, 0, and a short of -2 with one sell of 2
						// goes to 0.
						int tradeDirection = trade.Side == OrderSide.Sell ? -1 : 1;
						quantity -= trade.Quantity * tradeDirection;
						if (quantity == 0) {
							break;
						}
					}

					// While size is still unmatched, the next page is fetched after the last
					// fill's ID, even when a fill that could not be mapped cut this page short.
					if (quantity != 0) {
						lastTradeId = fills[^1].TradeID;
						continue;
					}
				}

				// An empty page with size still unmatched leads to manual restoration; only a
				// failed fetch returns false.
				if (quantity == 0) {
					// The trades are replayed in the reverse of their fetch order, onto a position
					// reset to zero size and zero unrealized PnL.
					trades.Reverse();

					position.Quantity = 0;
					position.UnrealizedPnl = decimal.Zero;

					foreach (var trade in trades) {
						position.AddTrade(trade);
					}
				} else {
					position.RestorePositionManually();
					ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, symbol.Name);
				}

				return true;
			}
		}
	}
}
