/*
 * Initializes cloud synchronization of price levels for the current account scope. It fetches the
 * server settings and records the device preference. It then either turns sync off, or starts the
 * periodic timer, captures or uploads local levels and loads the server snapshot. After each
 * await, the starting operation generation and network scope are compared with the current ones,
 * so a superseded run returns false. The finally block logs the stage reached and, if the run is
 * still current but failed, disables silent sync, stops periodic sync and keeps or sets an error
 * message.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
    /// <summary>
    /// Returns true when sync is set up or deliberately left off, and false for a stale session,
    /// cancellation of the linked token or any failed step; exceptions other than that cancellation
    /// are not caught here.
    /// </summary>
    public async Task<bool> InitializeAsync(CancellationTokenSource cancellationToken)
    {
        // Captured once so every later IsCurrentSession check compares against the session that
        // started this run.
        var startGeneration = _operationGeneration;
        var startAccount = CurrentNetworkScope();
        var deviceLevelSyncPreferenceKey = DeviceLevelSyncPreferenceKey;
        // Linked so that either the caller or a stop of periodic sync cancels every awaited step
        // below.
        using var internalToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Token, _periodicSyncCancellation.Token);

        var completedUpload = GetReadyBootstrapGate();
        var initialized = false;
        // Updated before each step so the finish log shows where a failed run stopped.
        var stage = "settings";
        var startTimestamp = Stopwatch.GetTimestamp();
        // Reset so the finish log reports a rejection from this run only.
        IsInitializationRejected = false;
        ProgramCore.LogManager.Logging(AppNotification.CloudSyncStageDiagnostic,
            new object[]
            {
                startGeneration, "initialize-start",
                $"requested={IsLevelSyncRequested}; levelsEnabled={AreLevelsEnabled}"
            }, null);

        try
        {
            var client = GetApiClient();
            var settings = await GetSettingsAsync(client, internalToken, nameof(InitializeAsync)).ConfigureAwait(false);
            // Null means the request failed, was rejected, was cancelled or was superseded;
            // GetSettingsAsync has already logged or reported it.
            if (settings is null || !IsCurrentSession(startGeneration, startAccount)) return false;

            var token = internalToken.Token;
            token.ThrowIfCancellationRequested();

            if (!AreLevelsEnabled || !IsLevelSyncRequested)
            {
                // Counts as a successful initialization, so the finally block sets no error here.
                stage = "disabled-by-settings-or-device";
                ProgramCore.ConfigManager.General.UpdateSilentCloudSync(false);
                StopPeriodicSync(false);
                ApplyLevelsSnapshot();
                initialized = true;
                return true;
            }

            stage = "clock";
            if (!await StartPeriodicTimerAsync(internalToken).ConfigureAwait(false)) return false;

            // Local levels are captured when this generation is the one enabling level sync, or
            // when the server has no levels version yet; for example, a null server version gives
            // capture true, which later leads to the "upload-initial-snapshot" stage.
            var captureLocalLevels = _levelSyncEnablingGeneration == startGeneration || settings.Levels?.Version is null;
            stage = "capture-local-levels";
            if (captureLocalLevels &&
                (await GetSyncJournalAsync(startAccount, startGeneration).ConfigureAwait(false)) is null)
                return false;
            if (!IsCurrentSession(startGeneration, startAccount)) return false;

            // Marks this generation as running; the finally block resets it to -1 only while the
            // session is still current.
            _runtimeGeneration = startGeneration;
            var uploadSections = BraroroCloudConfigSectionType.None;
            var loadSections = BraroroCloudConfigSectionType.None;
            if (settings.Enabled)
            {
                if (settings.Levels is { Enabled: true })
                {
                    loadSections |= BraroroCloudConfigSectionType.LEVELS;
                    if (captureLocalLevels)
                        uploadSections |= BraroroCloudConfigSectionType.LEVELS;
                }

                var hasServerLevels = settings.Levels?.Version is not null;
                stage = hasServerLevels ? "merge-local-levels" : "upload-initial-snapshot";
                if (uploadSections != BraroroCloudConfigSectionType.None &&
                    !await CreatePriceLevelUploadTask(uploadSections, startGeneration, startAccount,
                        completedUpload, nameof(InitializeAsync), hasServerLevels).ConfigureAwait(false))
                    return false;

                if (loadSections != BraroroCloudConfigSectionType.None)
                {
                    stage = "load-initial-snapshot";
                    // After local levels are merged onto existing server levels, the built upload
                    // is reused as the snapshot; otherwise a full sync is awaited.
                    var snapshot = uploadSections != BraroroCloudConfigSectionType.None && hasServerLevels
                        ? CreateLevelsUpload(out _)
                        : null;
                    snapshot ??= await FullSyncWaitedAsync(loadSections, nameof(InitializeAsync))
                        .ConfigureAwait(false);
                    // A snapshot without its Levels part counts as failure when levels were
                    // requested.
                    if (snapshot is null ||
                        loadSections.HasFlag(BraroroCloudConfigSectionType.LEVELS) && snapshot.Levels is null)
                        return false;
                }
            }

            token = internalToken.Token;
            // Throws OperationCanceledException, which the catch below turns into false.
            token.ThrowIfCancellationRequested();
            if (!IsCurrentSession(startGeneration, startAccount)) return false;

            stage = "apply-snapshot-and-save-preference";
            ApplyLevelsSnapshot();
            // The preference is saved as enabled only by the run that enabled level sync; if
            // saving fails, the localized error set here is kept by the finally block.
            if (_levelSyncEnablingGeneration == startGeneration &&
                !ProgramCore.ConfigManager.UpdateDeviceLevelSyncPreference(deviceLevelSyncPreferenceKey, true, false))
            {
                SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
                return false;
            }

            SetSynchronizationError(null);
            ProgramCore.ConfigManager.General.UpdateSilentCloudSync(settings.Enabled);
            initialized = true;
            if (loadSections.HasFlag(BraroroCloudConfigSectionType.LEVELS))
                _ = FlushPendingLevelsAsync();
            return true;
        }
        catch (OperationCanceledException) when (internalToken.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            ProgramCore.LogManager.Logging(AppNotification.CloudSyncStageDiagnostic,
                new object[]
                {
                    startGeneration, "initialize-finish",
                    $"initialized={initialized}; stage={stage}; current={IsCurrentSession(startGeneration, startAccount)}; cancelled={internalToken.IsCancellationRequested}; rejected={IsInitializationRejected}; version={LevelsVersion}; elapsedMs={Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds:F0}"
                }, null);
            // Cleanup runs only for a current session, so a superseded run cannot stop sync or
            // overwrite the error of a newer one.
            if (IsCurrentSession(startGeneration, startAccount))
            {
                _runtimeGeneration = -1;
                if (!initialized)
                {
                    // Keeps an error already set by a failing step, otherwise falls back to the
                    // generic localized message.
                    var error = SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"];
                    ProgramCore.ConfigManager.General.UpdateSilentCloudSync(false);
                    StopPeriodicSync(false);
                    SetSynchronizationError(error);
                }
            }
        }
    }

    /// <summary>
    /// Loads the account's journal, then requests the settings. A settings object is returned only
    /// after the device preference and AreLevelsEnabled have been updated; every other path returns
    /// null.
    /// </summary>
    private async Task<BraroroCloudConfigSettingsResponse?> GetSettingsAsync(
        BraroroMultiEndpointApiClient client,
        CancellationTokenSource cancellationToken,
        string caller)
    {
        var generation = _operationGeneration;
        var account = CurrentNetworkScope();
        using var internalToken = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken.Token,
            _periodicSyncCancellation.Token);
        var deviceLevelSyncPreferenceKey = DeviceLevelSyncPreferenceKey;

        try
        {
            // Runs on the thread pool before the request; its result is not used here.
            await Task.Run(() => GetJournal(account), internalToken.Token).ConfigureAwait(false);
            if (!IsCurrentSession(generation, account)) return null;

            using var response = await SendRequestAsync(
                client,
                "/v1/terminal/cloud_config/settings/",
                null,
                ApiKey,
                SecretKey,
                HttpMethod.Get,
                null,
                false,
                BraroroSignatureVersion.V2,
                internalToken.Token,
                null,
                1,
                nameof(GetSettingsAsync)).ConfigureAwait(false);

            if (response?.IsSuccessStatusCode == true)
            {
                var settings = JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigSettingsResponse>(
                    await response.Content.ReadAsByteArrayAsync(internalToken.Token).ConfigureAwait(false));
                ProgramCore.LogManager.Logging(AppNotification.CloudSyncStageDiagnostic,
                    new object[]
                    {
                        generation, "settings-loaded",
                        $"caller={caller}; enabled={settings.Enabled}; levelsEnabled={settings.Levels?.Enabled}; version={settings.Levels?.Version}"
                    }, null);
                if (!IsCurrentSession(generation, account))
                    return null;
                // Levels count as enabled only when both flags are true; for example, Enabled true
                // with Levels null gives false.
                var levelsEnabled = settings.Enabled && settings.Levels is { Enabled: true };
                // If storing the preference fails or the session changed meanwhile, null is
                // returned and AreLevelsEnabled keeps its old value.
                if (!ProgramCore.ConfigManager.UpdateDeviceLevelSyncPreference(deviceLevelSyncPreferenceKey, false, levelsEnabled) ||
                    !IsCurrentSession(generation, account))
                    return null;
                AreLevelsEnabled = levelsEnabled;
                // Records which account scope the loaded settings belong to.
                _settingsScope = account;
                ProgramCore.ConfigManager.General.UpdateLevelSyncState();
                return settings;
            }

            // Only 400 and 403 responses are reported with their body; other failures fall through
            // to return null.
            if (response?.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
                ReportFailedResponse(response,
                    await response.Content.ReadAsByteArrayAsync(internalToken.Token).ConfigureAwait(false),
                    generation, account, false);
        }
        catch (OperationCanceledException) when (internalToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Other exceptions are logged and the method still returns null.
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
        }

        return null;
    }
}
