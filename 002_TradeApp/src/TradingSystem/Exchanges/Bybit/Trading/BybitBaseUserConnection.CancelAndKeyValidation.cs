/*
 * Cancels Bybit orders through a signed REST call, and checks whether the configured API key works
 * in a given location zone. Cancelling builds a JSON body from the order, times the round trip
 * into the order's Ping and reports the result through the cancelled or cancel-error events. Key
 * validation builds its own short-lived REST service and first stores the server time in the
 * shared SyncDateTime, which signed calls such as the cancel request pass along. It then polls
 * account info until it gets a verdict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EnumsNET;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection : IExchangeUserConnectionByType
{
    public virtual async Task CancelOrderAsync(TradeApp.Models.TradingSystem.Order order, string senderID)
    {
        // A missing or disposed REST service only logs and returns, so neither the cancelled nor
        // the cancel-error event is raised.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.CancelOrder");
            return;
        }

        var data = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "category", BybitCategory.AsString() },
            { "symbol", order.Symbol.Name },
        };

        data.Add("orderId", order.ExchangeOrderID);

        // Only unified accounts trading spot add orderFilter, and only for the four order types
        // listed; any other type sends no filter.
        if (((BybitExchangeAccount)Owner.Account).AccountType is BybitExchangeAccountType.Unified
            && order.Symbol.Type == SymbolType.Spot)
        {
            switch (order.Type)
            {
                case OrderType.StopLoss or OrderType.TakeProfit:
                    data.Add("orderFilter", BybitOrderFilter.tpslOrder.AsString());
                    break;
                case OrderType.StopLimit or OrderType.StopMarket:
                    data.Add("orderFilter", BybitOrderFilter.StopOrder.AsString());
                    break;
            }
        }

        var sw = Stopwatch.StartNew();
        // Cleared so Ping covers only this attempt; every path below sets it again, and the
        // finally block sets it last.
        order.Ping = null;

        try
        {
            var json = JsonConvert.SerializeObject(data);

            // The 15-second token bounds the signed request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await RestService
                .SendSignedAsync<BybitRestResponse<BybitOrderResult>>("/v5/order/cancel", HttpMethod.Post, SyncDateTime, 45000, cts.Token, content: json)
                .ConfigureAwait(false);

            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));
        }
        catch (DefaultRestException e)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // These two codes count as the order being already gone, so the order is marked
            // Cancelled and the cancelled event is raised with OrderNotExist instead of the error
            // event.
            if (e.ApiException?.Code is 110001 or 170213)
            {
                order.Status = OrderStatus.Cancelled;
                OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID) { OrderNotExist = true });
            }
            else
            {
                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            }

            // When the converter handles a restricted-location error, general processing is
            // skipped; otherwise the error is processed together with the request body.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, e))
            {
                e.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, data, out _);
            }
        }
        catch (Exception e)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // Any failure that is not a REST exception is logged with the order, exchange, symbol
            // type and account title, then reported as a cancel error.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, [
                order,
                Exchange.Type,
                SymbolType,
                Owner.Settings.Title
            ], e);

            OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
        }
        finally
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;
        }
    }


    public virtual async Task<ApiKeyValidationStatus> ValidateApiKeyAsync(BybitLocationZone zone)
    {
        var retries = 0;

        var handler = HttpUtility.Create(Handler,
                                         Exchange.Proxy);

        // Round-tripping through ASCII turns each non-ASCII character into '?', so the service
        // gets an ASCII-only key.
        var apiKeyBytes = Encoding.ASCII.GetBytes(Owner.Settings.Credential.APIKey);
        var value = Encoding.ASCII.GetString(apiKeyBytes);
        using var restService = new BybitRestService(handler,
                                                     BybitConsts.GetRestUrl(zone),
                                                     value,
                                                     new BybitSignatureService(Owner.Settings.Credential.APISecret),
                                                     Exchange.Proxy != null);
        restService.IsArgentina = zone is BybitLocationZone.Argentina;

        try
        {
            //Get and update server time
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var response = await restService
                .SendPublicAsync<BybitRestResponse<BybitServerTime>>("/v5/market/time", HttpMethod.Get, cts.Token)
                .ConfigureAwait(false);

            // Server time is paired with the local UTC now; a missing result throws here and ends
            // in the catch below.
            SyncDateTime = new SyncDateTime((response.Result ?? throw new DefaultRestException("Bybit response is missing its result.")).TimeNano.ConvertNixDateTime(), DateTime.UtcNow);
        }
        catch
        {
            // Any failure to read server time returns ConnectionIssue before the key is ever
            // tried.
            return ApiKeyValidationStatus.ConnectionIssue;
        }

        while (true)
        {
            try
            {
                //Check read-only permission
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                
                await restService
                    .SendSignedAsync<BybitRestResponse<BybitAccountInfo>>("/v5/account/info", HttpMethod.Get, SyncDateTime, 45000, cts.Token)
                    .ConfigureAwait(false);

                // Also updates the future connection when it is a Bybit one; otherwise the cast
                // gives null and that call is skipped.
                UpdateLocationZone(zone);

                (Owner.GetUserConnection(SymbolType.Future) as BybitBaseUserConnection)?.UpdateLocationZone(zone);

                return ApiKeyValidationStatus.Valid;
            }
            catch (DefaultRestException e)
            {
                // Errors with no API payload, or with code 33004 or 10010, go to the caller, as do
                // exceptions that are not REST exceptions.
                if (e.ApiException == null || e.ApiException.Code is 33004 or 10010)
                    throw;

                retries++;

                // A known invalid-key code returns KeyDoesNotExist at once, and a 403 returns
                // ConnectionIssue, so neither is retried.
                if (BybitConsts.InvalidApiKeyCodes.Contains(e.ApiException.Code))
                    return ApiKeyValidationStatus.KeyDoesNotExist;

                if (e.StatusCode == 403)
                    return ApiKeyValidationStatus.ConnectionIssue;
            }

            // Other API errors loop again; retries goes 1 to 5, so the fifth such failure returns
            // ConnectionIssue.
            if (retries >= 5)
                return ApiKeyValidationStatus.ConnectionIssue;
        }
    }
}
