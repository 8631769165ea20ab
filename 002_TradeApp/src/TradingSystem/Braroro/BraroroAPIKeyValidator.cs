/*
 * Checks exchange credentials and an Aster referral wallet against the Braroro service by sending
 * signed POST requests through BraroroMultiEndpointApiClient. For key checks, the API key is first
 * screened by length using the exchange's storage entry. It is then RSA-encrypted with a public
 * key loaded from an asset, Base64-encoded, URL-escaped and sent as a query parameter. The HTTP
 * status decides the outcome: 404 means invalid, 200 is parsed for ownership, and any other status
 * goes to the catch path, which notifies, logs and reports no response. The referral check returns
 * a nullable bool instead.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.Validation;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Braroro
{
    internal static class BraroroAPIKeyValidator
    {
        internal static async Task<BraroroExchangeCredentialValidationResult> ValidateAsync(ExchangeType exchangeType,
            string apiKey, string servicePublicKey, string serviceSecretKey, HttpMessageHandler handler, CancellationTokenSource? cancellationToken)
        {
            // Keys of the wrong length are rejected here, before any encryption or network call is
            // made.
            if (!TradingCore.ExchangeStorage[exchangeType].IsValidAPIKeyByLength(apiKey))
                return new BraroroExchangeCredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, false);

            try
            {
                // Encrypt can throw AppException; the catch below turns it into a notification,
                // adding a KB anchor for two specific cases.
                var queryParameters = $"api_key={Uri.EscapeDataString(Encrypt(apiKey))}";

                using var apiClient = new BraroroMultiEndpointApiClient(handler);
                using var response = await apiClient.SendSignedAsync("/v2/terminal/validatekey", queryParameters,
                    servicePublicKey, serviceSecretKey, HttpMethod.Post, null, true, BraroroSignatureVersion.V1,
                    cancellationToken?.Token ?? CancellationToken.None).ConfigureAwait(false);

                // A null response from the client is reported as a toast and a log entry, then
                // returned as NoResponseReceived rather than APIKeyInvalid.
                if (response is null)
                {
                    ProgramCore.Notifier.PublishToast(AppNotification.AppAuthNoResponse);
                    ProgramCore.LogManager.Logging(AppNotification.AppAuthNoResponse);

                    return new BraroroExchangeCredentialValidationResult(ExchangeCredentialValidationStatus.NoResponseReceived, false);
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                    return new BraroroExchangeCredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, false);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var rawResult = await response.Content.ReadAsByteArrayAsync(cancellationToken?.Token ?? CancellationToken.None).ConfigureAwait(false);
                    var result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroExchangeCredentialValidationResponse>(rawResult);

                    // The status is Valid whenever the call returns 200; the second argument
                    // carries whether the service says the key belongs to the current user.
                    return new BraroroExchangeCredentialValidationResult(ExchangeCredentialValidationStatus.Valid, result!.IsBelongsToCurrentUser);
                }

                // Any status other than 200 or 404 is thrown so it takes the catch path, yielding
                // NoResponseReceived with the generic unknown-exception notification.
                throw new TaskCanceledException();
            }
            catch (Exception error)
            {
                var notification = AppNotification.AppAuthUnknownException;
                var settings = new NotificationSettings(NotificationType.Toast);
                // Only an AppException replaces the default notification; AppAuthCNGStopped and
                // AppAuthBrokenRuntime additionally get a KB anchor in the toast settings.
                if (error is AppException)
                {
                    var exception = error as AppException;
                    if (exception is not null)
                    {
                        notification = exception.Notification;
                        if (exception.Notification == AppNotification.AppAuthCNGStopped)
                            settings = settings.WithKBAnchor("KBCngStopped");
                        else if (exception.Notification == AppNotification.AppAuthBrokenRuntime)
                            settings = settings.WithKBAnchor("KBRuntimeBroken");
                    }
                }

                ProgramCore.Notifier.Publish(notification, settings);
                // The log entry always uses AppAuthUnknownException with the caught error,
                // whichever notification was published.
                ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException, error);

                return new BraroroExchangeCredentialValidationResult(ExchangeCredentialValidationStatus.NoResponseReceived, false);
            }
        }
        internal static async Task<bool?> ValidateAsterReferralAsync(string publicWallet, string servicePublicKey, string serviceSecretKey, HttpMessageHandler handler,
            CancellationTokenSource? cancellationToken)
        {
            var dict = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "wallet_address", publicWallet },
            };

            using var apiClient = new BraroroMultiEndpointApiClient(handler);
            using var response = await apiClient.SendSignedAsync("/v1/terminal/validateasterref", string.Empty,
                servicePublicKey, serviceSecretKey, HttpMethod.Post, dict, cancellationToken: cancellationToken?.Token ?? CancellationToken.None,
                signatureVersion: BraroroSignatureVersion.V1).ConfigureAwait(false);

            // Returns null when no response arrives, true for 200, and false for any other status.
            return response is not null ? response.StatusCode == HttpStatusCode.OK : null;
        }

        #region PRIVATE_METHODS
        /// <summary>
        /// Uses RSA with OAEP SHA-256 padding, so the plaintext must fit the key size: for example,
        /// a 2048-bit key allows at most 256 - 2*32 - 2 = 190 bytes.
        /// </summary>
        private static string Encrypt(string plainValue)
        {
            using var rsa = RSA.Create();
            var braroroPublicKey = CryptoProvider.ImportFromAsset("BraroroPublicKey");
            var plainBytes = Encoding.UTF8.GetBytes(plainValue);

            // Import failures become AppException: FileNotFoundException maps to
            // AppAuthBrokenRuntime and anything else maps to AppAuthCNGStopped, which
            // ValidateAsync uses to pick KB anchors.
            try { rsa.ImportFromPem(Encoding.UTF8.GetString(braroroPublicKey).ToCharArray()); }
            catch (FileNotFoundException exc) { throw new AppException(AppNotification.AppAuthBrokenRuntime, exc); }
            catch (Exception exc) { throw new AppException(AppNotification.AppAuthCNGStopped, exc); }

            var encrypted = rsa.Encrypt(plainBytes, RSAEncryptionPadding.OaepSHA256);

            return Convert.ToBase64String(encrypted);
        }
        #endregion
    }
}
