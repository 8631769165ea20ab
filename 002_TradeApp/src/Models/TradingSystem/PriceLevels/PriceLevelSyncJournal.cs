using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

namespace TradeApp.Models.TradingSystem.PriceLevels;

/// <summary>
/// Keeps cloud operations that have not been confirmed by the restored server snapshot.
/// </summary>
internal sealed class PriceLevelSyncJournal
{
    /// <summary>
    /// An entry claimed for upload this many times without being confirmed is no longer sent.
    /// </summary>
    internal const Int32 MaxSyncAttempts = 5;

    private readonly String _path;
    private readonly Lock _transition = new();
    private readonly Lock _write = new();
    private readonly Dictionary<Guid, PriceLevelSyncJournalEntry> _entries;
    private Task _lastWriteTask = Task.CompletedTask;
    private Int64 _revision;
    private Int64 _writtenRevision;
    private volatile Boolean _isClosed;

    /// <summary>
    /// Initializes a new instance of the <see cref="PriceLevelSyncJournal"/> class.
    /// </summary>
    /// <param name="path">Path to the local offline journal file.</param>
    internal PriceLevelSyncJournal(String path)
    {
        _path = path;
        _entries = File.Exists(path)
            ? SpanJson.JsonSerializer.Generic.Utf8.Deserialize<PriceLevelSyncJournalEntry[]>(File.ReadAllBytes(path))
                .ToDictionary(item => item.Level.Id,
                    item =>
                    {
                        BraroroPriceLevelConfig level = item.Level.NormalizeLegacyDates();
                        BraroroPriceLevelConfig? previous = item.PreviousLevel?.NormalizeLegacyDates();
                        BraroroPriceLevelConfig? previousOriginal = item.PreviousLevel;
                        // Dates are normalized before the checks below. If the stored previous
                        // level was newer than the level, but normalization made it equal or
                        // older, its timestamp is pushed one past the level again. This keeps the
                        // ordering that the fallback path sets up, where PreviousLevel is always
                        // at least Level.Timestamp + 1.
                        if (previousOriginal is not null && previous is not null &&
                            previousOriginal.Timestamp > item.Level.Timestamp && previous.Timestamp <= level.Timestamp)
                            previous = previous with { Timestamp = level.Timestamp + 1 };
                        return item with { Level = level, PreviousLevel = previous };
                    })
            : new Dictionary<Guid, PriceLevelSyncJournalEntry>();
    }

    /// <summary>
    /// Gets the latest journal revision.
    /// </summary>
    internal Int64 Revision
    {
        get
        {
            // The lock gives a consistent read of _revision against concurrent staging.
            using (_transition.EnterScope()) return _revision;
        }
    }

    /// <summary>
    /// Determines which operation must be replayed for the restored server document.
    /// </summary>
    /// <param name="entry">Journal operation.</param>
    /// <param name="remote">Normalized restored server level, or <see langword="null"/> if the server omits it.</param>
    internal static BraroroCloudConfigAction? GetAction(PriceLevelSyncJournalEntry entry, BraroroPriceLevelConfig? remote)
    {
        // A server copy with a newer timestamp wins, so nothing is replayed. Returns null when
        // there is nothing to send. A deleted entry becomes DELETE even when the server still has
        // the level.
        if (remote?.Timestamp > entry.Level.Timestamp || IsConfirmed(entry, remote)) return null;
        return entry.Deleted ? BraroroCloudConfigAction.DELETE : remote is null ? BraroroCloudConfigAction.CREATE : BraroroCloudConfigAction.UPDATE;
    }

