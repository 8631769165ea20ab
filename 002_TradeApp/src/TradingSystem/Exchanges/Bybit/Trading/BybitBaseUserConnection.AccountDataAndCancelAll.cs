/*
 * Loads an account snapshot from Bybit into the owner's account model, and cancels every open
 * order on a symbol over the REST API. ApplyAccountDataAsync maps positions, wallet balances and
 * open orders in that order, appends each group to Owner.Account, and only then subscribes to live
 * changes. CancelAllOrdersAsync sends one signed cancel-all request, plus a second for stop orders
 * on futures. It raises OnOrdersCancelled with the combined results.
 */
using EnumsNET;
using Google.Protobuf;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Http.Headers;
using TradeApp;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
	#region Account
	/// <summary>
	/// Any failure in UpdateLeverageAsync throws InitializeException and stops the whole apply.
	/// Balances and orders are then not appended, and no subscription is made.
	/// </summary>
	private async Task ApplyAccountDataAsync(List<BybitPosition> positions, CancellationTokenSource cancellationTokenSource, List<BybitAccountWalletInfo> accounts, List<BybitOrder> openOrders)
	{
		var _positions = new List<Models.TradingSystem.Position>();
		foreach (var position in positions)
		{
			var _position = BybitOrderMapper.ToPosition(position, Exchange, SymbolType);
			// Positions the mapper cannot convert are skipped silently rather than failing
			// initialisation.
			if (_position == null) continue;
			if (!await UpdateLeverageAsync(_position, cancellationTokenSource).ConfigureAwait(false)) throw new InitializeException();
			// Leverage is recorded only when the exchange reported one, and it is tagged as
			// user-set.
			if (position.Leverage.HasValue)
				Owner.Account.AddOrUpdateLeverage(_position.Symbol, null, null, position.Leverage.Value, false, LeverageSetupType.User);
			_positions.Add(_position);
		}
		Owner.Account.Append(_positions);
		var totalAvailableUsdBalance = 0m;
		List<Asset> assets = new();
		foreach (var account in accounts)
		{
			// Each account falls back from available balance to wallet balance to zero. For
			// example, accounts reporting available 100 and wallet-only 50 sum to 150.
			totalAvailableUsdBalance += account.TotalAvaiableUsdBalance ?? account.TotalWalletBalance ?? 0;
			// Each asset is tagged with the type converted from its own account, so assets from
			// different account types stay distinguishable.
			assets.AddRange(account.Assets.Select(x => x.ToAsset(Exchange, BybitEnumConverters.ConvertToAssetType(account.AccountType))));
		}
		Owner.Account.TotalAvailableUsdBalance = totalAvailableUsdBalance;
		Owner.Account.Append(assets);
		foreach (var item in openOrders)
		{
			var order = item.ToOrder(Exchange, SymbolType);
			if (order == null) continue;
			// TP/SL stop orders and limit orders start in the Loading modifying status.
			if (item.StopOrderType == BybitStopOrderType.tpslOrder || order.Type == OrderType.Limit)
				order.ModifyingStatus = OrderModifyingStatus.Loading;
			// Futures stop-loss orders go through ProcessStopLossOrder, which may replace the
			// order instance because it is passed by ref.
			if (order.Type == OrderType.StopLoss && SymbolType == SymbolType.Future)
				ProcessStopLossOrder(ref order);
			order.ExchangeConnectionID = Owner.ID;
			Owner.Account.Append(order);
		}
		// Subscription happens after the snapshot is appended, so updates apply on top of loaded
		// state.
		SubscribeChanges();
	}
	#endregion Account
	#region CancelOrder
	public async Task<bool> CancelAllOrdersAsync(Symbol symbol, CancellationToken cancellationToken, string senderID)
    {
        // A missing or disposed REST service returns false without sending anything.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.CancelAllOrders", null);
            return false;
        }

        var data = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "category", BybitCategory.AsString() },
            { "symbol", symbol.Name }
        };
        var cancelled = false;
        CancellationTokenSource? timeoutCts = null;
        try
        {
            var data_str = JsonConvert.SerializeObject(data);
            timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitOrderResult>>>("/v5/order/cancel-all", HttpMethod.Post, SyncDateTime, 45000, timeoutCts.Token, null, data_str).ConfigureAwait(false);
            // An empty result on the first call returns false without raising OnOrdersCancelled.
            if (result.Result == null) 
                return false;
            var cancelledOrders = new List<BybitOrderResult>();
            cancelledOrders.AddRange(result.Result.List);
            // On futures, stop orders need a separate request with orderFilter set, reusing the
            // same category and symbol.
            if (symbol.Type == SymbolType.Future)
            {
                data.Add("orderFilter", BybitOrderFilter.StopOrder.AsString());
                data_str = JsonConvert.SerializeObject(data);
                timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                result = await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitOrderResult>>>("/v5/order/cancel-all", HttpMethod.Post, SyncDateTime, 45000, timeoutCts.Token, null, data_str).ConfigureAwait(false);
                // Here a missing result throws, so it reaches the DefaultRestException handler
                // below.
                cancelledOrders.AddRange((result.Result ?? throw new DefaultRestException("Bybit response is missing its result.")).List);
            }
            OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol, cancelledOrders.Select(o => new OrderCancelledEventArgs(o.OrderId, o.ClientOrderId))));
            cancelled = true;
        }
        catch (DefaultRestException ex)
        {
            // Restricted-location errors get their own handling. Other REST errors go to the
            // generic processor with the request data.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, symbol, null, data);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, new object[] { Exchange.Type, Owner.Settings.Title, symbol.Title }, ex);
        }
        finally
        {
            timeoutCts?.Dispose();
        }
        // This stays false on any exception, so callers only see true after the event has fired.
        return cancelled;
    }
    #endregion CancelOrder
}
