/*
 * Reconciles price levels with the cloud in two situations: after the server refuses a locally
 * created level because of a quota, and during a full sync of the levels section. Callers of
 * FullSyncWaitedAsync share one pending SnapshotLoad that has the same generation, account and
 * sections. The load is started without awaiting it, and every caller waits on its
 * SnapshotLoadedTask. Session and device-sync checks are repeated under _synchronizationGate
 * before and after each await. If the account or generation changes while a request is in flight,
 * the methods return null rather than stale data.
 */
namespace TradeApp.TradingSystem.Braroro;

using System.Reactive.Linq;
using System.Security;
using Models;
using Models.TradingSystem;
using Models.TradingSystem.Enums;
using Models.TradingSystem.PriceLevels;
using Core;
using Models.Notification;
using Models.TradingSystem.BraroroLK.CloudConfig;
using Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using Newtonsoft.Json;
using MessagePack;
using ReactiveUI;
using SpanJson;
using SpanJson.Resolvers;
using Timer = System.Timers.Timer;

internal sealed partial class BraroroCloudConfig
{
	/// <summary>
	/// Returns false only when the journal refuses the entry. The account scope is captured before
	/// the await and compared again under the gate, so local-level state changes only if the
	/// account did not switch and that account created the level.
	/// </summary>
	public async Task<bool> KeepLocalLevelAfterQuotaAsync(PriceLevelSyncJournal journal, PriceLevelSyncJournalEntry entry, int limit)
	{
		var deviceId = this.CurrentNetworkScope();

		if (!await journal.KeepLocalAfterQuotaAsync(entry).ConfigureAwait(false))
			return false;

		var showLimit = false;
		using (this._synchronizationGate.EnterScope())
		{
			if (string.Equals(deviceId, this.CurrentNetworkScope(), StringComparison.Ordinal)
				&& this._locallyCreatedLevels.TryGetValue(entry.Level.Id, out var owner)
				&& string.Equals(owner, deviceId, StringComparison.Ordinal))
			{
				this._locallyCreatedLevels.Remove(entry.Level.Id);
				// The limit notice is suppressed when this account already made the new-levels
				// decision; it is shown after the lock is released.
				showLimit = !string.Equals(this._newLevelsDecisionScope, deviceId, StringComparison.Ordinal);
				PriceLevelsStorage.DefaultHasPush = false;
				this.UseLocalLevelsAfterQuota();
			}
		}

		this.ApplyLevelsSnapshot();
		if (showLimit)
			ProgramCore.ShowSignalPushLimit(limit);

		return true;
	}

	private async Task<SectionSnapshot<BraroroPriceLevelConfig>?> FetchLevelsAsync()
	{
		// The token is linked to the periodic-sync source, so stopping periodic sync also aborts
		// this fetch; SectionRequestTimeout bounds the fetch otherwise.
		using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(this._periodicSyncCancellation.Token);
		cancellation.CancelAfter(SectionRequestTimeout);
		return await this.FetchSectionAsync<BraroroPriceLevelConfig>(BraroroCloudConfigSectionType.LEVELS, cancellation).ConfigureAwait(false);
	}