    /// <summary>
    /// Determines whether a server snapshot contains the journaled operation.
    /// </summary>
    internal static Boolean IsConfirmed(PriceLevelSyncJournalEntry entry, BraroroPriceLevelConfig? saved)
    {
        if (entry.Deleted) return saved is null;
        if (saved is null) return false;
        BraroroPriceLevelConfig expected = entry.Level;
        Boolean identity = saved.Id == expected.Id && saved.LevelType == expected.LevelType && 
            string.Equals(saved.Symbol, expected.Symbol, StringComparison.Ordinal) && 
            string.Equals(saved.Exchange, expected.Exchange, StringComparison.Ordinal) && saved.SymbolType == expected.SymbolType;
        Boolean modifiableData = saved.Color == expected.Color && saved.Width == expected.Width && saved.LineType == expected.LineType;
        // Only a one-shot SIGNAL level has to match on Triggered. Repeatable levels and other
        // level types can differ in trigger state and still count as confirmed.
        Boolean triggerState = expected.LevelType != BraroroPriceLevelType.SIGNAL || expected.Repeatable || saved.Triggered == expected.Triggered;
        // Only the first trigger price is compared. Both sides null, or both empty, count as
        // equal.
        Boolean priceState = expected.Repeatable == saved.Repeatable && saved.TriggerPrices?.FirstOrDefault().Price == expected.TriggerPrices?.FirstOrDefault().Price;
        // A null DrawingType means no expectation. A saved null is compared as the enum's default
        // value.
        Boolean typeState = expected.DrawingType is null || expected.DrawingType == saved.DrawingType.GetValueOrDefault();
        // HORRAY can be saved by the server relative to the previous candle; level date is not a trigger pivot.
        Boolean horrayState = expected.DrawingType != BraroroDrawingType.HORRAY || expected.TriggerPrices is { Length: > 0 } &&
            saved.TriggerPrices is { Length: > 0 } && expected.TriggerPrices[0].Date.Ticks / TimeSpan.TicksPerSecond ==
            saved.TriggerPrices[0].Date.Ticks / TimeSpan.TicksPerSecond;
        return identity && modifiableData && triggerState && priceState && typeState && horrayState;
    }

    /// <summary>
    /// Retains final server data when it already explains a locally one-shot SIGNAL trigger.
    /// </summary>
    internal static PriceLevelSyncJournalEntry MergeWithServer(PriceLevelSyncJournalEntry entry, BraroroPriceLevelConfig? remote)
    {
        BraroroPriceLevelConfig local = entry.Level;
        // The local entry is marked Triggered only when the server reports the one-shot level as
        // fired and its type, repeatability and first price all match. In every other case the
        // entry is returned unchanged.
        if (!entry.Deleted && remote?.Triggered == true && !local.Repeatable && local.LevelType == remote.LevelType &&
            local.Repeatable == remote.Repeatable && local.TriggerPrices?.FirstOrDefault().Price == remote.TriggerPrices?.FirstOrDefault().Price)
            return entry with { Level = local with { Triggered = true } };
        return entry;
    }

    /// <summary>
    /// Records a pending operation and persists it before the cloud request starts.
    /// </summary>
    internal PriceLevelSyncJournalEntry Record(BraroroPriceLevelConfig level, Boolean deleted, Boolean isOffline = true, Boolean isNew = false)
    {
        PriceLevelSyncJournalEntry entry;
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            entry = Stage(level, deleted, isOffline, isNew);
            transaction = StageTransaction();
        }

