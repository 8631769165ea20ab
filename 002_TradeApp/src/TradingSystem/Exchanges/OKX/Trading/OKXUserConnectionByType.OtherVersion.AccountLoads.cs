using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

// Members of OKXUserConnectionByType.RequestsAndSocketEvents.cs written against another version of
// the program (a GetAsync REST helper, CredentialValidationResult(bool) with At, Owner.SymbolMap).
// They repeat members this version holds: DisposeAsync (Connection), IsValidAsync (answered by
// ApiKeyAndLoaders' IsValidApiKey), IsValidAPIKeyByExchange (ApiKeyAndLoaders), and the account,
// order and position loads (ApiKeyAndLoaders' LoadAccount, RestLoads' GetOpenOrders,
// GetOpenAlgoOrders, GetPositions). Kept out of the build (LeftOut.props).
internal partial class OKXUserConnectionByType
{
    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Spot has no positions to restore, and the socket is left connected.
        if (SymbolType == SymbolType.Spot)
        {
            return;
        }

        foreach (var symbol in Owner.SymbolMap.GetSymbols(type: SymbolType))
        {
            try
            {
                if (symbol.Position is null)
                {
                    continue;
                }

                var positionSize = symbol.Position.Size;

                // The size is read before the reset and applied again afterwards, so only the
                // current size is kept and the other position state is cleared. A failure on one
                // symbol is ignored so the rest are still handled.
                symbol.ResetPositions();

                symbol.Position.ApplyPositionSize(positionSize);
            }
            catch
            {
            }
        }

        await DisconnectAsync();
    }

    /// <inheritdoc/>
    public virtual async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
    {
        try
        {
            await IsValidAPIKeyByExchange();

            return new CredentialValidationResult(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (AppException e)
        {
            // An exchange refusal of the connection is reported as an IP problem, so the user is
            // shown the IP whitelist as the cause.
            return new CredentialValidationResult(false, e) { At = e.Notification.AppNotificationType == AppNotification.ExchangeRejectedConnection ? CredentialValidationAt.Ip : CredentialValidationAt.None };
        }
        catch (Exception e)
        {
            return new CredentialValidationResult(false, e);
        }

        // Reached only after a cancellation; the key is then reported as not valid, with no error
        // attached.
        return new CredentialValidationResult(false);
    }

    /// <summary>
    /// Validates API key on the exchange.
    /// </summary>
    protected async Task IsValidAPIKeyByExchange()
    {
        // Validity is checked by loading the balance; any rejected key shows up as an exception
        // from the request.
        await GetAccount(null);
    }

    /// <summary>
    /// Retrieves the account balance information from OKX.
    /// </summary>
    /// <param name="cancellationTokenSource">Optional cancellation token (request, task or token).</param>
    /// <returns>Account balance.</returns>
    /// <exception cref="AppException">Account is not loaded.</exception>
    private async Task<OKXAccountBalance> GetAccount(CancellationTokenSource? cancellationTokenSource = null)
    {
        var parameters = new Dictionary<string, object>
        {
            { "ccy", "USDT" }, // Split by comma
        };

        // Only the first balance entry is used; an empty response array throws here.
        return (await GetAsync<OKXAccountBalance[]>("/api/v5/account/balance", parameters, cancellationToken: cancellationTokenSource?.Token)).First();
    }

    /// <summary>
    /// Retrieves all spot open orders.
    /// </summary>
    /// <param name="cancellationTokenSource">Optional cancellation token (request, task or token).</param>
    /// <returns>An array of spot open orders.</returns>
    /// <exception cref="AppException">Can't load orders.</exception>
    private async Task<OKXOrder[]> GetOpenSpotOrders(CancellationTokenSource? cancellationTokenSource = null)
    {
        var parameters = new Dictionary<string, object>
        {
            { "instType", OKXInstrumentType.SPOT },
            { "instFamily", string.Empty },
            { "state", "live" },
            { "limit", 100 }
        };

        // At most 100 live spot orders come back in one request.
        return await GetAsync<OKXOrder[]>("/api/v5/trade/orders-pending", parameters, cancellationToken: cancellationTokenSource?.Token);
    }

    /// <summary>
    /// Retrieves all algo open orders.
    /// </summary>
    /// <param name="cancellationTokenSource">Optional cancellation token (request, task or token).</param>
    /// <returns>An array of algo orders.</returns>
    /// <exception cref="AppException">Can't load orders.</exception>
    private async Task<OKXOrder[]> GetAlgoOpenOrders(CancellationTokenSource? cancellationTokenSource = null)
    {
        var parameters = new Dictionary<string, object>
        {
            { "instType", OKXInstrumentType.ANY },
            { "state", OKXAlgoListType.live },
            { "algoId", string.Empty },
            { "limit", 100 },
        };

        var response = await GetAsync<OKXOrder[]>("/api/v5/trade/orders-algo-pending", parameters, false, cancellationTokenSource?.Token);

        return response;
    }

    /// <summary>
    /// Retrieves all open positions.
    /// </summary>
    /// <param name="cancellationTokenSource">Optional cancellation token (request, task or token).</param>
    /// <returns>An array of positions.</returns>
    /// <exception cref="AppException">Can't load positions.</exception>
    private async Task<OKXPosition[]> GetSwapOpenPositions(CancellationTokenSource? cancellationTokenSource = null)
    {
        var parameters = new Dictionary<string, object>
        {
            { "instType", OKXInstrumentType.SWAP },
            { "instFamily", string.Empty },
        };

        return await GetAsync<OKXPosition[]>("/api/v5/account/positions", parameters, false, cancellationTokenSource?.Token);
    }

}
