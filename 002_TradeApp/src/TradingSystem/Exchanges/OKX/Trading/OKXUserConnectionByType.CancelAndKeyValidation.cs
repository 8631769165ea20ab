/*
 * Cancels OKX orders through signed REST batch calls and checks whether the owner's API key can
 * reach a given OKX region. CancelOrdersInBatchesAsync splits orders into algo and regular batches
 * and passes each batch to CancelOrders. CancelOrders serializes the batch, posts it, maps each
 * result back to its order by position and raises OnOrderCancelled or OnOrderCancelledError.
 * ValidateApiKeyAccessAsync builds a temporary REST client for the zone, syncs the clock from the
 * public time endpoint and probes the account config endpoint. Both methods share the SyncDateTime
 * field: validation overwrites it, and cancel requests sign with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.RateLimiting;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

/// <summary>
/// Реализует логику работы с OKX и предоставляет API торгов.
/// </summary>
internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Algo orders go in batches of 10; each full batch is awaited and then followed by an 800 ms
    /// pause. Regular orders go in batches of 20 whose tasks start at once and run concurrently.
    /// For example, 25 algo and 45 regular orders give two sequential algo calls of 10 and two
    /// regular calls of 20 started as those batches fill. Final calls of 5 algo and 5 regular
    /// orders follow, and all pending calls are awaited together at the end.
    /// </summary>
    public async Task CancelOrdersInBatchesAsync(List<Order> orders, string senderID)
    {

        var tasksWithOrders = new List<Task>();
        {
            var partNotAlgo = new List<Order>(20);
            var partAlgo = new List<Order>(10);

            // Mirrors partNotAlgo.Count and is reset to zero together with the list.
            int noAlgoCounter = 0;

            foreach (var order in orders)
            {
                if (IsAlgoOrder(order))
                {

                    if (partAlgo.Count == 10)
                    {
                        await CancelOrders(partAlgo, senderID, true).ConfigureAwait(false);
                        await Task.Delay(800).ConfigureAwait(false);
                        partAlgo = [];
                    }
                    partAlgo.Add(order);


                }
                else
                {
                    if (noAlgoCounter == 20)
                    {
                        tasksWithOrders.Add(CancelOrders(partNotAlgo, senderID, false));
                        noAlgoCounter = 0;
                        // A new list is assigned instead of clearing the old one, because the old
                        // list is still being read by the CancelOrders call it was passed to.
                        partNotAlgo = [];
                    }
                    partNotAlgo.Add(order);

                    noAlgoCounter++;
                }
            }

            // Leftover partial batches are sent after the loop; an empty input sends nothing.
            if (partNotAlgo.Count > 0)
            {
                tasksWithOrders.Add(CancelOrders(partNotAlgo, senderID, false));
            }

            if (partAlgo.Count > 0)
            {
                tasksWithOrders.Add(CancelOrders(partAlgo, senderID, true));
            }
        }

        // Waits for the batches still pending; batch outcomes reach callers only through the
        // cancellation events, not a return value.
        await Task.WhenAll(tasksWithOrders).ConfigureAwait(false);
    }

    private async Task CancelOrders(List<Order> orders, string senderID, bool isAlgo)
    {
        // Without a live REST service the batch is only logged: no events are raised and Ping is
        // left unchanged.
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"OKX.{SymbolType}.CancelOrders");
            return;
        }

        var listToSend = new List<Dictionary<string, object>>(orders.Count);
        // Algo cancels identify each order by algoId and regular cancels by ordId; each entry also
        // carries instId from the order's symbol.
        var orderid = isAlgo ? "algoId" : "ordId";
        for (int i = 0; i < (orders?.Count ?? 0); i++)
        {
            Order b = orders![i];
            Dictionary<string, object> kvp = new(StringComparer.Ordinal){{"instId",b.Symbol.Name},{orderid,b.ExchangeOrderID}};
            listToSend.Add(kvp);
        }


        var stopwatch = Stopwatch.StartNew();

        try
        {
            string body = JsonConvert.SerializeObject(listToSend);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await RestService!.SendSignedAsync<OKXRestResponse<OKXOrderCancel[]>>(
                isAlgo ? "/api/v5/trade/cancel-algos" : "/api/v5/trade/cancel-batch-orders",
                HttpMethod.Post,
                SyncDateTime,
                45000,
                token: cts.Token,
                content: body).ConfigureAwait(false);

            stopwatch.Stop();

            // A non-zero top-level error fails the whole batch: the throw is caught by the
            // DefaultRestException handler below, which marks every order as failed.
            if (response.ErrorCode > 0)
            {
                string message = response.ErrorMessage ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, response.ErrorCode)
                };
            }




            if (response.Data is { } responseData)
            {
                // Results are matched to orders by position, so the response is taken to list
                // items in the same order as the request; ii always equals i.
                for (int i = 0, ii = 0; i < response.Data.Length; ++i, ++ii)
                {
                    var respItem = response.Data[i];
                    var order = orders[ii];

                    // Every order in the batch gets the same elapsed time of the single request.
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;

                    // success
                    if (string.IsNullOrWhiteSpace(respItem.Code) || string.Equals(respItem.Code, "0", StringComparison.Ordinal))
                    {
                        // A success code without any order id falls through to the error path,
                        // where a blank or "0" code parses to result 0.
                        if (respItem.OrderId.HasValue || !string.IsNullOrWhiteSpace(respItem.AlgoOrderId))
                        {
                            OnOrderCancelled?.Invoke(this,
                            new OrderCancelledEventArgs((respItem.OrderId.HasValue ? respItem.OrderId.Value.ToString(CultureInfo.InvariantCulture) : null) ?? respItem.AlgoOrderId, order.ClientID));
                            continue;
                        }
                        // else process as a fail but monitor it
                    }

                    // process error
                    if (!int.TryParse(respItem.Code, NumberStyles.Any, CultureInfo.InvariantCulture, out int resultCode))
                    {
                        resultCode = 0;
                    }

                    bool canIgnore;
                    switch (resultCode)
                    {
                        // Codes 51400, 1 and 2 are not reported per order, and neither are
                        // messages starting with "Bulk operation". Every order still raises
                        // OnOrderCancelledError.
                        case var _ when resultCode == 51400:
                        case var _ when resultCode == 1:
                        case var _ when resultCode == 2:
                            canIgnore = true;
                            break;
                        default:
                            canIgnore = false;
                            break;
                    }

                    bool isBulkOpStarted = respItem.Message?.StartsWith("Bulk operation", StringComparison.OrdinalIgnoreCase) ?? false;

                    // Only errors that are neither ignorable nor bulk-operation messages go to
                    // ProcessException, with the whole request payload attached. Per-item failures
                    // leave Position.IsClosing unchanged, unlike the catch handlers.
                    if (!canIgnore && !isBulkOpStarted)
                    {
                        new DefaultRestException(respItem.Message)
                        {
                            ApiException = new DefaultApiException(respItem.Message, resultCode)
                        }.ProcessException(ExchangeType, order.Symbol.Type, this, senderID, order.Symbol, order, listToSend);
                    }

                    OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                }
            }
        }
        catch (DefaultRestException dre)
        {
            stopwatch.Stop();
            foreach (var order in orders!)
            {
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                // A failed batch clears IsClosing on the position of each order that has one.
                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                // Error code 2 still raises OnOrderCancelledError for each order but is not passed
                // to OnRestException.
                if (dre.ApiException?.Code != 2)
                {
                    OnRestException(dre, senderID, order.Symbol, order, listToSend);
                }
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            foreach (var order in orders!)
            {
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                // Any other exception is logged per order under ExchangeModifyOrderFailed instead
                // of going through OnRestException.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, new object[] { order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
            }
        }
        finally
        {
            // Stopping again is harmless when the try or a catch already stopped the stopwatch.
            stopwatch.Stop();
        }


    }

    /// <summary>
    /// Returns ConnectionIssue when the server time cannot be read and KeyDoesNotExist for API code
    /// 50119. Returns Valid once the signed account config request succeeds, which also stores zone
    /// in locationZone.
    /// </summary>
    public async Task<ApiKeyValidationStatus> ValidateApiKeyAccessAsync(OKXLocationZone zone)
    {
        var httpClient = HttpUtility.Create(Handler, Exchange.Proxy);
        {
            // A separate client aimed at the zone's REST URL is built from the owner's
            // credentials, so the check neither uses nor changes RestService; the client is
            // disposed when the method returns.
            using var client = new OKXRestService(httpClient, OKXConsts.GetRestUrl(zone), Owner.Settings.Credential, new OKXSignatureService(Owner.Settings.Credential.APISecret), Exchange.Proxy != null);

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

                var timeRequest = await client.SendPublicAsync<OKXRestResponse<OKXServerTime[]>>(
                    "/api/v5/public/time",
                    HttpMethod.Get,
                    token: cts.Token).ConfigureAwait(false);

                // An empty Data array makes the index throw, and the catch below turns that into
                // ConnectionIssue as well.
                DateTime? timeResponse = timeRequest?.Data?[0].Time;

                if (timeResponse is null)
                {
                    return ApiKeyValidationStatus.ConnectionIssue;
                }

                // Overwrites the shared SyncDateTime, pairing the server time with local UTC now;
                // the signed request below and later cancel requests sign with it.
                SyncDateTime = new SyncDateTime(timeResponse.Value, DateTime.UtcNow, 0);
            }
            catch
            {
                return ApiKeyValidationStatus.ConnectionIssue;
            }

            // Makes up to five attempts and retries immediately only for API code 50102; a fifth
            // 50102 failure is rethrown.
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

                    var response = await client.SendSignedAsync<OKXRestResponse<OKXAccountConfig[]>>(
                        "/api/v5/account/config",
                        HttpMethod.Get,
                        SyncDateTime,
                        45000,
                        token: cts.Token).ConfigureAwait(false);
                    // Turns a top-level error code into an exception so the catch below can
                    // classify it.
                    if (response.ErrorCode > 0)
                    {
                        string message = response.ErrorMessage ?? string.Empty;
                        throw new DefaultRestException(message)
                        {
                            ApiException = new DefaultApiException(message, response.ErrorCode)
                        };
                    }

                    locationZone = zone;

                    return ApiKeyValidationStatus.Valid;
                }
                catch (DefaultRestException drex)
                {
                    // Exceptions without an API code, and any code other than 50119 or 50102,
                    // propagate to the caller; exceptions of other types are not caught here at
                    // all.
                    if (drex.ApiException is null)
                    {
                        throw;
                    }

                    if (drex.ApiException.Code == 50119)
                    {
                        return ApiKeyValidationStatus.KeyDoesNotExist;
                    }

                    if (drex.ApiException.Code != 50102 || i == 4)
                    {
                        throw;
                    }
                }
            }
            return ApiKeyValidationStatus.ConnectionIssue;
        }
    }
}
