/*
 * Checks a Bybit API key and loads the account's wallet balances. ValidateCredentialsAsync first
 * consults the Braroro key check when settings are not yet validated or key ownership is unknown,
 * then confirms the key with the exchange through IsValidAPIKeyByExchange, which tries the
 * worldwide zone before querying the other zones together. Errors thrown along that path are
 * turned into a CredentialValidationResult by the catch blocks rather than escaping.
 * RequestAccountAsync chooses which wallet-balance queries to send from the account type and
 * permissions. Each query goes through RequestWalletBalanceAsync, which signs the request and tags
 * the returned wallet with the queried account type.
 */
using System.Net.Http;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Enum = System.Enum;
using ProgramCore = TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection
    : IExchangeUserConnectionByType,
        IRestProvider,
        IAsyncDisposable,
        ISecureConnection,
        IBusSender
{
    /// <summary>
    /// Succeeds by returning and fails only by throwing. The worldwide zone is tried alone first,
    /// and the remaining zones are queried at once only if it is not Valid.
    /// </summary>
    public async Task IsValidAPIKeyByExchange()
    {
        var status = await ValidateApiKeyAsync(BybitLocationZone.Worldwide)
            .ConfigureAwait(false);

        if (status == ApiKeyValidationStatus.Valid)
            return;

        // A KeyDoesNotExist answer from any zone, worldwide included, is remembered so the final
        // error can say the key is missing rather than that no zone could confirm it.
        var keyNotFound = status == ApiKeyValidationStatus.KeyDoesNotExist;

        var tasks = Enum.GetValues<BybitLocationZone>()
            .Where(zone => zone != BybitLocationZone.Worldwide)
            .Select(ValidateApiKeyAsync)
            .ToList();

        while (tasks.Count > 0)
        {
            // Results are handled in completion order, so the first zone to report Valid ends the
            // method without waiting for slower zones.
            var anyTask = await Task.WhenAny(tasks).ConfigureAwait(false);

            // Removing the finished task is what lets the loop end; left in the list, WhenAny
            // would return it again at once.
            tasks.Remove(anyTask);

            status = await anyTask.ConfigureAwait(false);

            if (status == ApiKeyValidationStatus.Valid)
                return;

            if (status == ApiKeyValidationStatus.KeyDoesNotExist)
                keyNotFound = true;
        }

        // For example, if worldwide answers KeyDoesNotExist and every other zone fails in some
        // other way, this throws a REST-shaped error with code 10003, which
        // ValidateCredentialsAsync routes to ProcessRestConnectionException. If no zone reported a
        // missing key, the generic HTTP error below is thrown instead.
        if (keyNotFound)
            throw new DefaultRestException(
                "{\"msg\":\"API key doesn't exist\",\"code\":\"10003\"}"
            )
            {
                ApiException = new DefaultApiException("API key doesn't exist", 10003),
            };

        throw new HttpRequestException("Failed to validate API key across all zones.");
    }

    public async Task<CredentialValidationResult> ValidateCredentialsAsync(
        CancellationTokenSource? cancellationToken
    )
    {
        try
        {
            // Once settings are validated and key ownership is known, the Braroro check is skipped
            // and only the exchange check runs.
            if (!Owner.Settings.IsValidated || Owner.Settings.IsKeyBelongsToAuthUser == TradeApp.Models.TradingSystem.Enums.KeyBelongsToAuthUserEnum.Unknown)
            {
                var braroroValidation = await BaseRootUserConnection
                    .ValidateBraroroKeyAsync(Owner, cancellationToken)
                    .ConfigureAwait(false);

                if (braroroValidation.HasValue)
                {
                    if (Owner.IsBraroro)
                    {
                        // For a Braroro owner the key is still checked with the exchange first. An
                        // exchange failure therefore throws into the catch blocks and is reported
                        // instead of the connection-type notice below.
                        await IsValidAPIKeyByExchange().ConfigureAwait(false);

                        ProgramCore.Notifier.PublishToast(
                            AppNotification.ExchangeInvalidExchangeConnectionType
                        );
                        ProgramCore.LogManager.Logging(
                            AppNotification.ExchangeInvalidExchangeConnectionType
                        );

                        return new CredentialValidationResult(
                            ExchangeCredentialValidationStatus.APIKeyInvalid,
                            AppNotification.ExchangeInvalidExchangeConnectionType
                        );
                    }

                    // The Braroro verdict is returned as is, without any exchange check.
                    return braroroValidation.Value;
                }

                // Marked validated only after the Braroro check returned no result; the exchange
                // check below still runs on every call.
                Owner.Settings.IsValidated = true;
            }

            await IsValidAPIKeyByExchange().ConfigureAwait(false);

            return new CredentialValidationResult(
                ExchangeCredentialValidationStatus.Valid,
                null
            );
        }
        catch (DefaultRestException e)
        {
            // Exchange errors, including the synthetic 10003 error from IsValidAPIKeyByExchange,
            // are mapped by the REST-specific handler.
            return ProcessRestConnectionException(e);
        }
        catch (HttpRequestException e)
        {
            // Transport failures and cancellations or timeouts share one handler, which also
            // receives the exchange proxy.
            return ISecureConnection.ProcessConnectionException(e, Exchange.Proxy);
        }
        catch (TaskCanceledException e)
        {
            return ISecureConnection.ProcessConnectionException(e, Exchange.Proxy);
        }
        catch (Exception e)
        {
            // Any other error is logged, and reported as Invalid with the exception message
            // attached.
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeServerTimeFailed,
                [Owner.Type, SymbolType, Owner.Settings.Title],
                e
            );
            return new CredentialValidationResult(
                ExchangeCredentialValidationStatus.Invalid,
                AppNotification.UnknownConnectionException,
                e.Message
            );
        }
    }

    /// <summary>
    /// Returns null whenever a needed query fails or yields no wallet, so a caller gets either
    /// every wallet the permissions call for or none.
    /// </summary>
    public async Task<List<BybitAccountWalletInfo>?> RequestAccountAsync(
        CancellationTokenSource? cancellationTokenSource
    )
    {
        try
        {
            // A unified account is covered by a single UNIFIED query. If that query yields
            // nothing, control falls through to the final return null.
            if (((BybitExchangeAccount)Owner.Account).AccountType == BybitExchangeAccountType.Unified)
            {
                var wallet = await RequestWalletBalanceAsync(
                        BybitAccountType.UNIFIED,
                        cancellationTokenSource
                    )
                    .ConfigureAwait(false);

                if (wallet != null)
                    return [wallet];
            }
            else
            {
                // The capacity is 2 because at most a spot and a contract wallet are added. If the
                // permissions are neither Spot, Futures nor All, this list is returned empty
                // rather than null.
                var accounts = new List<BybitAccountWalletInfo>(2);

                if (
                    Owner.Account.Permissions == TradingPermissionType.Spot
                    || Owner.Account.Permissions == TradingPermissionType.All
                )
                {
                    var walletSpot = await RequestWalletBalanceAsync(
                            BybitAccountType.SPOT,
                            cancellationTokenSource
                        )
                        .ConfigureAwait(false);

                    // A missing spot wallet discards the whole result, even if the contract query
                    // would have succeeded.
                    if (walletSpot != null)
                    {
                        // SymbolType records which market the wallet serves;
                        // RequestWalletBalanceAsync sets only AccountType.
                        walletSpot.SymbolType = SymbolType.Spot;
                        accounts.Add(walletSpot);
                    }
                    else
                        return null;
                }

                if (
                    Owner.Account.Permissions == TradingPermissionType.Futures
                    || Owner.Account.Permissions == TradingPermissionType.All
                )
                {
                    var walletInverse = await RequestWalletBalanceAsync(
                            BybitAccountType.CONTRACT,
                            cancellationTokenSource
                        )
                        .ConfigureAwait(false);

                    if (walletInverse != null)
                    {
                        walletInverse.SymbolType = SymbolType.Future;
                        accounts.Add(walletInverse);
                    }
                    else
                        return null;
                }

                return accounts;
            }
        }
        catch (DefaultRestException e)
        {
            // Location restrictions are handled by the converter first, and only errors it does
            // not claim are examined here.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, e))
            {
                // Code 10010 gets its own notification with a knowledge-base anchor, sets
                // IsUmatchedIp, and skips the generic ProcessException call below.
                if (e.ApiException?.Code == 10010)
                {
                    ProgramCore.Notifier.Publish(
                        AppNotification.ExchangeUnmatchedIP,
                        new NotificationSettings(Core.Enums.NotificationType.Both).WithKBAnchor(
                            "BybitExceptionUnmatchedIP"
                        ).WithExchange(ExchangeType.Bybit)
                    );

                    IsUmatchedIp = true;
                    return null;
                }

                e.ProcessException(ExchangeType, SymbolType, this);
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadAccountFailed,
                [Owner.Type, SymbolType, Owner.Settings.Title],
                e
            );
        }

        // This is reached after every handled exception, and for a unified account whose wallet
        // query returned nothing.
        return null;
    }

    /// <summary>
    /// Sends one signed wallet-balance query for the given account type. It returns the first
    /// wallet in the response list, or null when that list is empty.
    /// </summary>
    private async Task<BybitAccountWalletInfo?> RequestWalletBalanceAsync(
        BybitAccountType accountType,
        CancellationTokenSource? cancellationTokenSource
    )
    {
        // When no token source is given, CancellationToken.None is passed, so the caller cannot
        // cancel the request.
        var httpResponse = await RestService
            .SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitAccountWalletInfo>>>(
                "/v5/account/wallet-balance", HttpMethod.Get, SyncDateTime, 45000,
                cancellationTokenSource?.Token ?? CancellationToken.None,
                // Signed GETs sign the query they are given; one written into the path went unsigned.
                new Dictionary<string, object?> { ["accountType"] = accountType.ToString() }
            )
            .ConfigureAwait(false);

        var item = httpResponse.Result.List.FirstOrDefault();

        if (item == null)
            return null;

        // The requested type is written onto the wallet, so every returned item carries the
        // account type that produced it.
        item.AccountType = accountType;

        return item;
    }
}