        CommitTransaction(transaction);
        return entry;
    }

    /// <summary>
    /// Records a pending operation without blocking the caller on file I/O.
    /// </summary>
    internal async Task<PriceLevelSyncJournalEntry> RecordAsync(BraroroPriceLevelConfig level, Boolean deleted,
        Boolean isOffline, Boolean isNew = false, Boolean? disableSynchronization = null, BraroroPriceLevelConfig? fallback = null)
    {
        PriceLevelSyncJournalEntry entry;
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            entry = Stage(level, deleted, isOffline, isNew, disableSynchronization);
            if (fallback is not null)
            {
                fallback = fallback.NormalizeLegacyDates();
                entry = entry with
                {
                    PreviousLevel = fallback with { Timestamp = Math.Max(fallback.Timestamp, entry.Level.Timestamp + 1) }
                };
                // Replaces the entry Stage just stored, keeping the same Revision.
                _entries[level.Id] = entry;
            }
            transaction = StageTransaction();
        }
        // The write runs off the caller's thread. Write failures reach the caller through the
        // awaited completion task.
        _ = Task.Run(() => CommitTransaction(transaction, false));
        await transaction.Completion.Task.ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Records multiple operations with one durable write.
    /// </summary>
    internal void RecordBatch(IReadOnlyCollection<BraroroPriceLevelConfig> levels, Boolean deleted, Boolean isOffline, Boolean isNew = false)
    {
        if (levels.Count == 0) return;
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            foreach (BraroroPriceLevelConfig level in levels) Stage(level, deleted, isOffline, isNew);
            transaction = StageTransaction();
        }
        CommitTransaction(transaction);
    }

    /// <summary>
    /// Records multiple operations with one durable write without blocking the caller on file I/O.
    /// </summary>
    internal async Task RecordBatchAsync(IReadOnlyCollection<BraroroPriceLevelConfig> levels, Boolean deleted,
        Boolean isOffline, Boolean isNew = false, Boolean? disableSynchronization = null)
    {
        if (levels.Count == 0) return;
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            foreach (BraroroPriceLevelConfig level in levels) Stage(level, deleted, isOffline, isNew, disableSynchronization);
            transaction = StageTransaction();
        }
        _ = Task.Run(() => CommitTransaction(transaction, false));
        await transaction.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Records remote levels missing from an online snapshot unless a newer local operation exists. This fallback is
    /// valid only with a trustworthy server document; failed fetches must never call it.
    /// </summary>
    internal async Task<Boolean> TryRecordMissingAsync(IReadOnlyCollection<BraroroPriceLevelConfig> levels, Int64 revision)
    {
        Task pendingWrite;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            // Any journal change since the caller read the revision makes its snapshot stale, so
            // nothing is recorded.
            if (_revision != revision) return false;
            Boolean changed = false;
            foreach (BraroroPriceLevelConfig level in levels)
            {
                // An existing entry is a newer local operation and must not be replaced by the
                // server copy.
                if (_entries.ContainsKey(level.Id)) continue;
                Stage(level, false, true, false);
                changed = true;
            }
            if (changed)
            {
                (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction = StageTransaction();
                _ = Task.Run(() => CommitTransaction(transaction, false));
            }
            // Waits for the latest write, including writes from other callers, before reporting
            // success.
            pendingWrite = _lastWriteTask;
        }
        await pendingWrite.ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns a snapshot of pending operations in creation order.
    /// </summary>
    internal PriceLevelSyncJournalEntry[] Snapshot()
    {
        using (_transition.EnterScope())
            return _entries.Values.OrderBy(item => item.Level.Timestamp).ToArray();
    }

    /// <summary>
    /// Returns queued uploads after previously accepted writes, without blocking the caller on disk I/O.
    /// </summary>
    internal async Task<PriceLevelSyncJournalEntry[]> SnapshotForUploadAsync()
    {
        while (true)
        {
            Task previousWrite;
            using (_transition.EnterScope())
            {
                ObjectDisposedException.ThrowIf(_isClosed, this);
                previousWrite = _lastWriteTask;
            }
            await previousWrite.ConfigureAwait(false);
            using (_transition.EnterScope())
            {
                // Another write was staged while waiting, so waiting starts again to include it.
                if (_lastWriteTask != previousWrite) continue;
                return _entries.Values.Where(item => !item.IsSynchronizationDisabled)
                    .OrderBy(item => item.Level.Timestamp).ToArray();
            }
        }
    }

    /// <summary>
    /// Claims snapshot entries locally without accessing the parent terminal's session/event locks.
    /// </summary>
    internal async Task<Boolean> TryMarkForUploadAsync(IReadOnlyCollection<PriceLevelSyncJournalEntry> entries)
    {
        Task pendingWrite;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            foreach (PriceLevelSyncJournalEntry item in entries)
            {
                // Claiming is all-or-nothing. If any entry has changed since the snapshot, nothing
                // is modified.
                if (!_entries.TryGetValue(item.Level.Id, out PriceLevelSyncJournalEntry? current) || current.Revision != item.Revision) return false;
            }
            Boolean changed = false;
            foreach (PriceLevelSyncJournalEntry item in entries)
            {
                PriceLevelSyncJournalEntry current = _entries[item.Level.Id];
                _entries[item.Level.Id] = current with { IsLocalOnly = false, AttemptCount = current.AttemptCount + 1 };
                changed = true;
            }
            if (changed)
            {
                (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction = StageTransaction();
                _ = Task.Run(() => CommitTransaction(transaction, false));
            }
            pendingWrite = _lastWriteTask;
        }
        await pendingWrite.ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns the pending operation for one level.
    /// </summary>
    internal PriceLevelSyncJournalEntry? Find(Guid id)
    {
        using (_transition.EnterScope()) return _entries.GetValueOrDefault(id);
    }

    /// <summary>
    /// Keeps an unconfirmed replacement locally until the free cloud plan has freed a slot.
    /// </summary>
    internal async Task<Boolean> KeepLocalAfterQuotaAsync(PriceLevelSyncJournalEntry entry)
    {
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_isClosed, this);
            if (!_entries.TryGetValue(entry.Level.Id, out PriceLevelSyncJournalEntry? current) ||
                current.Revision != entry.Revision || current.Deleted) return false;
            BraroroPriceLevelConfig level = current.Level;
            if (level.LevelType == BraroroPriceLevelType.SERVER_ALERT)
            {
                // A SERVER_ALERT cannot stay local. It falls back to its previous non-server
                // level, or else to a SIGNAL copy.
                BraroroPriceLevelConfig source = current.PreviousLevel is not null && current.PreviousLevel.LevelType != BraroroPriceLevelType.SERVER_ALERT
                    ? current.PreviousLevel : level with { LevelType = BraroroPriceLevelType.SIGNAL };
                level = source;
            }
            // isNew is true and synchronization is disabled, so the level stays out of uploads
            // until the flags are cleared.
            PriceLevelSyncJournalEntry pending = Stage(level, false, isOffline: true, isNew: true, disableSynchronization: true);
            _entries[level.Id] = pending with { IsLocalOnly = true };
            transaction = StageTransaction();
        }
        _ = Task.Run(() => CommitTransaction(transaction, false));
        await transaction.Completion.Task.ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Removes an entry after the matching cloud request has finished.
    /// </summary>
    internal void Complete(PriceLevelSyncJournalEntry entry)
    {
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            // A stale revision means a newer operation replaced this one, so that newer operation
            // is kept.
            if (_isClosed || !_entries.TryGetValue(entry.Level.Id, out PriceLevelSyncJournalEntry? current) || current.Revision != entry.Revision) return;
            _entries.Remove(entry.Level.Id);
            transaction = StageTransaction();
        }
        CommitTransaction(transaction);
    }

    /// <summary>
    /// Removes local-only entries queued before the quota fallback completed.
    /// </summary>
    internal void CompleteLocalDeletions(IReadOnlyCollection<PriceLevelSyncJournalEntry> entries)
    {
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            if (_isClosed) return;
            Boolean changed = false;
            foreach (PriceLevelSyncJournalEntry expected in entries)
            {
                if (!_entries.TryGetValue(expected.Level.Id, out PriceLevelSyncJournalEntry? current) ||
                    current.Revision != expected.Revision || (!current.IsLocalOnly && !current.IsSynchronizationDisabled)) continue;
                if (current.Deleted) changed |= _entries.Remove(expected.Level.Id);
            }
            if (!changed) return;
            transaction = StageTransaction();
        }
        CommitTransaction(transaction);
    }

    /// <summary>
    /// Restores the local document after the cloud rejects the matching online operation.
    /// </summary>
    internal void Reject(PriceLevelSyncJournalEntry entry)
    {
        (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction;
        using (_transition.EnterScope())
        {
            // Offline operations were never sent, so there is nothing to undo.
            if (_isClosed || entry.IsOffline || !_entries.TryGetValue(entry.Level.Id, out PriceLevelSyncJournalEntry? current) ||
                current.Revision != entry.Revision) return;
            if (entry.PreviousLevel is null)
                _entries.Remove(entry.Level.Id);
            else
                _entries[entry.Level.Id] = new PriceLevelSyncJournalEntry
                {
                    Revision = GuidUtility.GenerateNotCryptoQualityGuid(),
                    Level = entry.PreviousLevel,
                    Deleted = entry.PreviousDeleted,
                    IsLocalOnly = current.IsLocalOnly,
                    IsSynchronizationDisabled = entry.PreviousSynchronizationDisabled,
                };
            transaction = StageTransaction();
        }
        CommitTransaction(transaction);
    }

    /// <summary>
    /// Waits for accepted writes and prevents future writes from storing an untracked snapshot.
    /// </summary>
    internal void CompletePendingWrites()
    {
        PriceLevelSyncJournalEntry[] items;
        Int64 revision;
        using (_transition.EnterScope())
        {
            // Set before the final snapshot is taken, so no later operation can change _entries
            // after this point.
            _isClosed = true;
            items = _entries.Values.ToArray();
            revision = _revision;
        }
        // finalWrite bypasses the closed check, but a snapshot already written with the same or a
        // later revision still wins.
        WriteSnapshot(items, revision, true);
    }

    private PriceLevelSyncJournalEntry Stage(BraroroPriceLevelConfig level, Boolean deleted, Boolean isOffline, Boolean isNew,
        Boolean? disableSynchronization = null)
    {
        level = level.NormalizeLegacyDates();
        // Keep only one entry per level. If the user changes the same level many times while
        // offline, replacing the entry avoids stale intermediate versions being uploaded later.
        PriceLevelSyncJournalEntry? current = _entries.GetValueOrDefault(level.Id);
        // PreviousLevel keeps the last server-accepted state for Reject. An offline operation
        // clears it. An online operation over an offline entry takes that offline state, and an
        // online operation over an online entry inherits the older PreviousLevel. IsLocalOnly is
        // sticky once set, and otherwise holds only for a new non-delete. Synchronization stays
        // disabled only while the current entry is disabled and not deleted.
        PriceLevelSyncJournalEntry entry = new()
        {
            Revision = GuidUtility.GenerateNotCryptoQualityGuid(), Level = level, Deleted = deleted, IsOffline = isOffline,
            IsLocalOnly = current?.IsLocalOnly ?? (isNew && !deleted),
            IsSynchronizationDisabled = disableSynchronization ?? current is { IsSynchronizationDisabled: true, Deleted: false },
            PreviousLevel = isOffline ? null : current?.IsOffline == true ? current.Level : current?.PreviousLevel,
            PreviousDeleted = current?.IsOffline == true ? current.Deleted : current?.PreviousDeleted ?? false,
            PreviousSynchronizationDisabled = current?.IsOffline == true ? current.IsSynchronizationDisabled : current?.PreviousSynchronizationDisabled ?? false,
        };
        _entries[level.Id] = entry;
        return entry;
    }

    /// <summary>
    /// Must be called under _transition. Every call bumps _revision and replaces _lastWriteTask,
    /// even when nothing is written yet. Callers compare these values to detect concurrent changes.
    /// </summary>
    private (PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) StageTransaction()
    {
        // Continuations run asynchronously, so awaiters never resume inline on the thread that is
        // still committing.
        TaskCompletionSource<Boolean> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _lastWriteTask = completion.Task;
        PriceLevelSyncJournalEntry[] items = _entries.Values.ToArray();
        return (items, ++_revision, completion);
    }

    private void CommitTransaction((PriceLevelSyncJournalEntry[] Items, Int64 Revision, TaskCompletionSource<Boolean> Completion) transaction,
        Boolean observe = true)
    {
        try
        {
            WriteSnapshot(transaction.Items, transaction.Revision);
            transaction.Completion.TrySetResult(true);
        }
        catch (Exception error)
        {
            transaction.Completion.TrySetException(error);
            // Best-effort callers intentionally ignore this result. Only callers that need persistence
            // observe and rethrow the same failure.
            if (observe)
            {
                // Reading Exception marks the fault as observed, so it is not reported as
                // unobserved when the task is finalized.
                _ = transaction.Completion.Task.Exception;
                throw;
            }
        }
    }

    /// <summary>
    /// Every file write is serialized by _write, separately from _transition, so staging never
    /// waits on disk I/O. Revisions are assigned under _transition in increasing order, but
    /// background writes can reach this lock out of order, which is why a lower revision is
    /// dropped.
    /// </summary>
    private void WriteSnapshot(PriceLevelSyncJournalEntry[] items, Int64 revision, Boolean finalWrite = false)
    {
        using (_write.EnterScope())
        {
            // A queued older snapshot must not overwrite an accepted later shutdown snapshot.
            if (revision <= _writtenRevision) return;
            ObjectDisposedException.ThrowIf(_isClosed && !finalWrite, this);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            String temporaryPath = _path + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, SpanJson.JsonSerializer.Generic.Utf16.Serialize(items));
                // Writing to a temporary file and then replacing the target keeps a complete
                // journal on disk if the process dies mid-write.
                if (File.Exists(_path)) File.Replace(temporaryPath, _path, null);
                else File.Move(temporaryPath, _path);
                _writtenRevision = revision;
            }
            catch (Exception error)
            {
                // A leftover temp file is harmless for recovery, but its cleanup failure must not hide the
                // primary I/O failure seen by the caller.
                try { File.Delete(temporaryPath); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
                {
                    // The cleanup failure is attached to the primary error, and the original
                    // exception is rethrown.
                    error.Data["JournalTemporaryFileCleanupError"] = cleanup;
                }
                throw;
            }
        }
    }
}
