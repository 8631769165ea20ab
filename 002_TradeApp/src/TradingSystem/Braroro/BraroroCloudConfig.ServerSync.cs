/*
 * Keeps cloud-stored price levels and their settings in step with the server for the current
 * account. SyncServerTimeAsync estimates the server clock offset from one timed request, and
 * SynchronizeLevelsAsync builds on it: it reads settings, syncs time if needed, uploads local
 * levels when the server has none, runs a full sync, then flushes pending changes.
 * UpdateSettingsAsync posts the enabled and levels flags, and
 * TryReplaceSettingsWithValidationAsync checks a level change against user limits before it is
 * allowed. Most methods capture _operationGeneration and CurrentNetworkScope() before awaiting and
 * check IsCurrentSession afterwards, so results from a superseded attempt or another account are
 * discarded.
 */
using SpanJson;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
    /// <summary>
    /// Returns true only when a server time was read, the session is still current and the offset
    /// passed IsClockDifferenceAllowed; every other path returns false, including cancellation and
    /// exceptions.
    /// </summary>
    public async Task<bool> SyncServerTimeAsync(CancellationTokenSource cancellationToken)
    {
        // When level sync is not requested, no request is sent and _synchronizedOffset keeps its
        // previous value.
        if (!IsLevelSyncRequested)
            return false;

        var generation = _operationGeneration;
        var account = CurrentNetworkScope();
        // Linking the two tokens lets either the caller or a stop of periodic sync abort the
        // request; the linked source is disposed when the method exits.
        using var cancellationSource = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken.Token, _periodicSyncCancellation.Token);

        try
        {
            var api = GetApiClient();
            var requestStarted = DateTime.UtcNow;

            using var response = await SendRequestAsync(
                    api,
                    "/v1/terminal/cloud_config/time/",
                    null,
                    ApiKey,
                    SecretKey,
                    HttpMethod.Get,
                    null,
                    false,
                    BraroroSignatureVersion.V2,
                    cancellationSource.Token,
                    null,
                    1,
                    "SyncServerTimeAsync")
                .ConfigureAwait(false);

            var responseReceived = DateTime.UtcNow;

            if (response?.IsSuccessStatusCode ?? false)
            {
                var content = await response.Content.ReadAsByteArrayAsync(cancellationSource.Token)
                    .ConfigureAwait(false);
                var timeResponse = JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigTimeResponse>(content);

                var serverTime = DateTimeOffset.FromUnixTimeSeconds(timeResponse.Time).UtcDateTime;
                // The local moment is the round-trip midpoint: a request started at 10:00:00.000
                // and answered at 10:00:00.400 gives 10:00:00.200, so a server time of 10:00:05
                // yields an offset of 4.8 seconds. Server time comes in whole seconds, so the
                // offset can be off by up to one second.
                var localTime = requestStarted
                                + TimeSpan.FromTicks((responseReceived - requestStarted).Ticks / 2L);

                // The generation and account were captured before the await. If a newer sync
                // started or the account changed meanwhile, this result is dropped so it cannot
                // overwrite the newer state.
                if (!IsCurrentSession(generation, account))
                    return false;

                var offset = serverTime - localTime;
                var accepted = IsClockDifferenceAllowed(offset);

                ProgramCore.LogManager.Logging(
                    AppNotification.CloudClockDiagnostic,
                    new object[] { offset.TotalSeconds, accepted ? "accepted" : "rejected" },
                    null);

                // A rejected offset clears the stored value to null instead of keeping an older
                // one.
                _synchronizedOffset = accepted ? offset : null;

                if (!accepted)
                    SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);

                return accepted;
            }

            // Only 400 and 403 bodies go to ReportFailedResponse. Other failures, including a null
            // response, just return false.
            if (response != null && (int)response.StatusCode is 400 or 403)
            {
                var content = await response.Content.ReadAsByteArrayAsync(cancellationSource.Token)
                    .ConfigureAwait(false);
                ReportFailedResponse(response, content, generation, account, false);
            }

            return false;
        }
        catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
        {
            // Only cancellation from the linked tokens is silent; an OperationCanceledException
            // from elsewhere reaches the general handler below and is logged.
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
            return false;
        }
    }

    /// <summary>
    /// Returns true when device sync is off or levels are disabled; otherwise the result depends on
    /// the time sync, the upload, the full sync and finally FlushPendingLevelsAsync.
    /// </summary>
    public async Task<bool> SynchronizeLevelsAsync(
        CancellationTokenSource cancellationToken,
        string caller)
    {
        if (!IsDeviceSyncEnabled)
            return true;

        // The rejection flag is cleared at the start of every attempt.
        IsInitializationRejected = false;
        var generation = _operationGeneration;
        var account = CurrentNetworkScope();
        // The bootstrap gate is taken before any await so the upload below uses the gate that
        // belonged to this attempt.
        var completedUpload = GetReadyBootstrapGate();

        try
        {
            EnsureJournal();

            var api = GetApiClient();
            var settings = await GetSettingsAsync(api, cancellationToken, caller)
                .ConfigureAwait(false);

            if (!IsCurrentSession(generation, account))
                return false;

            if (settings == null)
                throw new InvalidOperationException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);

            // With levels disabled on the server or sync not requested, silent cloud sync is
            // switched off, periodic sync stops and the local snapshot is applied; this still
            // counts as success.
            if (!AreLevelsEnabled || !IsLevelSyncRequested)
            {
                ProgramCore.ConfigManager.General.UpdateSilentCloudSync(false);
                StopPeriodicSync(false);
                ApplyLevelsSnapshot();
                return true;
            }

            // Checked again after the awaited settings call; if device sync became disabled
            // meanwhile, the result is false rather than the early true above.
            if (!IsDeviceSyncEnabled)
                return false;

            // Time is synced only when not yet synced; on failure the message set by
            // SyncServerTimeAsync is used when present.
            if (!IsSynced && !await SyncServerTimeAsync(cancellationToken)
                    .ConfigureAwait(false))
                throw new InvalidOperationException(SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"]);

            // When the server has no levels section or no version for it, local levels are
            // uploaded first as the initial copy, and a failed upload aborts the sync.
            if (settings.Levels is not
                {
                    Version: not null
                }
                && !await CreatePriceLevelUploadTask(
                        BraroroCloudConfigSectionType.LEVELS,
                        generation,
                        account,
                        completedUpload,
                        caller,
                        false)
                    .ConfigureAwait(false))
            {
                throw new InvalidOperationException(SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"]);
            }

            var levels = await FullSyncWaitedAsync(
                    BraroroCloudConfigSectionType.LEVELS, "SynchronizeLevelsAsync")
                .ConfigureAwait(false);

            // A missing full-sync result or one without levels is treated as a failure and ends up
            // in the catch below.
            if (levels?.Levels == null)
                throw new InvalidOperationException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);

            ApplyLevelsSnapshot();
            SetSynchronizationError(null);

            return await FlushPendingLevelsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The error is recorded only for the current session, so a stale attempt cannot
            // overwrite the status of a newer one.
            if (IsCurrentSession(generation, account))
                SetSynchronizationError(ex.Message);

            return false;
        }
    }

    /// <summary>
    /// On success AreLevelsEnabled becomes true only when both flags are true. Cancellation is not
    /// singled out here and is logged like any other exception.
    /// </summary>
    public async Task<bool> UpdateSettingsAsync(
        BraroroCloudConfigSettingsRequest settings,
        CancellationTokenSource cancellationToken)
    {
        var generation = _operationGeneration;
        var account = CurrentNetworkScope();

        try
        {
            var api = GetApiClient();
            var body = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "enabled", settings.Enabled },
                { "levels", settings.Levels }
            };

            using var response = await SendRequestAsync(
                    api,
                    "/v1/terminal/cloud_config/settings/",
                    null,
                    ApiKey,
                    SecretKey,
                    HttpMethod.Post,
                    body,
                    false,
                    BraroroSignatureVersion.V2,
                    cancellationToken.Token,
                    null,
                    1,
                    "UpdateSettingsAsync")
                .ConfigureAwait(false);

            if (response?.IsSuccessStatusCode ?? false)
            {
                AreLevelsEnabled = settings.Enabled && settings.Levels;
                return true;
            }

            // As in SyncServerTimeAsync, only 400 and 403 bodies are reported; other failures
            // simply return false.
            if (response != null && (int)response.StatusCode is 400 or 403)
            {
                var content = await response.Content.ReadAsByteArrayAsync(cancellationToken.Token)
                    .ConfigureAwait(false);
                ReportFailedResponse(response, content, generation, account, false);
            }

            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the change may proceed. Returns false after setting a synchronization
    /// error, or after passing the exceeded limit to onLimitReached.
    /// </summary>
    public async Task<bool> TryReplaceSettingsWithValidationAsync(
        BraroroPriceLevelConfig? current,
        BraroroPriceLevelConfig updated,
        bool initializing,
        Action<int>? onLimitReached = null)
    {
        // Edits of existing levels skip validation unless the new version is a server alert; new
        // levels of any type are always checked.
        if (current is not null && updated.LevelType != BraroroPriceLevelType.SERVER_ALERT)
            return true;

        // Journal entries apply only to the account they were recorded against. A level with sync
        // disabled and not deleted is treated as new, so it counts fully against the limits.
        if (current is not null && string.Equals(
                _journalScope, CurrentNetworkScope(), StringComparison.Ordinal))
        {
            var journal = _journal?.Find(current.Id);

            if (journal is { IsSynchronizationDisabled: true, Deleted: false })
                current = null;
        }

        if (updated.LevelType == BraroroPriceLevelType.SERVER_ALERT)
        {
            // A server alert is refused when its exchange does not support server alerts.
            if (!IsSupportServerAlerts(ExchangeTypeUtility.FromCloudLK(updated.Exchange)))
            {
                SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
                return false;
            }
        }

        if (!AllowLevelSync(initializing))
        {
            SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
            return false;
        }

        // Moving from a server alert to an untracked level, or replacing a level that is already
        // tracked, adds nothing to the limits, so no remote check is needed.
        if (current?.LevelType == BraroroPriceLevelType.SERVER_ALERT
            && (!BraroroUserLimits.IsTracked(updated)
                || BraroroUserLimits.IsTracked(current)))
        {
            return true;
        }

        var generation = _operationGeneration;
        var account = CurrentNetworkScope();

        try
        {
            var remote = await _LK.UserLimits.GetForValidationAsync().ConfigureAwait(false);

            // Both the session and the sync permission are checked again after the remote fetch,
            // since either may have changed while waiting.
            if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing))
                return false;

            // A null result means no limit is exceeded and the change is accepted.
            var exceededLimit = IncludePendingCrossings(remote, updated.Id)
                .GetExceededLimit(current, updated);

            if (exceededLimit is not null)
                onLimitReached?.Invoke(exceededLimit.Value);
            else
                return true;
        }
        catch (Exception ex)
        {
            // Exceptions here are not logged; they only become the synchronization error, and only
            // for the current session.
            if (IsCurrentSession(generation, account))
                SetSynchronizationError(ex.Message);
        }

        return false;
    }
}
