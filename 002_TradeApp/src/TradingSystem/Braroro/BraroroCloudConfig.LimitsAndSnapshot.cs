/*
 * Keeps price-level limit counts, the server snapshot of levels and the cached API client in step
 * with the account that is currently active. The snapshot (`_fullSyncResult.Levels`,
 * `_snapshotVersion`) and the counter `_levelsRevision` are shared state guarded by
 * `_synchronizationGate`. Every acked version, invalidation or applied snapshot bumps the
 * revision, so a snapshot fetched against an older revision is refused. Limit checks combine the
 * server limits, the snapshot, pending sync-journal entries and local storage, keeping the larger
 * count at each step. Level uploads for one generation, account and section set share a single
 * `SnapshotUpload` gate, so concurrent callers await the same task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro
{
    internal sealed partial class BraroroCloudConfig
    {
        /// <summary>
        /// The returned action restores only levels the server already knows (non-empty
        /// BaseVersion) that are not deleted or sync-disabled and that the symbol no longer holds
        /// (a level still held keeps its pending edit). It is null when there is no journal or
        /// nothing matches.
        /// </summary>
        internal Action? PrepareLocalLevelDeletions(Symbol symbol)
        {
            // The active journal is used only when its scope is the current account. Otherwise the
            // per-device journal stored under that account is tried.
            var currentAccount = CurrentNetworkScope();
            PriceLevelSyncJournal? journal;
            lock (_synchronizationGate)
            {
                journal = string.Equals(_journalScope, currentAccount, StringComparison.Ordinal)
                    ? _journal
                    : null;
            }
            if (journal == null)
                lock (_deviceJournalsGate)
                {
                    _deviceJournals.TryGetValue(currentAccount, out journal);
                }
            if (journal == null)
                return null;

            // An indexer result of null means the symbol no longer holds the level. Local-only
            // entries are skipped because the server has no copy of them.
            var removed = journal.Snapshot()
                .Where(entry =>
                    !entry.Deleted &&
                    !entry.IsSynchronizationDisabled &&
                    entry.Level.Symbol == symbol.Name &&
                    !entry.IsLocalOnly &&
                    symbol.PriceLevels[entry.Level.Id] == null)
                .ToArray();
            // The array is captured now, but `Reject` runs only when the caller invokes the
            // action. This lets the caller choose when the journal changes.
            if (removed.Length > 0)
                return () =>
                {
                    foreach (var item in removed)
                        journal.Reject(item);
                };

            return null;
        }

        internal bool IsOwnPendingLevelChange(Guid levelId)
        {
            lock (_synchronizationGate)
            {
                // Any active-journal entry counts as the caller's own change, with one exception.
                // A deleted, sync-disabled entry does not count while device sync is on and a
                // server snapshot is loaded.
                var entry = _journal?.Find(levelId);
                if (entry != null &&
                    !(entry.Deleted &&
                      entry.IsSynchronizationDisabled &&
                      IsDeviceSyncEnabled &&
                      _fullSyncResult?.Levels != null))
                    return true;
                // Otherwise the level counts only if it was recorded as created locally by the
                // current account.
                return _locallyCreatedLevels.TryGetValue(levelId, out var publisher) &&
                       string.Equals(publisher, CurrentNetworkScope(), StringComparison.Ordinal);
            }
        }

        internal int? GetKnownCreationLimit(
            PriceLevelsStorage source,
            BraroroPriceLevelConfig updated
        )
        {
            // Without server-side limits nothing can be judged, so no limit is reported.
            if (_LK.UserLimits.Limits is not { } limits)
                return null;
            limits = IncludePendingCrossings(limits, updated.Id);

            var journal = string.Equals(
                _journalScope,
                CurrentNetworkScope(),
                StringComparison.Ordinal
            )
                ? _journal
                : null;
            int signals = 0, crossings = 0;
            foreach (var level in source.GetLevelsSnapshot())
            {
                // The level being edited is excluded so it is not counted against itself. Levels
                // with a non-positive price are also skipped.
                if (level.ID == updated.Id || level.Price <= 0)
                    continue;
                var existing = journal?.Find(level.ID);
                // Entries that are sync-disabled and not deleted stay on this device only, so they
                // take no quota. Every other stored level counts as a signal.
                if (existing is not { IsSynchronizationDisabled: true, Deleted: false })
                {
                    signals++;
                    // Only server alerts that are not yet activated, or that repeat, count as
                    // crossings.
                    if (level.Type == global::Braroro.Enums.PriceLevelType.ServerAlert &&
                        (!level.IsActivated || level.IsRepeatable))
                        crossings++;
                }
            }

            // A clone is used so the shared limits object is not changed. Example: the server
            // reports 5 signals and storage holds 7, so 7 is used.
            var counted = limits.Clone();
            counted.SignalsCreated = Math.Max(limits.SignalsCreated, signals);
            counted.CrossingsCreated = Math.Max(limits.CrossingsCreated, crossings);
            return counted.GetExceededLimit(null, updated);
        }

        internal BraroroUserLimits IncludePendingCrossings(
            BraroroUserLimits limits,
            Guid levelId
        )
        {
            // The whole calculation reads the snapshot and the journal under the gate, so both
            // come from one consistent state.
            using var _ = _synchronizationGate.EnterScope();
            // The current server limits take priority over the argument, which serves only as a
            // fallback.
            limits = _LK.UserLimits.Limits ?? limits;
            var server = _fullSyncResult?.Levels?.Count ?? 0;
            var pending = limits.Clone();
            // The signal count is at least the number of levels in the server snapshot, or 0 when
            // no snapshot is loaded.
            pending.SignalsCreated = Math.Max(limits.SignalsCreated, server);
            limits = pending;
            if (_journal == null ||
                !string.Equals(
                    _journalScope,
                    CurrentNetworkScope(),
                    StringComparison.Ordinal
                ))
                return limits;

            int crossings = 0, signals = 0;
            foreach (var entry in _journal.Snapshot())
            {
                // Skips the level being checked, deletions, and entries that never sync.
                if (entry.Level.Id == levelId ||
                    entry.Deleted ||
                    entry.IsSynchronizationDisabled)
                    continue;

                var accepted = _fullSyncResult?.Levels?.Find(x => x.Id == entry.Level.Id);
                // A server copy that is newer than the journal entry is already included in the
                // snapshot counts.
                if (accepted is not null && accepted.Timestamp > entry.Level.Timestamp)
                    continue;
                // A missing server copy counts as a pending signal only if a snapshot exists,
                // which makes the absence meaningful, or if the entry is local-only.
                if (accepted is null &&
                    (_fullSyncResult?.Levels is not null || entry.IsLocalOnly))
                    signals++;
                // A crossing is pending when the journal version is tracked but the server version
                // is not. It counts under the same snapshot-or-local-only condition as signals.
                if (BraroroUserLimits.IsTracked(entry.Level) &&
                    !BraroroUserLimits.IsTracked(accepted))
                    if (_fullSyncResult?.Levels is not null || entry.IsLocalOnly)
                        crossings++;
            }

            var result = limits.Clone();
            // With no snapshot, pending counts are added to the server totals. With a snapshot,
            // totals are rebuilt from it and never drop below the server's figures. Example: a
            // snapshot of 10 levels (4 tracked), 2 pending signals and 1 pending crossing gives
            // signals ≥ 12 and crossings ≥ 5.
            result.CrossingsCreated = _fullSyncResult?.Levels is null
                ? limits.CrossingsCreated + crossings
                : Math.Max(limits.CrossingsCreated,
                    _fullSyncResult.Levels.Count(BraroroUserLimits.IsTracked) + crossings);
            result.SignalsCreated = _fullSyncResult?.Levels is null
                ? limits.SignalsCreated + signals
                : Math.Max(limits.SignalsCreated, server + signals);
            return result;
        }

        internal void DeviceSyncChanged()
        {
            // Operations that captured the previous generation no longer match the current
            // session.
            Interlocked.Increment(ref _operationGeneration);
            _runtimeGeneration = -1;
            _levelSyncEnablingGeneration = -1;
            // Exchange installs a fresh token for the next periodic sync, and only this caller
            // cancels and disposes the old one.
            var previous = Interlocked.Exchange(
                ref _periodicSyncCancellation,
                new CancellationTokenSource()
            );
            previous.Cancel();
            previous.Dispose();
            SetSynchronizationError(null);
        }

        internal void RefreshLevelLimit()
        {
            lock (_synchronizationGate)
            {
                // This acts only while a limit rejection is recorded for the current account.
                if (!string.Equals(_levelLimitScope, CurrentNetworkScope(), StringComparison.Ordinal))
                    return;
                if (_journal != null &&
                    string.Equals(_journalScope, _levelLimitScope, StringComparison.Ordinal))
                    _levelUsage = _journal.Snapshot().Count(item => !item.Deleted);
                var limits = _LK.UserLimits.Limits;
                if (limits != null)
                    _levelLimit = limits.SignalLimit;
                // A negative limit is treated as no limit. Once usage fits, the rejection and its
                // scope are cleared.
                if (_levelLimit < 0 || _levelUsage <= _levelLimit)
                {
                    _levelLimitScope = null;
                    IsInitializationRejected = false;
                }
            }
            // Runs after the lock is released and publishes `LevelLimitError` to the
            // synchronization error.
            SetSynchronizationError(LevelLimitError);
        }

        internal Task<bool> FlushPendingLevelsAsync()
        {
            // Captures the current generation and account, so the flush belongs to this session.
            return FlushPendingLevelsCoreAsync(_operationGeneration, CurrentNetworkScope(), false);
        }

        private bool CanApplyRestrictedServerPatch(
            BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig> update,
            long revision
        )
        {
            // The patch can be treated as already applied only in one case. The snapshot must be
            // usable, match the acked version, be taken after `revision`, and be no older than the
            // update.
            if (update.Section != BraroroCloudConfigSectionType.LEVELS ||
                update.Data is not { Length: > 0 } ||
                update.NewVersion == null ||
                !CanUseRestrictedPriceLevelReply() ||
                _snapshotVersion != LevelsVersion ||
                _snapshotRevision <= revision ||
                update.NewVersion > _snapshotVersion)
                return false;
            foreach (var item in update.Data)
            {
                var settings = item.SettingsData;
                if (settings == null)
                    return false;
                // `Levels` is non-null here because `CanUseRestrictedPriceLevelReply` has already
                // passed.
                var snapshotItem = _fullSyncResult!.Levels!.Find(x => x.Id == settings.Id);
                if (settings.Id == Guid.Empty)
                    return false;
                // A delete matches only if the level is already gone from the snapshot.
                if (item.Action == BraroroCloudConfigAction.DELETE)
                {
                    if (snapshotItem != null)
                        return false;
                }
                else if (item.Action is not (BraroroCloudConfigAction.CREATE or BraroroCloudConfigAction.UPDATE) ||
                         snapshotItem == null ||
                         !IsSameLevel(settings, snapshotItem))
                    return false;
            }
            return true;
        }

        private static bool IsSameLevel(
            BraroroPriceLevelConfig local,
            BraroroPriceLevelConfig server
        )
        {
            // Core fields must match exactly. Strings are compared ordinally.
            if (local.Timestamp != server.Timestamp ||
                local.LevelDate != server.LevelDate ||
                !string.Equals(local.Exchange, server.Exchange, StringComparison.Ordinal) ||
                !string.Equals(local.Symbol, server.Symbol, StringComparison.Ordinal) ||
                local.SymbolType != server.SymbolType ||
                local.LevelType != server.LevelType ||
                local.Color != server.Color ||
                local.Width != server.Width ||
                local.LineType != server.LineType ||
                local.Repeatable != server.Repeatable ||
                local.Triggered != server.Triggered)
                return false;
            // The drawing type is checked only when the local level sets one. A null on the server
            // compares as its default.
            if (local.DrawingType.HasValue &&
                local.DrawingType.Value != server.DrawingType.GetValueOrDefault())
                return false;
            // The trigger type is checked only when the local value is non-default.
            if (local.TriggerType != default && local.TriggerType != server.TriggerType)
                return false;
            // Both sides need the same non-zero number of trigger prices.
            if (local.TriggerPrices is not { Length: > 0 } ||
                server.TriggerPrices == null ||
                local.TriggerPrices.Length != server.TriggerPrices.Length)
                return false;

            // Point dates matter only for drawings. Plain levels compare prices alone.
            var compareDates = local.DrawingType.GetValueOrDefault() != default;
            for (var i = 0; i < local.TriggerPrices.Length; i++)
            {
                if (local.TriggerPrices[i].Price != server.TriggerPrices[i].Price ||
                    compareDates && local.TriggerPrices[i].Date != server.TriggerPrices[i].Date)
                    return false;
            }
            return true;
        }

        internal void InvalidateLimitsForServerUpdate(
            BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig> update
        )
        {
            if (update.Section != BraroroCloudConfigSectionType.LEVELS)
                return;
            var invalidate = false;
            lock (_synchronizationGate)
            {
                // The snapshot version is preferred, and the acked `LevelsVersion` is the
                // fallback.
                var knownVersion = _snapshotVersion ?? LevelsVersion;
                // An update at the version already known adds nothing new.
                if (update.NewVersion == knownVersion)
                    return;
                // A gap between the update's previous version and the known version means changes
                // were missed.
                invalidate = knownVersion.HasValue && update.PrevVersion != knownVersion.Value;
                foreach (var item in update.Data ?? [])
                {
                    // Items without a usable id cannot be counted. Neither can non-create items
                    // for levels missing from the snapshot. Either case forces a limits reload.
                    if (item?.SettingsData == null || item.SettingsData.Id == Guid.Empty)
                        invalidate = true;
                    else if (_fullSyncResult?.Levels?.Find(
                             x => x.Id == item.SettingsData.Id) == null &&
                             item.Action != BraroroCloudConfigAction.CREATE)
                        invalidate = true;
                }
            }
            // Invalidation happens outside the lock.
            if (invalidate)
                _LK.UserLimits.Invalidate();
        }

        internal void ApplyAckedVersion(
            BraroroCloudConfigSectionType section,
            long? newVersion
        )
        {
            if (newVersion == null)
                return;

            if (section == BraroroCloudConfigSectionType.LEVELS)
                lock (_synchronizationGate)
                {
                    // Max keeps the version from going back. Example: known 7, ack 5, stays 7.
                    LevelsVersion = Math.Max(LevelsVersion ?? 0, newVersion.Value);
                    // Bumping the revision makes any snapshot fetched before this ack fail
                    // `TryApplyLevelsSnapshot`.
                    _levelsRevision++;
                }
        }

        internal BraroroMultiEndpointApiClient GetApiClient()
        {
            using var _ = _clientGate.EnterScope();
            var account = CurrentNetworkScope();
            var proxy = _LK.Proxy;
            (string Host, int Port, string Login, string PasswordEncrypted)? proxySnapshot = proxy == null
                ? null
                : (
                    proxy.Host,
                    proxy.Port,
                    proxy.Login,
                    proxy.PasswordEncrypted
                );

            // A new client is built on first use, on an account change or on a proxy change. The
            // old one is disposed before its replacement is created.
            if (_client == null ||
                !string.Equals(_clientScope, account, StringComparison.Ordinal) ||
                _clientProxy != proxySnapshot)
            {
                _client?.Dispose();
                _client = _createClient();
                _clientScope = account;
                _clientProxy = proxySnapshot;
            }

            return _client;
        }

        internal bool TryApplyLevelsSnapshot(
            List<BraroroPriceLevelConfig> levels,
            long? version,
            long observedRevision
        )
        {
            lock (_synchronizationGate)
            {
                // The snapshot is refused if the revision changed after the caller read it, if it
                // has no version, or if it holds a tracked level on an exchange without
                // server-alert support.
                if (observedRevision != _levelsRevision || version is null ||
                    levels.Exists(level => BraroroUserLimits.IsTracked(level) &&
                                           !IsSupportServerAlerts(ExchangeTypeUtility.FromCloudLK(level.Exchange))))
                    return false;

                LevelsVersion = version;
                _levelsRevision++;
                // Recording the revision, version, scope and generation lets
                // `CanApplyRestrictedServerPatch` and `CanUseRestrictedPriceLevelReply` check
                // later that the snapshot is still current.
                _snapshotRevision = _levelsRevision;
                _fullSyncResult ??= new BraroroCloudConfigFullSyncResult();
                _fullSyncResult.Levels = levels;
                _snapshotVersion = version;
                _snapshotScope = CurrentNetworkScope();
                _snapshotGeneration = _operationGeneration;
                ApplyLevelTrackedCount();
                SignalLevelsChanged();
                return true;
            }
        }

        internal void InvalidateLevelsSnapshot([CallerMemberName] string caller = "")
        {
            lock (_synchronizationGate)
            {
                // Only the version is cleared. The levels stay, but restricted replies cannot use
                // them.
                _snapshotVersion = null;
                _levelsRevision++;
                SignalLevelsChanged();
            }
        }

        private SnapshotUpload? GetReadyBootstrapGate()
        {
            lock (_synchronizationGate)
                return _snapshotUpload?.SnapshotUploadedTask.Task.IsCompleted == true
                    ? _snapshotUpload
                    : null;
        }

        private Task<bool> CreatePriceLevelUploadTask(
            BraroroCloudConfigSectionType sections,
            int generation,
            string account,
            SnapshotUpload? completedUpload,
            string caller,
            bool allowDisabledDeviceSync = false
        )
        {
            // Only the levels section is uploaded here. If no levels section was requested, the
            // result is success with nothing to do.
            sections &= BraroroCloudConfigSectionType.LEVELS;
            if (sections == 0)
                return Task.FromResult(true);

            SnapshotUpload gate;
            bool isOwner;
            lock (_synchronizationGate)
            {
                if (!IsCurrentSession(generation, account))
                    return Task.FromResult(false);
                // A caller joins an upload already running for the same generation, account and
                // sections. Passing `completedUpload` forces a new upload instead of reusing a
                // finished one.
                isOwner = _snapshotUpload == null ||
                          _snapshotUpload.Generation != generation ||
                          !string.Equals(_snapshotUpload.Account, account, StringComparison.Ordinal) ||
                          _snapshotUpload.Sections != sections ||
                          ReferenceEquals(_snapshotUpload, completedUpload);
                gate = isOwner
                    ? new SnapshotUpload(
                        generation,
                        account,
                        sections,
                        allowDisabledDeviceSync
                    )
                    : _snapshotUpload!;
                if (isOwner)
                    _snapshotUpload = gate;
            }

            // Only the owner starts the upload, without awaiting it. All callers await the shared
            // completion task.
            if (isOwner)
                _ = RunUploadAsync(gate, caller);
            return gate.SnapshotUploadedTask.Task;
        }

        private bool CanUseRestrictedPriceLevelReply() =>
            _snapshotVersion.HasValue &&
            _fullSyncResult?.Levels != null &&
            IsCurrentSession(_snapshotGeneration, _snapshotScope!);

        private void ApplyLevelTrackedCount()
        {
            var tracked = 0;
            var levels = _fullSyncResult?.Levels;
            if (levels == null)
                return;
            foreach (var level in levels)
                if (BraroroUserLimits.IsTracked(level))
                    tracked++;
            // Passes both the tracked count and the total number of levels in the snapshot.
            _LK.UserLimits.ApplyTrackedCount(tracked, levels.Count);
        }
    }
}
