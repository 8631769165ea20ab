using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem;
using static TradeApp.TradingSystem.Exchanges.OKX.OKXConsts;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Core;
using TradeApp.Models.Notification;
using ApiKeyValidationStatus = Braroro.Enums.ApiKeyValidationStatus;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

// Members of OKXUserConnectionByType.SocketMessages.cs written against another version of the program: a
// typed REST client (Rest, OKXRest), OKXResponseValidator, a personal-socket WebSocketManager,
// OKXOperation and OKXErrorCode, none of which this version has. Nothing in this version calls
// them; this version places, amends and cancels orders through RestService
// (OKXUserConnectionByType.CancelAndKeyValidation.cs, .Connection.cs, .Trading.cs). Kept out of the build (LeftOut.props).
internal partial class OKXUserConnectionByType
{
    #region Trading

    private async Task
        RequestOpenOrdersAsync(List<Order> orders, string senderID,
                               bool isAlgo = false)
    {
        var result = new List<Order>();

        // An empty list returns at once, so orders[0] below is always present; every order is
        // assumed to share the first order's symbol.
        if (orders.Count == 0)
            return;

        Lot amount = 0;
        var symbol = orders[0].Symbol;
        var requests = new List<OKXOrderRequest>();
        var idsCollection = new HashSet<string>();

        foreach (var order in orders)
        {
            // Orders without a client ID are skipped and never announced on the bus.
            if (order.ClientID is null)
                continue;

            // Requests are flushed in chunks so that summed size stays within the symbol's maximum
            // market order size. With a maximum of 100 and sizes 60, 50, 30, the result is a batch
            // of [60] and a batch of [50, 30].
            if (amount + order.RemainingAmount > symbol.MaxMarketOrderSize)
            {
                // A flush can also happen before the first request is added, when one order alone
                // exceeds the maximum, which sends an empty batch.
                await RequestOpenOrdersAsync(result, requests);
                requests = [];
                amount = 0;
            }

            var request = order.ToRequest(Exchange, UserConnectionSettings.NegotiateCurrencyWhenMarketOrder);
            // The running total adds the request size, which may be in a negotiated currency,
            // while the check above compares the order's remaining amount.
            amount += request.Size;
            requests.Add(request);

            string? uniqueId = null;

            if (isAlgo)
            {
                var algoID = Guid.NewGuid().ToShortString();

                // Algo IDs are redrawn until unique within this call only; uniqueness across calls
                // is not tracked.
                while (!idsCollection.Add(algoID))
                    algoID = Guid.NewGuid().ToShortString();

                uniqueId = algoID;
            }

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem.GetHashCode(), new SettingModifiedOrder(order, senderID, uniqueId));
        }

