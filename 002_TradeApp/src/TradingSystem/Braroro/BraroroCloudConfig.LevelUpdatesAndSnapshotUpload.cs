/*
 * Records price-level changes for a symbol in a per-scope sync journal. When level sync is
 * available and the session has not changed, it then pushes the pending entries to the cloud. A
 * separate path uploads a full levels snapshot through a retry pipeline. Both update methods
 * capture the operation generation and network scope before any await and check them again
 * afterwards. Work begun under an older session is therefore journaled as offline and not flushed.
 * Errors are always logged, but the synchronization error is set only when the scope is unchanged
 * since the call began.
 */
using System.Runtime.CompilerServices;
using Avalonia.Logging;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;


namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
    internal async Task SendLevelUpdateAsync(Symbol symbol, IPriceLevel level, BraroroCloudConfigAction action)
    {
        // Non-delete changes with a zero or negative price are ignored, while a delete is accepted
        // at any price.
        if (_disposed || TradingCore.IsDisposing || IsLoading || string.IsNullOrEmpty(ApiKey)
            || (action != BraroroCloudConfigAction.DELETE && level.Price <= 0m)) return;
        // These values are captured before the first await and passed to IsCurrentSession later,
        // to tell whether the session or scope changed while the call was suspended.
        int localEpoch = _operationGeneration;
        string attachmentScopeHash = CurrentNetworkScope();
        try
        {
            BraroroPriceLevelConfig historyConfig = new(level);
            bool queueSync = !CanSyncLevels;

            PriceLevelSyncJournal local = GetJournal(attachmentScopeHash);
            // DELETE-дельта передаётся при удалении, а также при замене серверного алерта обычным уровнем.
            BraroroPriceLevelConfig? synthesizedDelete =
                action == BraroroCloudConfigAction.DELETE ? historyConfig : null;
            // The previous type is read from the journal entry by level ID before RecordAsync
            // runs, so it reflects the state from before this change.
            if (action == BraroroCloudConfigAction.UPDATE
                && historyConfig.LevelType != BraroroPriceLevelType.SERVER_ALERT
                && local.Find(level.ID)?.Level.LevelType == BraroroPriceLevelType.SERVER_ALERT)
                synthesizedDelete = historyConfig;

            // The entry is marked offline when sync is unavailable or the session has already
            // moved on. For a delete while level sync is not requested, synchronization is
            // disabled with true; otherwise null is passed.
            Task<PriceLevelSyncJournalEntry> recordTask = local.RecordAsync(
                historyConfig,
                deleted: action == BraroroCloudConfigAction.DELETE,
                isOffline: queueSync || !IsCurrentSession(localEpoch, attachmentScopeHash),
                isNew: action == BraroroCloudConfigAction.CREATE,
                disableSynchronization: (action == BraroroCloudConfigAction.DELETE && !IsLevelSyncRequested) ? true : null,
                synthesizedDelete);
            RefreshLevelLimit();
            await recordTask.ConfigureAwait(false);

            // This is checked again after the await, because disposal can begin while the record
            // task runs.
            if (_disposed || TradingCore.IsDisposing)
                return;
            if (action == BraroroCloudConfigAction.DELETE)
            {
                // A deleted entry that stays local-only or has sync disabled triggers a database
                // save of the symbol's levels here.
                PriceLevelSyncJournalEntry? deleted = local.Find(level.ID);
                if (deleted != null && (deleted.IsLocalOnly || deleted.IsSynchronizationDisabled))
                    TradingCore.ExchangeStorage.SaveLevelsToDB(symbol);
            }
            if (_disposed || TradingCore.IsDisposing || !IsCurrentSession(localEpoch, attachmentScopeHash))
                return;

            // CanSyncLevels is read again after the await, so it may differ from the earlier
            // queueSync value.
            if (CanSyncLevels)
                await FlushPendingLevelsAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException) when (_disposed || TradingCore.IsDisposing)
        {
        }
        catch (Exception ex)
        {
            // The error is surfaced only while the scope captured at the start still matches, so a
            // failure from an earlier scope does not flag the current one.
            if (string.Equals(attachmentScopeHash, CurrentNetworkScope(), StringComparison.Ordinal))
                SetSynchronizationError(ex.Message);
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
        }
    }

    internal async Task SendLevelUpdatesAsync(
        Symbol symbol,
        IReadOnlyCollection<IPriceLevel> levels,
        BraroroCloudConfigAction action)
    {
        if (_disposed || TradingCore.IsDisposing || IsLoading || string.IsNullOrEmpty(ApiKey)) return;
        int localEpoch = _operationGeneration;
        string attachmentScopeHash = CurrentNetworkScope();
        try
        {
            // This applies the single-level price filter to each item. For example, levels priced
            // 10, 0 and 5 give two configs on UPDATE, while DELETE keeps all three.
            BraroroPriceLevelConfig[] historyConfigs = levels.Where(level => action == BraroroCloudConfigAction.DELETE || level.Price > 0m)
                                                            .Select(level => new BraroroPriceLevelConfig(level))
                                                            .ToArray();
            // Nothing is journaled or flushed when the filter leaves no configs.
            if (historyConfigs.Length == 0) return;
            bool queueSync = !CanSyncLevels;
            PriceLevelSyncJournal local = GetJournal(attachmentScopeHash);
            // The batch call passes no synthesized delete, so the SERVER_ALERT replacement handled
            // in the single-level path does not happen here.
            Task recordTask = local.RecordBatchAsync(
                historyConfigs,
                deleted: action == BraroroCloudConfigAction.DELETE,
                isOffline: queueSync || !IsCurrentSession(localEpoch, attachmentScopeHash),
                isNew: action == BraroroCloudConfigAction.CREATE,
                disableSynchronization: (action == BraroroCloudConfigAction.DELETE && !IsLevelSyncRequested) ? true : null);
            RefreshLevelLimit();
            await recordTask.ConfigureAwait(false);

            // The database is saved once if any deleted config ends up local-only or
            // sync-disabled.
            if (!_disposed && !TradingCore.IsDisposing
                && action == BraroroCloudConfigAction.DELETE
                && historyConfigs.Any(config => local.Find(config.Id) is { } deleted && (deleted.IsLocalOnly || deleted.IsSynchronizationDisabled)))
                TradingCore.ExchangeStorage.SaveLevelsToDB(symbol);
            if (_disposed || TradingCore.IsDisposing || !IsCurrentSession(localEpoch, attachmentScopeHash))
                return;

            if (CanSyncLevels)
                await FlushPendingLevelsAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException) when (_disposed || TradingCore.IsDisposing)
        {
        }
        catch (Exception ex)
        {
            if (string.Equals(attachmentScopeHash, CurrentNetworkScope(), StringComparison.Ordinal))
                SetSynchronizationError(ex.Message);
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
        }
    }

    /// <summary>
    /// A LEVELS section is added only when levels is non-null; a null list means there is nothing
    /// to send, and the method returns true.
    /// </summary>
    private async Task<bool> UploadCloudConfigSnapshotOfTypeAsync(List<BraroroPriceLevelConfig>? levels, SnapshotUpload upload, CancellationTokenSource cancellationToken)
    {
        // Generation and account come from the upload itself, so the later checks refer to the
        // session that queued it, not the current one.
        var localEpoch = upload.Generation;
        var attachmentScopeHash = upload.Account;
        string apiKey = ApiKey;
        string deviceId = CurrentNetworkScope();
        var requestedSections = new List<BraroroCloudConfigFullSyncSectionRequest>();
        if (levels != null)
        {
            requestedSections.Add(new BraroroCloudConfigFullSyncSectionRequest
            {
                Section = BraroroCloudConfigSectionType.LEVELS,
                Data = JsonSerializer.Generic.Utf16.Serialize(levels)
            });
        }

        if (requestedSections.Count == 0)
            return true;

        var queryParameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["configs"] = requestedSections
        };
        bool ensureLegacyFallback = false;
        // One request id is shared by every retry attempt of this upload.
        var requestId = Guid.NewGuid();
        // The boxes let TrySendSnapshotAsync update the attempt count and rejection flag across
        // retries, and this method reads them after the pipeline finishes.
        var attempt = new StrongBox<int>();
        var rejected = new StrongBox<bool>();
        ValueTask<bool> executeAsync(CancellationToken retryCancellationToken)
            => TrySendSnapshotAsync(localEpoch, attachmentScopeHash, levels, apiKey, SecretKey, queryParameters, requestId, attempt, rejected, retryCancellationToken);

        try
        {
            // The non-short-circuit & combines the flags, so a true pipeline result still yields
            // false when the snapshot was rejected.
            bool result = await PollyPolicies.CloudConfigRestFallbackPipeline.ExecuteAsync(executeAsync, cancellationToken.Token).ConfigureAwait(false) & !ensureLegacyFallback & !rejected.Value;
            if (!result && !ensureLegacyFallback)
                ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, new InvalidOperationException("Cloud config full snapshot push exhausted retries"));
            return result;
        }
        catch (OperationCanceledException) when (!IsCurrentSession(localEpoch, attachmentScopeHash) || (levels != null && !IsDeviceSyncEnabled))
        {
            // Cancellation after a session change, or while device sync is off for a levels
            // upload, returns false without logging. Because it is listed first, this filter takes
            // precedence over the timeout case.
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Any other cancellation requested through the passed source is logged as a timeout.
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, new TimeoutException("Cloud config snapshot push timed out"));
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
            return false;
        }
    }
}
