/*
 * Logs a user into the trading service over HTTP and turns the reply into an AuthorizeResult.
 * AuthorizeAsync builds one login request and loops: on a proxy failure it retries once without
 * the proxy, and any other failure ends with a result. Error replies go through
 * HandleErrorResponseAsync, which picks a server message in the UI language. In crypto builds a
 * successful login is parked in static fields. CompleteCryptoAuthorization later applies it and
 * clears it, and EnsureCryptoAuthorization checks it against a profile's account key in between.
 */
using System.Net;
using System.Net.Http.Json;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Converters.JSON;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Authorization;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Hyperliquid;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

internal static class BraroroAuthorizer
{
    /// <summary>
    /// Set only by a successful crypto login and cleared at the start of each AuthorizeAsync and by
    /// CompleteCryptoAuthorization, so the four fields always describe the latest login or nothing.
    /// </summary>
    private static AuthorizeResponse? _cryptoAuthorizationResponse;
    private static string? _cryptoAuthorizationAccountKey;
    private static string? _cryptoAuthorizationWorkingDomain;
    private static bool _cryptoAuthorizationBypassedProxy;

    internal static async Task<AuthorizeResult> AuthorizeAsync(NetworkCredential credential,
        HttpMessageHandler? handler = null)
    {
        // Rebuilds the credential from just the user name and password, so a domain on the
        // caller's object is dropped and later steps work on this local instance.
        credential = new NetworkCredential(credential.UserName, credential.Password);
        var server = TradingCore.BraroroLK.ServerType;
        if (ProductContext.Current.IsCrypto)
        {
            // Clearing first means a failed attempt cannot leave an earlier login for
            // CompleteCryptoAuthorization or EnsureCryptoAuthorization to pick up.
            _cryptoAuthorizationResponse = null;
            _cryptoAuthorizationAccountKey = null;
            _cryptoAuthorizationWorkingDomain = null;
            _cryptoAuthorizationBypassedProxy = false;
        }
        CryptoAuthorizationSettings? preparedAuthorization = null;
        if (ProductContext.Current.IsCrypto)
        {
            try
            {
                preparedAuthorization =
                    ProgramCore.SavingManager.PrepareCryptoAuthorization(credential.UserName, server);
            }
            catch (Exception exception)
            {
                // A preparation failure returns a localized failure result and never contacts the
                // server.
                ProgramCore.LogManager.Logging(AppNotification.DBLoadingConfigError, exception);
                return CreateCryptoPreparationFailure(Program.GetCryptoStartupOperation(
                    ProgramCore.SavingManager.CryptoProfile.GetPaths(credential.UserName, server)));
            }
        }

        // A using declaration on a nullable value disposes the settings at method exit only when
        // preparation produced them.
        using var cryptoAuthorization = preparedAuthorization;
        var bypassProxy = false;
        // The request is built once, outside the loop, and the same message goes to each pass.
        using var req = CreateAuthorizeRequestMessage(credential);
        while (true)
        {
            // Crypto builds honour the profile's proxy until a proxy failure sets bypassProxy;
            // other builds use the global BraroroLK.Proxy, which the catch clears instead, so
            // either way the next pass runs direct and the loop ends.
            var isProxied = cryptoAuthorization is not null
                ? !bypassProxy && cryptoAuthorization.Proxy is not null
                : TradingCore.BraroroLK.Proxy is not null;

            try
            {
                // A new client is made on every pass, so a bypassProxy set by the catch below
                // takes effect on the retry.
                using var endpointClient = new BraroroMultiEndpointApiClient(handler, cryptoAuthorization, bypassProxy);
                using var res = await endpointClient
                    .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, false, cancellationToken: CancellationToken.None)
                    .ConfigureAwait(false);
                // A null response counts as a timeout. When proxied, the throw lands in the
                // HttpRequestException catch, which drops the proxy and loops again; only a direct
                // attempt returns ServerTimeout.
                if (res == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.AppAuthTimeout);
                    return new AuthorizeResult(
                        isProxied ? throw new HttpRequestException("Сouldn't connect to LK via proxy") : false,
                        AuthorizeFailReason.ServerTimeout);
                }

                if (!res.IsSuccessStatusCode)
                    return await HandleErrorResponseAsync(res).ConfigureAwait(false);

                // The custom converter is used only for successful replies;
                // HandleErrorResponseAsync parses error bodies with default options.
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                options.Converters.Add(new SystemJsonAuthorizerConverter());
                var authorizeResponse = await res.Content.ReadFromJsonAsync<AuthorizeResponse>(options)
                    .ConfigureAwait(false);
                // A body that parses but is not valid, or is null, falls through to
                // WrongUsernamePassword.
                if (authorizeResponse is { IsValid: true })
                {
                    ProgramCore.LogManager.Logging(AppNotification.AppAuthAuthorized, authorizeResponse.Uid);
                    ProgramCore.UpdateManager.SetUpdateInformation(authorizeResponse.UpdateInfo);
                    authorizeResponse.Knowledgebase?.UpdateLinks();
                    authorizeResponse.UpdateUserInfo();
                    // Crypto builds defer this step to CompleteCryptoAuthorization.
                    if (!ProductContext.Current.IsCrypto)
                        authorizeResponse.UpdateQuotesServerInfo();
                    TradingCore.BraroroLK.SetServiceCredentials(authorizeResponse.ApiKey, authorizeResponse.SecretKey);
                    // A reply without the key (GoldKey defaults to empty) leaves it empty.
                    HyperliquidConsts.GoldRushApiKey = string.IsNullOrEmpty(authorizeResponse.GoldKey)
                        ? string.Empty
                        : ProgramCore.CryptoProvider.Decrypt(authorizeResponse.GoldKey, CryptoDataType.Pass);
                    if (ProductContext.Current.IsCrypto)
                    {
                        ProgramCore.ConfigManager.General.Login = credential.UserName;
                        ProgramCore.ConfigManager.General.Password = credential.Password;
                        // Relies on preparation having produced settings in crypto builds.
                        ProgramCore.ConfigManager.General.AutoLogin = cryptoAuthorization!.AutoLogin;
                        _cryptoAuthorizationAccountKey = ProgramCore.SavingManager.CryptoProfile
                            .Select(credential.UserName, server).AccountKey;
                        // Authority is the host, with the port if it is not the default, of the
                        // endpoint that answered. It is null if the client recorded no working
                        // URI.
                        _cryptoAuthorizationWorkingDomain = endpointClient.WorkingUri?.Authority;
                        _cryptoAuthorizationBypassedProxy = bypassProxy;
                        _cryptoAuthorizationResponse = authorizeResponse;
                    }

                    return new AuthorizeResult(true);
                }

                ProgramCore.LogManager.Logging(AppNotification.AppAuthWrongCredentials);
                return new AuthorizeResult(false, AuthorizeFailReason.WrongUsernamePassword);
            }
            catch (HttpRequestException exception)
            {
                // With a proxy in use the failure is logged and the loop retries direct. Without
                // one it ends with Exception, so there are at most two passes.
                if (isProxied)
                {
                    var proxy = cryptoAuthorization?.Proxy ?? TradingCore.BraroroLK.Proxy;
                    ProgramCore.LogManager.Logging(AppNotification.AppAuthProxyException,
                        new object[] { proxy?.ToString() ?? "unknown" }, exception);
                    if (cryptoAuthorization is not null)
                    {
                        bypassProxy = true;
                    }
                    else
                    {
                        TradingCore.BraroroLK.Proxy = null;
                    }
                }
                else
                {
                    ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException, exception);
                    return new AuthorizeResult(false, AuthorizeFailReason.Exception);
                }
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException, exception);
                return new AuthorizeResult(false, AuthorizeFailReason.Exception);
            }
        }
    }

    /// <summary>
    /// Sends the user name, password, app name, version and OS description. The relative path
    /// relies on the endpoint client to supply the base address.
    /// </summary>
    private static HttpRequestMessage CreateAuthorizeRequestMessage(NetworkCredential credential)
    {
        var model = new AuthorizeRequest(credential.UserName, credential.Password, Program.DefaultAppName,
            ProgramCore.LKVersion, ProgramCore.CurrentOS.GetDescription());

        return new HttpRequestMessage(HttpMethod.Post, "/v1/terminal/login")
        {
            Content = JsonContent.Create(model),
            Headers =
            {
                { "User-Agent", ProgramCore.UserAgent },
                { "Accept-Language", ProgramCore.Localizer.LKLanguage }
            }
        };
    }

    /// <summary>
    /// Reads the error body with a one-minute limit. For example, with UI language "ru-RU" and
    /// messages for "en" and "ru", the "ru" entry wins because "ru-RU" starts with "ru". With only
    /// "de" and "en", English is used; otherwise the first entry. The chosen text is wrapped at 40
    /// columns.
    /// </summary>
    internal static async Task<AuthorizeResult> HandleErrorResponseAsync(HttpResponseMessage responseMessage)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            var response = await responseMessage.Content.ReadFromJsonAsync<AuthorizeResponse>(cts.Token)
                .ConfigureAwait(false);
            var messages = response?.Message;
            if (messages is { Count: > 0 })
            {
                var localizedMessage = messages.Find(x =>
                                           ProgramCore.Localizer.Language.StartsWith(x.Language,
                                               StringComparison.OrdinalIgnoreCase)) ??
                                       messages.Find(x =>
                                           string.Equals(x.Language, "en", StringComparison.OrdinalIgnoreCase)) ??
                                       messages[0];
                if (!string.IsNullOrWhiteSpace(localizedMessage.Text))
                    return new AuthorizeResult(false, AuthorizeFailReason.ServerMessage)
                        { ServerMessage = localizedMessage.Text.WordWrap(40) };
            }
        }
        catch
        {
            // TooManyRequests is returned only when the body could not be read or parsed. A parsed
            // 429 body without usable text falls through to the code below and yields Exception.
            if (responseMessage.StatusCode == HttpStatusCode.TooManyRequests)
                return new AuthorizeResult(false, AuthorizeFailReason.TooManyRequests);
        }

        // After no usable message, 401 maps to WrongUsernamePassword and every other status maps
        // to Exception.
        return new AuthorizeResult(false,
            responseMessage.StatusCode == HttpStatusCode.Unauthorized
                ? AuthorizeFailReason.WrongUsernamePassword
                : AuthorizeFailReason.Exception);
    }

    /// <summary>
    /// A null operation or any kind other than Recovery uses the general preparation-error text.
    /// </summary>
    internal static AuthorizeResult CreateCryptoPreparationFailure(CryptoProfileOperation? operation)
    {
        return new AuthorizeResult(false, AuthorizeFailReason.Exception)
        {
            ServerMessage = ProgramCore.Localizer[
                operation?.Kind is CryptoProfileOperationKind.Recovery
                    ? "CryptoRecoveryConnectionSettingsError"
                    : "CryptoProfilePreparationError"]
        };
    }

    /// <summary>
    /// Must follow a successful crypto AuthorizeAsync. It replays the proxy bypass and working
    /// domain that the login actually used, then clears the state, so a second call throws.
    /// </summary>
    internal static void CompleteCryptoAuthorization()
    {
        var response = _cryptoAuthorizationResponse;
        if (response is null)
            throw new InvalidOperationException("Crypto authorization has not completed.");
        if (_cryptoAuthorizationBypassedProxy)
            TradingCore.BraroroLK.Proxy = null;
        if (_cryptoAuthorizationWorkingDomain is not null)
            BraroroMultiEndpointApiClient.ApplyAuthorizedWorkingDomain(_cryptoAuthorizationWorkingDomain);
        // This is the quotes-server update that AuthorizeAsync skips in crypto builds.
        response.UpdateQuotesServerInfo();
        _cryptoAuthorizationResponse = null;
        _cryptoAuthorizationAccountKey = null;
        _cryptoAuthorizationWorkingDomain = null;
        _cryptoAuthorizationBypassedProxy = false;
    }

    /// <summary>
    /// Passes only between a successful crypto login and CompleteCryptoAuthorization, and only for
    /// the same account key under ordinal comparison. A null profile key never matches a stored key
    /// because the response check fails first.
    /// </summary>
    internal static void EnsureCryptoAuthorization(CryptoProfilePaths profile)
    {
        if (_cryptoAuthorizationResponse is null ||
            !string.Equals(_cryptoAuthorizationAccountKey, profile.AccountKey, StringComparison.Ordinal))
            throw new InvalidOperationException("The Crypto profile has not been authorized.");
    }
}
