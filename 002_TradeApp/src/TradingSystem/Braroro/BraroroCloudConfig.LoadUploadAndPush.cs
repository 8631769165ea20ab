/*
 * Keeps cloud-stored price levels in step with the server: it builds an account's sync journal
 * from local levels, finishes pending full-sync loads and snapshot uploads, and turns a single
 * level into a server-pushed alert. Results are handed to waiters through task completion sources,
 * and they are set while holding _synchronizationGate. Each operation first captures the operation
 * generation and account, then checks them again after every await, so work from an outdated
 * session returns false or null instead of applying.
 */
using Avalonia.Controls;
using Avalonia.Media;
using QRCoder;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using System.Runtime.CompilerServices;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

namespace TradeApp.TradingSystem.Braroro;

sealed partial class BraroroCloudConfig
{
    /// <summary>
    /// Loads the journal on a thread-pool thread, then keeps trying to record the local levels that
    /// are not server alerts until TryRecordMissingAsync succeeds. It returns null if the session
    /// changes before or after that success.
    /// </summary>
    private async Task<PriceLevelSyncJournal> GetSyncJournalAsync(string account, int generation)
    {
        var task = Task.Run(() => GetJournal(account)).ConfigureAwait(false);

        var syncJournal = await task;

        while (IsCurrentSession(generation, account))
        {
            // The revision is read before the levels are collected, so each attempt is tied to the
            // journal state it started from. When an attempt returns false, the next pass reads a
            // fresh revision.
            var revision = syncJournal.Revision;
            var missingLevels = CollectLocalLevels()
                .Where(static level => level.LevelType != BraroroPriceLevelType.SERVER_ALERT)
                .ToArray();

            if (await syncJournal.TryRecordMissingAsync(missingLevels, revision).ConfigureAwait(false))
                return IsCurrentSession(generation, account) ? syncJournal : null;
        }

        return null;
    }

    private async Task RunFullSyncLoadAsync(SnapshotLoad load, string caller)
    {
        try
        {
            var result = await WaitRemoteDataArrivedAsync(load, caller).ConfigureAwait(false);

            lock (_synchronizationGate)
            {
                // The pending slot is cleared only if it still holds this load, so a newer load
                // stored in the meantime is kept.
                if (ReferenceEquals(_pendingFullSyncLoad, load))
                    _pendingFullSyncLoad = null;

                load.SnapshotLoadedTask.TrySetResult(result);
            }
        }
        catch (Exception ex)
        {
            lock (_synchronizationGate)
            {
                if (ReferenceEquals(_pendingFullSyncLoad, load))
                    _pendingFullSyncLoad = null;

                load.SnapshotLoadedTask.TrySetException(ex);
            }
        }
    }

    /// <summary>
    /// TrySet calls complete the upload's task once with either the result or the exception, and
    /// they do not throw if the task was already completed.
    /// </summary>
    private async Task RunUploadAsync(SnapshotUpload upload, string caller)
    {
        try
        {
            var result = await TryUploadPriceLevelSnapshotAsync(upload).ConfigureAwait(false);

            lock (_synchronizationGate)
                upload.SnapshotUploadedTask.TrySetResult(result);
        }
        catch (Exception ex)
        {
            lock (_synchronizationGate)
                upload.SnapshotUploadedTask.TrySetException(ex);
        }
    }

    public async Task<bool> EnableLevelPushAsync(PriceLevel level, Action<int> onLimitReached)
    {
        if (!CanSyncLevels || string.IsNullOrEmpty(ApiKey))
            return false;

        // These values are captured before any await so later checks can detect a session change
        // and skip applying or reporting.
        var generation = _operationGeneration;
        var account = CurrentNetworkScope();
        var syncJournal = GetJournal(account);
        var cancellationToken = _periodicSyncCancellation.Token;
        PriceLevelSyncJournalEntry entry = null;
        var confirmed = false;

        try
        {
            var previousLevel = new BraroroPriceLevelConfig(level);
            var serverLevel = new BraroroPriceLevelConfig(level.WithType(PriceLevelType.ServerAlert));
            serverLevel.Triggered = level.IsActivated;

            // The fourth argument is true when the current upload has no level with this ID,
            // including when the upload or its list is null.
            var recordTask = syncJournal.RecordAsync(
                serverLevel,
                false,
                false,
                CreateLevelsUpload(out _)?.Levels?.Any(config => config.Id == level.ID) != true,
                false,
                previousLevel);

            // Before awaiting, the entry is taken from the journal only if it holds this exact
            // serverLevel. That way the finally block can still reject it if the await throws.
            var recorded = syncJournal.Find(level.ID);
            entry = ReferenceEquals(recorded?.Level, serverLevel) ? recorded : null;

            entry = await recordTask.ConfigureAwait(false);

            if (!IsCurrentSession(generation, account) || !CanSyncLevels)
                return false;

            // If the flush takes longer than FlushTimeout or the periodic-sync token is cancelled,
            // it throws into the catch block, which still checks whether the level was confirmed.
            await FlushPendingLevelsAsync().WaitAsync(FlushTimeout, cancellationToken).ConfigureAwait(false);

            lock (_synchronizationGate)
            {
                var currentLevel = _fullSyncResult?.Levels?.Find(config => config.Id == level.ID);
                confirmed = IsCurrentSession(generation, account)
                    && syncJournal.Find(level.ID) == null
                    && entry != null
                    && PriceLevelSyncJournal.IsConfirmed(entry, currentLevel);
            }

            var existingLevel = CreateLevelsUpload(out _)?.Levels?.Find(config => config.Id == level.ID);
            if (!confirmed)
            {
                var limits = _LK.UserLimits.Limits;
                if (limits != null)
                {
                    // Pending crossings for this ID are added to the limits before the old and new
                    // configs are compared. The first exceeded limit value is passed to the
                    // callback.
                    var exceededLimit = IncludePendingCrossings(limits, level.ID).GetExceededLimit(existingLevel, serverLevel);
                    if (exceededLimit.HasValue)
                        onLimitReached?.Invoke(exceededLimit.Value);
                }
            }

            return confirmed;
        }
        catch (Exception ex)
        {
            lock (_synchronizationGate)
            {
                confirmed = IsCurrentSession(generation, account)
                    && syncJournal.Find(level.ID) == null
                    && entry != null
                    && PriceLevelSyncJournal.IsConfirmed(entry, _fullSyncResult?.Levels?.Find(config => config.Id == level.ID));
            }

            if (!confirmed && IsCurrentSession(generation, account))
            {
                SetSynchronizationError(ex.Message);
                ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
            }

            return confirmed;
        }
        finally
        {
            // An unconfirmed change is rejected from the journal, and for the current session the
            // levels snapshot is applied again.
            if (!confirmed && entry != null)
                syncJournal.Reject(entry);

            if (!confirmed && IsCurrentSession(generation, account))
                ApplyLevelsSnapshot();
        }
    }
}