	/// <summary>
	/// Makes up to three attempts. Returns null on a session change, on device sync being disabled
	/// meanwhile, on a failed fetch, or once every attempt is rejected.
	/// </summary>
	private async Task<BraroroCloudConfigFullSyncResult?> WaitRemoteDataArrivedAsync(SnapshotLoad load, string caller)
	{
		var serverId = load.Generation;
		var deviceId = load.Account;
		var sections = load.Sections;
		var loadLevels = this.IsDeviceSyncEnabled && sections.HasFlag(BraroroCloudConfigSectionType.LEVELS);

		for (var applyAttempt = 0; applyAttempt < 3; applyAttempt++)
		{
			long? observedRevision;

			using (this._synchronizationGate.EnterScope())
			{
				if (!this.IsCurrentSession(serverId, deviceId) || (loadLevels && !this.IsDeviceSyncEnabled))
					return null;

				// This revision is recorded before the fetch so that local edits made while the
				// request was in flight can be detected afterwards.
				observedRevision = this._levelsRevision;
			}

			var levelsResponse = loadLevels
				? await this.FetchLevelsAsync().ConfigureAwait(false)
				: null;

			if (!this.IsCurrentSession(serverId, deviceId) || (loadLevels && levelsResponse == null))
				return null;

			using (this._synchronizationGate.EnterScope())
			{
				if (!this.IsCurrentSession(serverId, deviceId) || (loadLevels && !this.IsDeviceSyncEnabled))
					return null;

				if (levelsResponse != null
					&& !this.TryApplyLevelsSnapshot(levelsResponse.Items, levelsResponse.Version, levelsResponse.LevelsRevision))
				{
					ProgramCore.LogManager.Logging(
						AppNotification.CloudSyncStageDiagnostic,
						new object[]
						{
							serverId,
							"snapshot-rejected",
							$"caller={caller}; attempt={applyAttempt + 1}; serverVersion={levelsResponse.Version}; localVersion={this.LevelsVersion}; observedRevision={levelsResponse.LevelsRevision}; currentRevision={this.LevelsRevision}"
						},
						null);

					// A rejected snapshot is retried when nothing changed locally or nothing is
					// pending upload. Otherwise newer local edits explain the rejection, and the
					// method falls through to return a result.
					if (this._levelsRevision == observedRevision || this.CreateLevelsUpload(out _) == null)
						continue;
				}

				this._fullSyncResult ??= new BraroroCloudConfigFullSyncResult();
				// The levels list is copied, so the caller never holds the shared _fullSyncResult
				// list.
				return new BraroroCloudConfigFullSyncResult { Levels = this._fullSyncResult.Levels?.ToList() };
			}
		}

		return null;
	}

	public async Task<BraroroCloudConfigFullSyncResult?> FullSyncWaitedAsync(BraroroCloudConfigSectionType sectionsToLoad, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
	{
		if (sectionsToLoad.HasFlag(BraroroCloudConfigSectionType.LEVELS) && !this.IsDeviceSyncEnabled)
			return null;

		var serverId = this._operationGeneration;
		var deviceId = this.CurrentNetworkScope();

		for (var applyAttempt = 0; applyAttempt < 3; applyAttempt++)
		{
			SnapshotLoad request;
			var created = false;

			using (this._synchronizationGate.EnterScope())
			{
				if (!this.IsCurrentSession(serverId, deviceId))
					return null;

				// The pending load is reused only if generation, account and sections all match; a
				// request for different sections replaces it.
				created = this._pendingFullSyncLoad == null
					|| this._pendingFullSyncLoad.Generation != serverId
					|| !string.Equals(this._pendingFullSyncLoad.Account, deviceId, StringComparison.Ordinal)
					|| this._pendingFullSyncLoad.Sections != sectionsToLoad;

				request = created
					? new SnapshotLoad(serverId, deviceId, sectionsToLoad)
					: this._pendingFullSyncLoad!;
				if (created)
					this._pendingFullSyncLoad = request;
			}

			if (created)
				_ = this.RunFullSyncLoadAsync(request, caller);

			var result = await request.SnapshotLoadedTask.Task.ConfigureAwait(false);
			using (this._synchronizationGate.EnterScope())
			{
				if (result == null || !this.IsCurrentSession(serverId, deviceId))
					return null;

				if (sectionsToLoad.HasFlag(BraroroCloudConfigSectionType.LEVELS))
				{
					if (!this.IsDeviceSyncEnabled)
						return null;

					// For levels, the returned data is the current local upload set. If none
					// exists, the loop tries again.
					var levels = this.CreateLevelsUpload(out var profileRevision);
					if (levels == null)
						continue;

					result = new BraroroCloudConfigFullSyncResult { Levels = levels.Levels };
				}

				return result;
			}
		}

		// Reached only after three attempts found no upload set.
		return null;
	}
}