        await RequestOpenOrdersAsync(result, requests);
    }

    private async Task
        RequestModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders,
                                 string senderID, Guid chainID)
    {
        var result = new List<Order>();

        // Modified and original lists are paired by index, so a length mismatch aborts the whole
        // amend.
        if (modifiedOrders.Count == 0 || modifiedOrders.Count != originalOrders.Count)
            return;

        var requests = new List<OKXOrderUpdateRequest>();
        var singleRequests = new List<(Order order, OKXOrderUpdateRequest request)>();
        var batchOrders = new List<(Order original, Order modified)>();

        for (var i = 0; i < modifiedOrders.Count; i++)
        {
            var modifiedOrder = modifiedOrders[i];
            var originalOrder = originalOrders[i];

            // Algo orders cannot be amended in place. The original is cloned as a default order
            // and cancelled, then the modified order is placed again under a new client ID.
            if (originalOrder.SubType is OrderSubType.Algo)
            {
                var cancelOrder = (Order)originalOrder.Clone();
                cancelOrder.SubType = OrderSubType.Default;
                ReplaceAlgoOrder(modifiedOrder, cancelOrder);
                continue;
            }

            // A false result with a non-null request means the order must go alone over the
            // personal socket; a null request means nothing needs to change.
            if (!TryGetRequest(originalOrder, modifiedOrder, out var request))
            {
                if (request is null)
                    continue;

                singleRequests.Add((modifiedOrder, request));
            }
            else
            {
                requests.Add(request);
                batchOrders.Add((originalOrder, modifiedOrder));
            }
        }

        // One deadline is computed for all single requests, so later sends in the loop get less of
        // the timeout window.
        var personalRequestTimestamp = DateTime.UtcNow.AddMilliseconds(OnePersonalSocketRequestTimeoutInMs);

        foreach (var singleOrderRequest in singleRequests)
        {
            if (!result.Contains(singleOrderRequest.order))
                result.Add(singleOrderRequest.order);

            try
            {
                var response = await
                                   WebSocketManager.SendAndGetResponseOrderPersonalAsync(senderID,
                                                                                         chainID,
                                                                                         personalRequestTimestamp,
                                                                                         singleOrderRequest.order,
                                                                                         OKXOperation.AmendOrder,
                                                                                         new[]
                                                                                         {
                                                                                                 singleOrderRequest.request
                                                                                         });

                if (response.IsNullOrEmpty())
                    continue;

                if (response[0].Code != (short)OKXErrorCode.Success)
                {
                    var message
                        = await
                              OKXResponseValidator.ValidateOrderResponseAsync(response[0],
                                                                              (short)OKXErrorCode.OrderCompletedState,
                                                                              Exchange,
                                                                              null,
                                                                              null,
                                                                              parentOrder: singleOrderRequest.order,
                                                                              method: OKXOperation.AmendOrder);

                    if (!string.IsNullOrEmpty(message))
                        ProgramCore.LogManager.Logging(AppNotification.OrderChangeStatusError, message);

                    continue;
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.OrderManagingException, $"{ex.Message}, order {singleOrderRequest.order}", ex);
                continue;
            }

            singleOrderRequest.order.TimeBook = DateTime.UtcNow;
            singleOrderRequest.order.Status = OrderStatus.Open;

            // A successfully amended single order is added to originalOrders.
            if (!originalOrders.Contains(singleOrderRequest.order))
                originalOrders.Add(singleOrderRequest.order);
        }

        try
        {
            var response = await Rest.PostTradeOrderAmendBatchOrdersAsync(requests);

            if (response.IsNullOrEmpty())
                return;

            for (var i = 0; i < response.Length; i++)
            {
                var singleResponse = response[i];

                // Batch responses are matched to the batched orders by index, assuming the exchange
                // answers in request order.
                if (batchOrders.Count <= i)
                    break;

                var order = batchOrders[i].original;

                if (!result.Contains(order))
                    result.Add(order);

                var message = await OKXResponseValidator.ValidateBatchOrdersResponseAsync(singleResponse, Exchange, order, OKXOperation.AmendBatchOrders);

                if (!string.IsNullOrEmpty(message))
                {
                    var modifiedOrder = batchOrders[i].modified;

                    if (originalOrders.Contains(order))
                        originalOrders.Remove(order);

                    // When the REST client is rate limited, the failing order is removed from the
                    // result and the remaining responses are abandoned.
                    if (Rest.IsLimited)
                    {
                        result.Remove(order);
                        break;
                    }

                    ProgramCore.LogManager.Logging(AppNotification.BatchOrderChangeStatusError, message, modifiedOrder);
                    continue;
                }

                // If no error - order was changed.
                order.TimeBook = DateTime.UtcNow;
                order.Status = OrderStatus.Open;
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.OrderManagingException, $"{ex.Message}", ex);
        }
    }

    private void ReplaceAlgoOrder(Order modifiedOrder, Order order)
    {
        ProgramCore.BusService.SendMessage(this, Owner, new InputCancelOrder(order));
        modifiedOrder.ClientID = GuidUtility.GenerateOrderID();
        ProgramCore.BusService.SendMessage(this, Owner, new InputPlaceOrder(modifiedOrder));
    }

    private async Task<bool> RequestCancelOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = false;

        try
        {
            // Trailing stop and algo orders are left out here because algo orders are cancelled
            // through their own endpoint below.
            var openOrders = Owner.Account.Orders.Where(static ord => ord.Status.IsOpen())
                                  .Where(static ord => ord.SubType is not (OrderSubType.TrailingStop
                                                                          or OrderSubType.Algo))
                                  .ToArray(); // Just in case.

            if (openOrders.Length == 0)
                return true;

            OKXOrderCancelRequest[] okxRequests;

            // Each chunk is capped at the exchange batch limit, with okxRequests reused per chunk
            // and filled by index.
            foreach (var orders in openOrders.Chunk(OKXConsts.MaxRequestsPerBatchOrderCancels, out okxRequests))
            {
                for (var i = 0; i < orders.Length; i++)
                {
                    okxRequests[i].InstrumentId = orders[i].Symbol.Name;
                    // Orders are marked cancelled locally before the request is sent, so a failed
                    // response leaves them showing as cancelled even though only a log entry is
                    // written.
                    orders[i].Status = OrderStatus.Canceled;
                    orders[i].TimeReady = DateTime.UtcNow;
                    orders[i].Error = OrderError.UserRequest;
                }

                // A null or empty response skips the chunk without sending cancel messages, but
                // the local status set above stays.
                var response = await Rest.PostTradeOrderCancelBatchOrdersAsync(okxRequests, cancellationTokenSource?.Token ?? CancellationToken.None);

                if (response.IsNullOrEmpty())
                    continue;

                for (var i = 0; i < response.Length; i++)
                {
                    var singleResponse = response[i];
                    var order = orders[i];
                    var error = await OKXResponseValidator.ValidateBatchOrdersResponseAsync(singleResponse, Exchange, order, OKXOperation.CancelBatchOrders);

                    if (!string.IsNullOrEmpty(error))
                    {
                        ProgramCore.LogManager.Logging(AppNotification.BatchOrderChangeStatusError, error);
                        continue;
                    }

                    ProgramCore.BusService.SendMessage(this, Owner, new OrderCanceled(order, requestTimestamp: Rest.Time));
                }
            }

            var algoOrders
                = Owner.Account.Orders.Where(static ord => ord.SubType is OrderSubType.Algo)
                       .Where(static ord => ord.Status.IsOpen())
                       .ToArray();

            OKXAlgoOrderCancelRequest[] okxAlgoRequests;

            foreach (var orders in algoOrders.Chunk(OKXConsts.MaxRequestsPerCancelAlgos, out okxAlgoRequests))
            {
                for (var i = 0; i < orders.Length; i++)
                {
                    okxAlgoRequests[i].InstrumentId = orders[i].Symbol.Name;
                    orders[i].Status = OrderStatus.Canceled;
                    orders[i].TimeReady = DateTime.UtcNow;
                    orders[i].Error = OrderError.UserRequest;
                }

                var response = await Rest.PostTradeOrderCancelAlgosAsync(okxAlgoRequests, cancellationTokenSource?.Token ?? CancellationToken.None);

                if (response.IsNullOrEmpty())
                    continue;

                for (var i = 0; i < response.Length; i++)
                {
                    var singleResponse = response[i];
                    var order = orders[i];
                    var error = await OKXResponseValidator.ValidateAlgoOrdersResponseAsync(singleResponse, Exchange, order, OKXOperation.CancelAlgos);

                    if (!string.IsNullOrEmpty(error))
                    {
                        ProgramCore.LogManager.Logging(AppNotification.BatchOrderChangeStatusError, error);
                        continue;
                    }

                    ProgramCore.BusService.SendMessage(this, Owner, new OrderCanceled(order, requestTimestamp: Rest.Time));
                }
            }

            // True means the whole routine finished without an exception, not that every cancel
            // was accepted.
            result = true;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.OrderCancelingException, ex.Message, ex);
        }

        return result;
    }

    private async Task<OKXUserTrade[]> GetAllUserTrades(Symbol symbol,
                                                        string? lastTradeId = null,
                                                        CancellationTokenSource? cancellationTokenSource = null)
    {
        var hashSet = new HashSet<string>();
        var result = new List<OKXUserTrade>();

        var loadedTrades = await Rest.GetTradeFillsPostOKXAsync(symbol, lastTradeId, cancellationTokenSource?.Token ?? CancellationToken.None);

        while (loadedTrades?.Length > 0)
        {
            // Trade IDs seen before are filtered out, so overlapping pages from cursor paging are
            // not counted twice.
            var filtered = loadedTrades.Where(trade => hashSet.Add(trade.TradeId)).ToArray();
            result.AddRange(filtered);

            if (result.Count >= TradesCapacity)
                break;

            // The expected full page size is the largest permit count across all limited request
            // kinds; a shorter page is taken as the last.
            var maxCount = Enum.GetValues(typeof(OKXRequestLimitedBytes))
                               .Cast<OKXRequestLimitedBytes>()
                               .Max(static type => OKXSlidingWindowRateLimiter.Capacity
                                                        .GetPermitCountByRequestBytes(type));

            if (loadedTrades.Length < maxCount)
                break;

            // The next page is requested from the last collected trade ID, so paging stops when a
            // page adds nothing new.
            loadedTrades = await Rest.GetTradeFillsPostOKXAsync(symbol, result[^1].TradeId, cancellationTokenSource?.Token ?? CancellationToken.None);
        }

        return result.ToArray();
    }

    #endregion

    private async Task RequestSetSpotModeAsync()
    {
        try
        {
            var response = await Rest.PostAccountSetAccountModeAsync(OKXAccountMode.Spot);

            if (response is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SettingsIssue, nameof(OKXAccountMode.Spot));
                return;
            }

            var validationMessage = await OKXResponseValidator.ValidateSingleResponseAsync(response, null, Exchange, null, null, method: OKXOperation.SetAccountMode);

            if (!string.IsNullOrEmpty(validationMessage))
            {
                ProgramCore.LogManager.Logging(AppNotification.SettingsIssue, validationMessage);
                return;
            }

            ProgramCore.LogManager.Logging(AppNotification.SettingsConfirmed, nameof(OKXAccountMode.Spot));
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.SettingsException, nameof(OKXAccountMode.Spot), ex);
        }
    }

    private async Task ReconnectSocketWhenErrorConfirmationAsync(ExchangeWebSocket socket, bool isUserSocket)
    {
        try
        {
            if (!await ConfigureSocketAsync(socket))
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, "ReconnectSocketWhenErrorConfirmationAsync");
                return;
            }

            socket.ReconnectionCount += isUserSocket ? 2 : 1;

            socket.Connect();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
    }

    private async Task<ApiKeyValidationStatus> RequestValidationApiKey(OKXLocationZone zone)
    {
        var result = ApiKeyValidationStatus.Success;

        // At most two attempts. The second happens only when the global zone rejects the
        // credentials, and it switches both the stored zone and the local value to US.
        for (var i = 0; i < 2; i++)
        {
            try
            {
                var (domain, needPassphrase) = zone switch
                                               {
                                                       OKXLocationZone.EU => (OKXRestDomain.EU, false),
                                                       OKXLocationZone.US => (OKXRestDomain.US, true),
                                                       _ => (OKXRestDomain.Global, true)
                                               };

                // The EU domain needs no passphrase, while US and global do; a missing passphrase
                // fails before any request.
                if (needPassphrase
                 && string.IsNullOrEmpty(Owner.Account.Credentials.Passphrase))
                {
                    return ApiKeyValidationStatus.ApiKeyOrSecretKeyOrPassphraseInvalid;
                }

                Rest = new OKXRest(Owner.Account.Credentials.ApiKey,
                                   Owner.Account.Credentials.ApiSecret,
                                   Owner.Account.Credentials.Passphrase,
                                   OKXConsts.MaxLimitOKXRequests,
                                   domain);

                var response = await Rest.GetAccountConfigurationAsync();

                // Only user levels "1", "2" or "3" pass. An empty response also counts as success.
                if (!response.IsNullOrEmpty() && response![0].UserLevel is not ("1" or "2" or "3"))
                    result = ApiKeyValidationStatus.ApiKeyPermissionsInvalid;
                else
                {
                    return result;
                }
            }
            catch (InvalidCredentialException ex)
            {
                if (zone == OKXLocationZone.ALL)
                {
                    Owner.UpdateOKXLocationZone(OKXLocationZone.US);
                    zone = OKXLocationZone.US;
                    continue;
                }

                result = zone == OKXLocationZone.US
                                 ? ApiKeyValidationStatus.ApiKeyOrSecretKeyOrPassphraseInvalid
                                 : ApiKeyValidationStatus.ApiKeyOrSecretKeyInvalid;

                ProgramCore.LogManager.Logging(AppNotification.ValidateOKXApiKeyException, data: ex.Reason.ToString()!);
            }
            catch (Exception ex)
            {
                result = ApiKeyValidationStatus.Unknown;

                if (ex is OKXRestException { RestErrorCode: OKXCommonErrorCode.InvalidApiKey })
                {
                    result = Owner.Settings.OKXLocationZone == OKXLocationZone.US
                                     ? ApiKeyValidationStatus.ApiKeyOrSecretKeyOrPassphraseInvalid
                                     : ApiKeyValidationStatus.ApiKeyOrSecretKeyInvalid;
                }
                else if (ex is OKXRestException { RestErrorCode: OKXCommonErrorCode.ApiKeyIsExpired })
                    result = ApiKeyValidationStatus.ApiKeySignatureOrTimestampInvalid;

                ProgramCore.LogManager.Logging(AppNotification.ValidateOKXApiKeyException, data: ex.Message, exception: ex);
            }
            finally
            {
                // The REST client made for validation is always disposed and cleared, so after
                // this call Rest is null on every path.
                Rest?.Dispose();
                Rest = null;
            }
        }

        return result;
    }

    private async Task<OKXFeeRate[]?>
        RequestAccountTradeFee(OKXInstrumentType instType,
                               CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            // Fees are asked for as Spot for spot and margin instruments and as Swap for every
            // other type.
            instType = instType is OKXInstrumentType.Spot or OKXInstrumentType.Margin ? OKXInstrumentType.Spot : OKXInstrumentType.Swap;

            var response = await Rest.GetAccountTradeFeeAsync(instType, cancellationToken: cancellationTokenSource?.Token ?? CancellationToken.None);

            if (response.IsNullOrEmpty())
            {
                ProgramCore.LogManager.Logging(AppNotification.DeserializationIssue, nameof(OKXFeeRate));
                return null;
            }

            return response;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex.Message, ex);
            return null;
        }
    }

    private async Task<bool> UpdatePositionLeverageAsync(Position position,
                                                         CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            // In hedge mode no margin mode is sent; otherwise spot uses cross, and derivatives use
            // isolated only when the setting is isolated.
            var response = await
                               Rest.GetAccountLeverageInfoAsync(position.Symbol,
                                                                Owner.Settings.MarginMode !=
                                                                        MarginMode.Hedge
                                                                        ? position.Symbol.Type ==
                                                                                SymbolType.Spot
                                                                                  ? OKXMarginMode.Cross
                                                                                  : Owner.Settings.MarginMode !=
                                                                                          MarginMode
                                                                                                  .Isolated
                                                                                          ? OKXMarginMode
                                                                                                    .Cross
                                                                                          : OKXMarginMode
                                                                                                    .Isolated
                                                                        : null,
                                                                cancellationTokenSource?.Token ?? CancellationToken.None);

            // More than one entry is treated as a failure, which means the hedge cases below only
            // ever see one entry.
            if (response.IsNullOrEmpty() || response!.Length > 1)
                return false;

            OKXPosition leverages;

            switch (Owner.Settings.MarginMode)
            {
                case MarginMode.Cross:
                    leverages = response.FirstOrDefault(static pos => pos.MarginMode is OKXMarginMode.Cross);
                    break;
                case MarginMode.Isolated:
                    var isolatedLeverages = response.FirstOrDefault(static pos => pos.MarginMode is OKXMarginMode.Isolated);

                    // The account is configured when the stored lowest leverage is not above the
                    // current one; when it is above, the short circuit skips account setup and
                    // returns true.
                    return Owner.Account.UpdateLowestLeverageLockedSoft(position.Symbol,
                                                                        (decimal)isolatedLeverages.MinLeverage!,
                                                                        (decimal)isolatedLeverages.MaxLeverage!) >
                            (decimal)isolatedLeverages.CurrentLeverage! ||
                            await Owner.SetupAccountSettings(position.Symbol, cancellationTokenSource);
                case MarginMode.Hedge when position.Direction is PositionDirection.Short:
                    var hedgeShortLeverages = response.FirstOrDefault(static pos => pos.PositionDirection is PositionDirection.Short);

                    if (hedgeShortLeverages.IsNullOrDefault())
                        return false;

                    return Owner.Account.UpdateLowestLeverageLockedSoft(position.Symbol,
                                                                        (decimal)hedgeShortLeverages.MinLeverage!,
                                                                        (decimal)hedgeShortLeverages.MaxLeverage!) >
                            (decimal)hedgeShortLeverages.CurrentLeverage! ||
                            await Owner.SetupAccountSettings(position.Symbol, cancellationTokenSource);
                case MarginMode.Hedge when position.Direction is PositionDirection.Long:
                {
                    var hedgeLongLeverages
                        = response.FirstOrDefault(static pos
                                                      => pos.PositionDirection is PositionDirection.Long);

                    if (hedgeLongLeverages.IsNullOrDefault())
                        return false;

                    return Owner.Account.UpdateLowestLeverageLockedSoft(position.Symbol,
                                                                        (decimal)hedgeLongLeverages.MinLeverage!,
                                                                        (decimal)hedgeLongLeverages.MaxLeverage!) >
                            (decimal)hedgeLongLeverages.CurrentLeverage! ||
                            await Owner.SetupAccountSettings(position.Symbol, cancellationTokenSource);
                }
                default:
                    return false;
            }

            return Owner.Account.UpdateLowestLeverageLockedSoft(position.Symbol,
                                                                (decimal)leverages.MinLeverage!,
                                                                (decimal)leverages.MaxLeverage!) >
                    (decimal)leverages.CurrentLeverage! ||
                    await Owner.SetupAccountSettings(position.Symbol, cancellationTokenSource);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.OrderManagingException, $"{ex.Message}, position {position}", ex);
        }

        return false;
    }
}
