/*
 * Reads and changes leverage settings through signed calls to one leverages endpoint. Loading
 * sends a GET with the exchange as the query and parses the body. Setting sends a PUT whose body
 * holds the symbol, exchange and leverage. Each call creates and disposes its own client, logs the
 * body of a 400 response, and catches exceptions. Failures come back as null or false rather than
 * being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.RateLimiting;
using TradeApp.Core;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.Leverages;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

internal static class BraroroLeveragesProcessor
{
    internal const string DefaultURL = "/v1/crypto_params/leverages/";

    /// <summary>
    /// The caller passes a CancellationTokenSource, and only its Token is used. The result is null
    /// for a null response, any non-success status or any exception.
    /// </summary>
    internal static async Task<BraroroLeveragesResponse?> LoadRiskTiersAsync(ExchangeType exchange, string servicePublicKey, string serviceSecretKey, CancellationTokenSource cancellationToken)
    {
        try
        {
            var exchangeValue = ExchangeTypeUtility.GetLK(exchange);
            var query = "exchange=" + exchangeValue;
            using var client = new BraroroMultiEndpointApiClient();
            using var response = await client.SendSignedAsync(
                DefaultURL,
                query,
                servicePublicKey,
                serviceSecretKey,
                HttpMethod.Get,
                content: null,
                signatureVersion: BraroroSignatureVersion.V1,
                cancellationToken: cancellationToken.Token
            ).ConfigureAwait(false);
            // Comparing with true lets a null response fall through, and that path returns null
            // without logging anything.
            if (response?.IsSuccessStatusCode == true)
            {
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken.Token).ConfigureAwait(false);
                return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroLeveragesResponse>(bytes);
            }
            else if (response?.StatusCode == HttpStatusCode.BadRequest)
            {
                await ProgramCore.LogManager.LogHttpResponseAsync(response).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Cancellation of the token surfaces here as an exception, so it is logged like any
            // other failure.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, ex);
        }
        return null;
    }

    /// <summary>
    /// The leverage value is placed in the body as given. The method returns true only when the
    /// response has a success status.
    /// </summary>
    internal static async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, string servicePublicKey, string serviceSecretKey, CancellationTokenSource? cancellationToken = null)
    {
        try
        {
            var exchangeValue = ExchangeTypeUtility.GetLK(symbol.Exchange);
            var body = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["symbol"] = symbol.Name,
                ["exchange"] = exchangeValue,
                ["leverage"] = leverage,
            };
            using var client = new BraroroMultiEndpointApiClient();
            using var response = await client.SendSignedAsync(
                DefaultURL,
                queryParamsStr: string.Empty,
                servicePublicKey,
                serviceSecretKey,
                HttpMethod.Put,
                content: body,
                signatureVersion: BraroroSignatureVersion.V1,
                cancellationToken: cancellationToken?.Token ?? CancellationToken.None
            ).ConfigureAwait(false);
            if (response?.IsSuccessStatusCode == true)
                return true;
            else if (response?.StatusCode == HttpStatusCode.BadRequest)
                await ProgramCore.LogManager.LogHttpResponseAsync(response).ConfigureAwait(false);
            // Reached for a null response, a 400 or any other non-success status.
            ProgramCore.LogManager.Logging(AppNotification.LeverageChangingFailed, [symbol.Title, leverage]);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.LeverageChangingFailed, [symbol.Title, leverage], ex);
        }
        // Runs after both the logged failure and the caught exception, so every false result also
        // publishes a notification scoped to the symbol's exchange. That notification carries only
        // the title.
        var notifSettings = new NotificationSettings(Core.Enums.NotificationType.Both)
            .WithExchange(symbol.Exchange);
        ProgramCore.Notifier.Publish(AppNotification.LeverageChangingFailed, notifSettings, [symbol.Title]);
        return false;
    }
}
