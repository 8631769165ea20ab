/*
 * Queries the Braroro risk-management settings endpoint and applies or lifts a trading block on a
 * user connection. LoadRMSBlockAsync reads the settings and, when the first entry has a block
 * time, passes the matching connection to BlockTrading, which records the block on the account and
 * publishes an RMSBlocked notification. ReleaseTrading reverses this: it clears the DisabledByRMS
 * flag and the block time, asks the connection to reconnect and publishes RMSBlockRemoved. The
 * class keeps no state of its own; the block lives on the connection's account.
 */
using System.Linq;
using SpanJson;
using System.Net.Http.Json;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.UserNotifications;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.RMS;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Braroro;

/// <summary>
/// Braroro serve HTTP methods.
/// </summary>
internal static class BraroroRMS
{
    /// <summary>
    /// Fetches the risk-control settings and, if the first entry carries a block time, blocks the
    /// authorized user's Braroro connection. Returns false on a null response or any exception,
    /// true otherwise, even for a non-success status.
    /// </summary>
    public static async Task<bool> LoadRMSBlockAsync(BraroroMultiEndpointApiClient client,
        string servicePublicKey,
        string serviceSecretKey,
        CancellationTokenSource cancellationToken)
    {
        // Records whether the client was created here, so the finally block disposes only that
        // client and leaves a caller's client open.
        var ownsClient = false;
        try
        {
            if (client is null)
            {
                ownsClient = true;
                client = new BraroroMultiEndpointApiClient(null, null, false);
            }

            // A GET with an empty query and no body, signed with the service keys using signature
            // version V1.
            using var response = await client.SendSignedAsync(
                "/v1/rms/settings/",
                string.Empty,
                servicePublicKey,
                serviceSecretKey,
                HttpMethod.Get,
                null,
                false,
                BraroroSignatureVersion.V1,
                cancellationToken.Token).ConfigureAwait(false);
            
            if (response is null) return false;

            if (response.IsSuccessStatusCode)
            {
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken.Token).ConfigureAwait(false);
                // The body is parsed by SpanJson as a UTF-8 array of settings; a malformed body
                // throws and ends in the catch, returning false.
                var result = JsonSerializer.Generic.Utf8.Deserialize<RMSSettingsResponse[]>(bytes);

                if (result.Length > 0)
                {
                    if (result[0].BlockedUntil != null)
                    {
                        // The first Braroro connection whose key belongs to the authorized user is
                        // blocked; with none, the block is skipped but the call still returns
                        // true.
                        var conn = TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro].UserConnections.FirstOrDefault(x => x.IsBraroro && x.Settings.IsKeyBelongsToAuthUser == KeyBelongsToAuthUserEnum.IsBelongs);
                        if (conn != null)
                        {
                            BlockTrading(conn, result[0].BlockedUntil!.Value);
                        }
                    }
                }
            }

            return true;
        }
        catch (Exception exc)
        {
            // Cancellation also lands here, so a cancelled request is logged and reported as
            // false.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeRMSException, exc);
            return false;
        }
        finally
        {
            if (ownsClient)
                client?.Dispose();
        }
    }

    public static void BlockTrading(IExchangeUserConnection conn, DateTime blockedUntil)
    {
        conn.Account.RMSBlockTrading(blockedUntil);

        var setup = new NotificationSettings(NotificationType.Both)
            .WithExchange(conn.Type);

        // Without RMSBlockedStr text the notification carries no arguments; otherwise that text is
        // its only argument.
        if (string.IsNullOrEmpty(conn.Account.RMSBlockedStr))
            ProgramCore.Notifier.Publish(AppNotification.RMSBlocked, setup);
        else
            ProgramCore.Notifier.Publish(AppNotification.RMSBlocked, setup, [conn.Account.RMSBlockedStr]);
    }


    public static void ReleaseTrading(IExchangeUserConnection conn)
    {
        // Clearing with &= ~ removes only the DisabledByRMS bit; flags A|DisabledByRMS become A.
        conn.Account.Permissions &= ~TradingPermissionType.DisabledByRMS;
        conn.Account.RMSBlockedUntil = null!;
        conn.ReconnectAsync().ConfigureAwait(false);

        var setup = new NotificationSettings(NotificationType.Both)
            .WithExchange(conn.Type);
        ProgramCore.Notifier.Publish(AppNotification.RMSBlockRemoved, setup);
    }
}
