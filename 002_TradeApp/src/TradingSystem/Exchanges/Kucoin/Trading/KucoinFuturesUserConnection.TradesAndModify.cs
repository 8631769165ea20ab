/*
 * Fetches the user's KuCoin futures fills through signed REST calls and uses them in three ways:
 * passing a page of trades to the account, rebuilding an open position from its fills, and
 * modifying an order by cancelling it and placing a replacement. LoadTrades is the single fetch
 * path. LoadDailyTrades takes the default page, while RestorePositionTradesAsync walks page by
 * page until the fills net out the position quantity. Load failures are logged and end in a null
 * result rather than a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using EnumsNET;
using SpanJson;
using System.Globalization;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;

internal sealed partial class KucoinFuturesUserConnection : KucoinBaseUserConnection
{
    public async Task<KucoinRestDataList<KucoinFuturesUserTrade>?> LoadTrades(Symbol symbol, int? currentPage = null, CancellationTokenSource? cancellationTokenSource = null)
    {
        // A null or disposed RestService logs and returns null, so callers see the same result as
        // a failed load.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Futures.LoadTrades");
            return null;
        }
        try
        {
            // nameof yields the literal parameter names "symbol" and "currentPage", which become
            // the query keys. The page size is fixed at 1000.
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { nameof(symbol), symbol.Name },
                { "pageSize", 1000 }
            };
            if (currentPage is not null)
                query.Add(nameof(currentPage), currentPage);
            // Either the caller's token or the 120-second timeout cancels the request. The using
            // statement disposes the source once the awaited call finishes.
            using var linkedTokenSource = cancellationTokenSource is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
            var response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinRestDataList<KucoinFuturesUserTrade>>>("/api/v1/fills", HttpMethod.Get, SyncDateTime, 45000, linkedTokenSource.Token, query).ConfigureAwait(false);
            return response.Data;
        }
        catch (DefaultRestException e)
        {
            // REST errors go to ProcessException, and anything else is logged with the symbol and
            // owner details. Both paths fall through to return null.
            e.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title], e);
        }
        return null;
    }

    public async Task LoadDailyTrades(Symbol symbol)
    {
        // Passing no page omits the currentPage parameter, so only the server's default page is
        // used.
        var restList = await LoadTrades(symbol, null).ConfigureAwait(false);
        if (restList?.Items is null)
            return;
        var trades = new List<Trade>(restList.Items.Length);
        // Fills the mapper cannot convert are skipped here, whereas the restore loop stops
        // scanning its page at one.
        foreach (var xTrade in restList.Items)
        {
            var trade = KucoinTradeMapper.ToTrade(xTrade, Exchange);
            if (trade is not null)
                trades.Add(trade);
        }

        Owner.Account.UpdateDailyTrades(symbol, trades);
    }

    private async Task ModifyOrders(string? senderID, Order? originalOrder, Order modifiedOrder)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Futures.ModifyOrders");
            return;
        }
        // The replacement gets a fresh client ID, and the cancel is awaited before the new order
        // is placed.
        modifiedOrder.ClientID = GuidUtility.GenerateOrderID();
        await CancelOrderAsync(originalOrder!, senderID).ConfigureAwait(false);
        await PlaceNewOrderAsync(modifiedOrder, senderID).ConfigureAwait(false);
    }

    private async Task<bool> RestorePositionTradesAsync(Position position, CancellationTokenSource? cancellationTokenSource = null)
    {
        Symbol symbol = position.Symbol;
        // Each fill is subtracted from this running quantity, with sells negated. For example, a
        // short of -2 followed by a sell of 2 gives -2 + 2 = 0, which stops the scan.
        long tradedPositionQuantity = position.Quantity;
        var trades = new List<Trade>();
        int currentPage = 1;
        while (true)
        {
            var restList = await LoadTrades(symbol, currentPage, cancellationTokenSource).ConfigureAwait(false);
            // A failed load returns false and leaves the position untouched. An empty page just
            // ends the loop.
            if (restList?.Items is null)
                return false;
            if (restList.Items is { Length: > 0 })
            {
                foreach (KucoinFuturesUserTrade xTrade in restList.Items)
                {
                    var trade = KucoinTradeMapper.ToTrade(xTrade, Exchange);
                    if (trade is null)
                        break;
                    trades.Add(trade);
                    int multiplier = trade.Side == global::Braroro.Enums.OrderSide.Sell ? -1 : 1;
                    tradedPositionQuantity -= trade.Quantity * multiplier;
                    if (tradedPositionQuantity == 0)
                        break;
                }
                // The next page is requested only while the quantity is still unmatched and the
                // server reports more pages.
                if (tradedPositionQuantity != 0 && currentPage < restList.TotalPage)
                    currentPage++;
                else
                    break;
            }
            else
                break;
        }

        if (tradedPositionQuantity == 0)
        {
            // The order in which the pages were read is reversed. Quantity and PnL are reset so
            // that AddTrade rebuilds them from the fills alone.
            trades.Reverse();
            position.Quantity = 0;
            position.UnrealizedPnl = 0;
            foreach (var trade in trades)
                position.AddTrade(trade);
        }
        else
        {
            // Fills that never net to zero trigger a manual restore and a log entry. The method
            // still returns true because the loads themselves succeeded.
            position.RestorePositionManually();
            ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, new object[] { symbol.Name }, null);
        }
        return true;
    }
}
