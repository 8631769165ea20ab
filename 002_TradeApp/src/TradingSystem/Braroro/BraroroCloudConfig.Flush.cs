/*
 * Pushes locally journaled price-level changes to the cloud LEVELS section in a loop. Each pass
 * snapshots journal entries under the attempt limit and loads a server baseline, either from the
 * socket cache or from a full sync. It merges each entry against that baseline, picks an action,
 * and sends the result either one entry at a time over the socket or in REST batches of up to 500.
 * A reloaded baseline then decides which entries complete. Session, permission and LevelsRevision
 * checks are repeated after each await so that stale work is dropped.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using System;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
	/// <summary>
	/// Returns true only after the journal has no entries left under the attempt limit; every
	/// session or permission change returns false so a newer session can take over. Flushes run one
	/// at a time under _pushWriteGate.
	/// </summary>
	private async Task<bool> FlushPendingLevelsCoreAsync(int generation, string account, bool initializing)
	{
		// Bails out before taking the gate, so a stale session never waits behind a running flush.
		if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing)) return false;
		// The gate is taken outside the try, and only the finally block releases it.
		await _pushWriteGate.WaitAsync().ConfigureAwait(false);
		// These locals exist only to feed the diagnostic that the finally block logs when the
		// flush did not complete.
		string stage = "journal";
		int pending = 0;
		int batch = 0;
		bool completed = false;
		bool restBatch = false;
		try
		{
			EnsureJournal();
			var journal = _journal;
			BraroroCloudConfigFullSyncResult? baseline = null;
			// Records the cache revision that the baseline was built from; any later mismatch
			// forces a reload.
			var baselineRevision = LevelsRevision;
			bool restBatchFlush = false;
			Guid? pendingConfirmationId = null;
			while (!_disposed && !TradingCore.IsDisposing && AllowLevelSync(initializing) && IsCurrentSession(generation, account))
			{
				PriceLevelSyncJournalEntry[] queued = (await journal.SnapshotForUploadAsync().ConfigureAwait(false))
					.Where(static item => item.AttemptCount < PriceLevelSyncJournal.MaxSyncAttempts).ToArray();
				// Entries that have reached MaxSyncAttempts are ignored, so an empty filtered list
				// counts as success even if such entries remain.
				pending = queued.Length;
				if (queued.Length == 0)
				{
					completed = true;
					return true;
				}
				// Example: with the socket disconnected, a single queued entry on the first pass
				// still takes the socket path, while three entries switch to REST. Once REST has
				// been chosen, it stays chosen for as long as the socket remains disconnected.
				restBatchFlush = initializing || queued[0].IsOffline
					|| (_socketStatus!() != ConnectionStatus.Connected && (restBatchFlush || queued.Length > 1));
				restBatch = restBatchFlush;
				stage = "load-baseline";
				// The baseline is reused across passes only while the cache revision is unchanged.
				if (baseline is null || baselineRevision != LevelsRevision)
				{
					// The in-memory cache is used only on the socket path while connected;
					// otherwise a full sync supplies the baseline and its revision is read
					// afterwards.
					baseline = (!restBatchFlush && _socketStatus!() == ConnectionStatus.Connected)
						? CreateLevelsUpload(out baselineRevision) : null;
					if (baseline is null)
					{
						baseline = await FullSyncWaitedAsync(BraroroCloudConfigSectionType.LEVELS,
							restBatchFlush ? "FlushPendingLevelsAsync:rest_batch_baseline" : "FlushPendingLevelsAsync:missing_current_cache").ConfigureAwait(false);
						baselineRevision = LevelsRevision;
					}
				}
				if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing)) return false;
				if (baseline?.Levels is null)
					throw new InvalidOperationException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
				List<(PriceLevelSyncJournalEntry Entry, BraroroPriceLevelConfig? Expected, BraroroCloudConfigUpdateItem Update)> batchUpdates = [];
				stage = "validate-levels";
				foreach (PriceLevelSyncJournalEntry level in queued)
				{
					// Skips entries that were edited again after the snapshot; their newer
					// revision is handled in a later pass.
					if (journal.Find(level.Level.Id)?.Revision != level.Revision) continue;
					BraroroPriceLevelConfig? expected = baseline.Levels.Find(cached => cached.Id == level.Level.Id);
					PriceLevelSyncJournalEntry mergedLevel = PriceLevelSyncJournal.MergeWithServer(level, expected);
					// During initialization, every non-deleted entry is pushed: CREATE when the
					// server lacks it and UPDATE otherwise. In other cases GetAction decides, and
					// null means the server already matches.
					BraroroCloudConfigAction? action = (initializing && !mergedLevel.Deleted)
						? ((expected is null) ? BraroroCloudConfigAction.CREATE : BraroroCloudConfigAction.UPDATE)
						: PriceLevelSyncJournal.GetAction(mergedLevel, expected);
					if (action is null)
					{
						journal.Complete(mergedLevel);
						using (_synchronizationGate.EnterScope())
							this._locallyCreatedLevels.Remove(mergedLevel.Level.Id);
						continue;
					}
					// A newer server copy seen during initialization bypasses validation below.
					bool hadNewerServerLevel = initializing && expected is not null
						&& expected.Timestamp > mergedLevel.Level.Timestamp;
					bool restTriggerUpdate = !hadNewerServerLevel && !mergedLevel.Deleted
						&& mergedLevel.Level.LevelType == BraroroPriceLevelType.SERVER_ALERT
						&& (expected?.LevelType != BraroroPriceLevelType.SERVER_ALERT
							|| (BraroroUserLimits.IsTracked(mergedLevel.Level) && !BraroroUserLimits.IsTracked(expected)));
					// A level that becomes a tracked server alert must travel alone, so collection
					// stops here and it leads the next pass.
					if (restTriggerUpdate && batchUpdates.Count > 0) break;
					int? trackedAlertConsumed = null;
					// Validation runs only for live entries without a newer server copy; the
					// callback captures the tracked-alert count when the quota is involved.
					bool rejected = !mergedLevel.Deleted && !hadNewerServerLevel
						&& !await TryReplaceSettingsWithValidationAsync(expected, mergedLevel.Level,
							initializing, count => trackedAlertConsumed = count).ConfigureAwait(false);
					if (rejected)
					{
						// A new tracked alert rejected for quota may be kept locally; in that case
						// the baseline is discarded and whatever has already been collected is
						// sent.
						if (trackedAlertConsumed is not null && expected is null
							&& IsCurrentSession(generation, account) && AllowLevelSync(initializing)
							&& await KeepLocalLevelAfterQuotaAsync(
								journal, mergedLevel, trackedAlertConsumed.Value).ConfigureAwait(false))
						{
							baseline = null;
							break;
						}
						// On the socket path the entry is rejected in the journal, while REST
						// batches leave it for retry; either way the flush reports failure.
						if (!restBatchFlush && IsCurrentSession(generation, account) && AllowLevelSync(initializing))
							RejectJournalEntry(journal, mergedLevel, trackedAlertConsumed is null);
						return false;
					}
					if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing))
						return false;
					if (journal.Find(mergedLevel.Level.Id)?.Revision != mergedLevel.Revision) continue;
					object settingsData;
					// Live levels are sent in full, with IsClientUpdate false during
					// initialization and the trigger forced to CROSSING. Deletions carry only the
					// identifying fields.
					if (!mergedLevel.Deleted)
						settingsData = mergedLevel.Level with { IsClientUpdate = !initializing, TriggerType = BraroroPriceLevelTriggerType.CROSSING };
					else
						settingsData = new Dictionary<string, object?>(StringComparer.Ordinal)
						{
							["id"] = mergedLevel.Level.Id,
							["timestamp"] = mergedLevel.Level.Timestamp,
							["exchange"] = mergedLevel.Level.Exchange,
							["symbol"] = mergedLevel.Level.Symbol
						};
					batchUpdates.Add((mergedLevel, expected, new BraroroCloudConfigUpdateItem
					{
						Action = action.Value,
						SettingsData = settingsData
					}));
					// REST batches keep collecting up to 500 items, but the socket path stops
					// after one.
					if (restBatchFlush && !restTriggerUpdate && batchUpdates.Count < 500) continue;
					break;
				}
				ApplyLevelsSnapshot();
				// Drops items that hit the attempt limit or were re-edited while validation
				// awaited.
				batchUpdates.RemoveAll(update => update.Entry.AttemptCount >= PriceLevelSyncJournal.MaxSyncAttempts || journal.Find(update.Entry.Level.Id)?.Revision != update.Entry.Revision);
				// A cache change during collection invalidates every action chosen, so the pass
				// restarts with a fresh baseline.
				if (baselineRevision != LevelsRevision)
				{
					baseline = null;
					continue;
				}
				if (batchUpdates.Count == 0)
				{
					SetSynchronizationError(null);
					continue;
				}
				if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing)) return false;
				stage = "persist-upload";
				// Entries are marked in the journal before any network write; if marking fails,
				// the whole pass is retried.
				if (!await journal.TryMarkForUploadAsync(batchUpdates.Select(static item => item.Entry).ToArray()).ConfigureAwait(false))
					continue;
				if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing)) return false;
				if (baselineRevision != LevelsRevision)
				{
					baseline = null;
					continue;
				}
				// The same filter runs again, because marking awaited.
				batchUpdates.RemoveAll(update => update.Entry.AttemptCount >= PriceLevelSyncJournal.MaxSyncAttempts
					|| journal.Find(update.Entry.Level.Id)?.Revision != update.Entry.Revision);
				if (batchUpdates.Count == 0) continue;
				(PriceLevelSyncJournalEntry Entry, BraroroPriceLevelConfig? Expected, BraroroCloudConfigUpdateItem Update) entry = batchUpdates[0];
				var update = entry.Update;
				batch = batchUpdates.Count;
				stage = "send-updates";
				// An entry whose previous socket write went unconfirmed is resent through REST,
				// even when the socket is connected.
				bool sent = (restBatchFlush || pendingConfirmationId == entry.Entry.Level.Id)
					? await SendLevelUpdatesViaRestAsync(batchUpdates.Select(static item => item.Update).ToList(), initializing).ConfigureAwait(false)
					: await SendCloudConfigUpdate(LevelsVersion!.Value, BraroroCloudConfigSectionType.LEVELS, update.Action, update.SettingsData, entry.Entry).ConfigureAwait(false);
				if (!sent)
				{
					// A server-rejected socket write is recorded against the entry; the throw then
					// lets the catch block invalidate the snapshot and report the error.
					if (!restBatchFlush && updateRejected && IsCurrentSession(generation, account))
						RejectJournalEntry(journal, entry.Entry, true);
					throw new InvalidOperationException(SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"]);
				}
				if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing)) return false;
				stage = "reload-after-write";
				// The cache is trusted only after an acknowledged, confirmed socket write;
				// otherwise a full sync runs, tagged with the reason.
				baseline = !restBatchFlush && updateAcked && !updateUnconfirmed ? CreateLevelsUpload(out baselineRevision) : null;
				if (baseline is null)
				{
					baseline = await FullSyncWaitedAsync(BraroroCloudConfigSectionType.LEVELS,
						updateUnconfirmed ? "FlushPendingLevelsAsync:unconfirmed_write" : (updateAcked ? "FlushPendingLevelsAsync:cache_changed_after_echo" : "FlushPendingLevelsAsync:rest_write")).ConfigureAwait(false);
					baselineRevision = LevelsRevision;
				}
				if (!IsCurrentSession(generation, account) || !AllowLevelSync(initializing)) return false;
				if (baseline?.Levels is null)
					throw new InvalidOperationException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
				// An unconfirmed write is not judged yet; the next pass resends it by REST.
				if (updateUnconfirmed)
				{
					ApplyLevelsSnapshot();
					pendingConfirmationId = entry.Entry.Level.Id;
					continue;
				}
				pendingConfirmationId = null;
				stage = "confirm-updates";
				bool completedBatch = true;
				foreach ((PriceLevelSyncJournalEntry Entry, BraroroPriceLevelConfig? Expected, BraroroCloudConfigUpdateItem Update) item in batchUpdates)
				{
					// Each entry either matches the server copy, is superseded by a newer server
					// timestamp (both of which complete it), or counts as failed.
					BraroroPriceLevelConfig? confirmedLevel = baseline.Levels.Find(cached => cached.Id == item.Entry.Level.Id);
					if (PriceLevelSyncJournal.IsConfirmed(item.Entry, confirmedLevel))
					{
						journal.Complete(item.Entry);
						using (_synchronizationGate.EnterScope())
							this._locallyCreatedLevels.Remove(item.Entry.Level.Id);
						continue;
					}
					if (confirmedLevel is null || confirmedLevel.Timestamp <= item.Entry.Level.Timestamp)
					{
						completedBatch = false;
						if (!restBatchFlush) RejectJournalEntry(journal, item.Entry, true);
						continue;
					}
					journal.Complete(item.Entry);
					using (_synchronizationGate.EnterScope())
						this._locallyCreatedLevels.Remove(item.Entry.Level.Id);
				}
				ApplyLevelsSnapshot();
				// A single unconfirmed entry ends the flush with an error instead of looping on
				// it.
				if (!completedBatch)
				{
					SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
					return false;
				}
				SetSynchronizationError(null);
			}
			// Reached only when disposal, a permission change or a session change stops the loop.
			return false;
		}
		catch (Exception ex)
		{
			// Errors from a superseded session are swallowed so they do not overwrite the current
			// session's state.
			if (IsCurrentSession(generation, account))
			{
				InvalidateLevelsSnapshot("FlushPendingLevelsCoreAsync");
				SetSynchronizationError(ex.Message);
				ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
			}
			return false;
		}
		finally
		{
			string? diagnostic = null;
			try
			{
				// The diagnostic is built inside a nested try so that the gate is released even if
				// building it throws; logging happens after release.
				if (!completed)
					diagnostic = $"stage={stage}; initializing={initializing}; pending={pending}; batch={batch}; restBatch={restBatch}; version={LevelsVersion}; revision={LevelsRevision}; rejected={updateRejected}; reconcile={updateUnconfirmed}; current={IsCurrentSession(generation, account)}";
			}
			finally
			{
				_pushWriteGate.Release();
			}
			if (diagnostic is not null)
				ProgramCore.LogManager.Logging(AppNotification.CloudSyncStageDiagnostic, [generation, "flush-incomplete", diagnostic]);
		}
	}
}
