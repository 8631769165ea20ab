/*
 * Moves price-level configuration between this device and the cloud config service.
 * TryUploadPriceLevelSnapshotAsync snapshots the pending sync journal, rejects it when it exceeds
 * the user's signal limit, and marks the entries. It then either flushes pending levels or uploads
 * the snapshot under a timeout. FetchSectionAsync reads a section page by page through a retry
 * pipeline and returns null on cancellation, error or session change. The upload and fetch paths
 * recheck IsCurrentSession against the captured generation and account after each await, so work
 * from a superseded session is dropped.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using TradeApp.Core;
using TradeApp.Core.Logger;
using TradeApp.Core.Net;
using System.Text.Json;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
    /// <summary>
    /// Returns false when the session is stale, the limit is exceeded or the journal is
    /// unavailable. It returns true when there is nothing to send; otherwise the result comes from
    /// the flush or the upload.
    /// </summary>
    private async Task<bool> TryUploadPriceLevelSnapshotAsync(SnapshotUpload upload)
    {
        if (!IsCurrentSession(upload.Generation, upload.Account))
            return false;

        var section = upload.Sections;
        List<BraroroPriceLevelConfig>? payload = null;

        if (section.HasFlag(BraroroCloudConfigSectionType.LEVELS))
        {
            // With device sync off, the levels section counts as done and the journal is not
            // touched.
            if (!IsDeviceSyncEnabled)
                return true;

            var pendingUpload = await GetSyncJournalAsync(upload.Account, upload.Generation).ConfigureAwait(false);
            if (pendingUpload == null || !IsCurrentSession(upload.Generation, upload.Account))
                return false;

            var limits = await _LK.UserLimits.GetForValidationAsync().ConfigureAwait(false);
            if (!IsCurrentSession(upload.Generation, upload.Account))
                return false;

            // When marking fails, the loop takes a fresh snapshot and tries again; each pass first
            // rechecks the session and the sync flag.
            while (true)
            {
                if (!IsCurrentSession(upload.Generation, upload.Account) || !IsDeviceSyncEnabled)
                    return false;

                var snapshot = await pendingUpload.SnapshotForUploadAsync().ConfigureAwait(false);
                // Deleted entries and levels whose Id is Guid.Empty are left out; candidates is
                // kept so that exactly the sent entries get marked.
                var candidates = snapshot.Where(x => !x.Deleted && x.Level.Id != Guid.Empty).ToArray();
                payload = candidates.Select(static x => x.Level).ToList();

                // In merge mode an empty snapshot has nothing to flush, so it succeeds early;
                // without merge, an empty list still goes on to upload.
                if (payload.Count == 0 && upload.MergeLevels)
                    return true;

                // A negative SignalLimit means no limit. For example, with limit 50 and 51 levels
                // the upload is rejected, storing usage 51 and limit 50.
                if (limits.SignalLimit >= 0 && payload.Count > limits.SignalLimit)
                {
                    // The limit state is written under the gate, with the session rechecked
                    // inside, so a newer session's state is not overwritten.
                    using (_synchronizationGate.EnterScope())
                    {
                        if (!IsCurrentSession(upload.Generation, upload.Account))
                            return false;

                        _levelLimitScope = upload.Account;
                        _levelUsage = payload.Count;
                        _levelLimit = limits.SignalLimit;
                        IsInitializationRejected = true;
                    }

                    SetSynchronizationError(LevelLimitError);
                    return false;
                }

                if (!await pendingUpload.TryMarkForUploadAsync(candidates).ConfigureAwait(false))
                    continue;
                break;
            }
        }

        // payload is non-null only when the LEVELS flag was set and the loop ended by marking;
        // other sections fall through to true.
        if (payload != null)
        {
            if (upload.MergeLevels)
                return await FlushPendingLevelsCoreAsync(upload.Generation, upload.Account, true).ConfigureAwait(false);

            // Linking to the periodic sync token lets stopping sync abort the upload, and
            // CancelAfter bounds it by UploadTimeout.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_periodicSyncCancellation.Token);
            linked.CancelAfter(UploadTimeout);
            return await UploadCloudConfigSnapshotOfTypeAsync(payload, upload, linked).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Takes ownership of cts and disposes it whether the sync completes or throws, so callers must
    /// not use it afterwards.
    /// </summary>
    private async Task SyncServerTimeAndDisposeAsync(CancellationTokenSource cts)
    {
        try
        {
            await SyncServerTimeAsync(cts).ConfigureAwait(false);
        }
        finally
        {
            cts.Dispose();
        }
    }

    public async Task<bool> SetDeviceLevelSyncEnabledAsync(bool enabled)
    {
        var preferenceKey = DeviceLevelSyncPreferenceKey;
        StopPeriodicSync(false);
        // The preference update is called with false for both flags whatever enabled is; if it
        // fails, an error is shown and the method stops.
        if (!ProgramCore.ConfigManager.UpdateDeviceLevelSyncPreference(preferenceKey, false, false)) { SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]); return false; }
        // A value of -1 means no enable is in progress; otherwise it holds the generation doing
        // the enabling.
        _levelSyncEnablingGeneration = enabled ? _operationGeneration : -1;
        ProgramCore.ConfigManager.General.UpdateLevelSyncState();
        if (!enabled) return true;
        using var cts = new CancellationTokenSource(InitializationTimeout);
        var generation = _operationGeneration;
        var account = CurrentNetworkScope();
        // Success needs initialization to succeed, the same session to still be current, and
        // UseCloudSync to still be on.
        try { return await InitializeAsync(cts).ConfigureAwait(false) && IsCurrentSession(generation, account) && ProgramCore.ConfigManager.General.UseCloudSync; }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex); if (IsCurrentSession(generation, account)) SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]); return false; }
        finally { if (IsCurrentSession(generation, account)) { _levelSyncEnablingGeneration = -1; ProgramCore.ConfigManager.General.UpdateLevelSyncState(); } }
    }

    /// <summary>
    /// Replaces any existing timer under the lock so only one periodic timer is held, then returns
    /// the server time sync result.
    /// </summary>
    public async Task<bool> StartPeriodicTimerAsync(CancellationTokenSource? cancellationToken = null)
    {
        lock (_periodicSyncGate)
        {
            _periodicSyncTimer?.Dispose();
            _periodicSyncTimer = new Timer(OnLevelsRefreshTimer, null, SynchronizationInterval, SynchronizationInterval);
        }
        return await SyncServerTimeAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SectionSnapshot<T>?> FetchSectionAsync<T>(
        BraroroCloudConfigSectionType section,
        CancellationTokenSource cancellationToken)
    {
        var result = new List<T>();
        // Captured before any request and returned in the snapshot, so callers can tell whether
        // levels changed while the fetch ran.
        var revisionBefore = LevelsRevision;
        var generation = _operationGeneration;
        var account = CurrentNetworkScope();
        // Keys are read once so that every page uses the same credentials.
        var apiKey = ApiKey;
        var secretKey = SecretKey;

        try
        {
            var client = GetApiClient();
            var currentPage = 1;
            var pagesTotal = 1;
            BraroroCloudConfigResponse<T>? previousPage = null;

            // pagesTotal starts at 1 and is taken from each response; for example, if the first
            // page reports 3, the loop requests pages 1 to 3.
            while (currentPage <= pagesTotal)
            {
                if (!IsCurrentSession(generation, account))
                    return null;

                var queryParamsStr = $"section={section}&page={currentPage}";
                var requestedPage = currentPage;
                var requestId = Guid.NewGuid();
                var page = new SectionPageRequest<T>
                {
                    queryParamsStr = queryParamsStr,
                    requestId = requestId,
                    currentPage = requestedPage,
                    context = new SectionFetchContext<T> { apiKey = apiKey, secretKey = secretKey, braroroCloudConfig = this, generation = generation, account = account, client = client }
                };

                var response = await PollyPolicies.CloudConfigReadPipeline.ExecuteAsync(page.FetchPageAsync, cancellationToken.Token).ConfigureAwait(false);

                if (response == null)
                    return null;

                ProgramCore.LogManager.Logging(
                    AppNotification.CloudSnapshotDiagnostic,
                    new object[]
                    {
                        section,
                        response.Page,
                        response.PagesTotal,
                        response.SectionVersion,
                        LevelsVersion,
                        response.Data?.Length ?? 0,
                        "page-received"
                    },
                    null);

                // The page number must match the request, and from the second page on, the version
                // and page count must equal the previous page's. A mismatch throws, and the catch
                // below turns it into null.
                if (response.Page != requestedPage ||
                    previousPage != null &&
                    (response.SectionVersion != previousPage.SectionVersion || response.PagesTotal != pagesTotal))
                {
                    throw new InvalidOperationException($"Cloud config section {section} changed during pagination");
                }

                // Null data or any null element is rejected as malformed.
                if (response.Data == null || Array.Exists(response.Data, static x => x == null))
                    throw new FormatException($"Cloud config section {section} contains null data");

                result.AddRange(response.Data);
                previousPage = response;
                pagesTotal = response.PagesTotal;
                currentPage++;
            }

            if (!IsCurrentSession(generation, account))
                return null;

            // The version comes from the last page read, and revisionBefore is taken from the
            // start of the fetch.
            return new SectionSnapshot<T>(result, previousPage?.SectionVersion, revisionBefore);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation from this token is logged as a timeout; other cancellations reach
            // the general handler.
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, new TimeoutException($"Cloud config section {section} pull timed out"));
            return null;
        }
        catch (Exception ex)
        {
            // All other failures, including the consistency checks above, are logged and yield
            // null.
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
            return null;
        }
    }
}
