namespace TradeApp.TradingSystem.Braroro;

using System.Reactive.Linq;
using System.Security;
using Models;
using Models.TradingSystem;
using Models.TradingSystem.Enums;
using Models.TradingSystem.PriceLevels;
using Core;
using Models.Notification;
using Models.TradingSystem.Braroro.Proto;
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
	public async Task<bool> KeepLocalLevelAfterQuotaAsync(PriceLevelSyncJournal journal, PriceLevelSyncJournalEntry entry, int limit)
	{
		var deviceId = this.GetCurrentDeviceId();

		if (!await journal.KeepLocalAfterQuotaAsync(entry).ConfigureAwait(false))
			return false;

		var showLimit = false;
		using (this._mainLock.EnterScope())
		{
			// The device is read again under the lock so that a device switch during the journal
			// await cancels the local fallback; the push owner entry is removed only when it still
			// belongs to this device.
			if (string.Equals(deviceId, this.GetCurrentDeviceId(), StringComparison.Ordinal)
				&& this._levelPushOwners.Remove(entry.Level.Id, out var owner)
				&& string.Equals(owner, deviceId, StringComparison.Ordinal))
			{
				// The limit notice is shown only on a non-primary device.
				showLimit = !string.Equals(this._primaryDeviceId, deviceId, StringComparison.Ordinal);
				PriceLevelsStorage.DefaultHasPush = false;
				this.UseLocalLevelsAfterQuota();
			}
		}

		// Applied outside the lock, after the push state has changed, so the snapshot reflects
		// local-only levels.
		this.ApplyLevelsSnapshot();
		if (showLimit)
			ProgramCore.ShowSignalPushLimit(limit);

		return true;
	}

	private async Task<SectionSnapshot<BraroroPriceLevelConfig>> FetchLevelsAsync()
	{
		using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(this._lifetimeCts.Token);
		cancellation.CancelAfter(SectionRequestTimeout);
		return await this.SyncSectionFromServer<BraroroPriceLevelConfig>(BraroroCloudConfigSectionType.LEVELS, cancellation).ConfigureAwait(false);
	}

	public async Task<BraroroCloudConfigFullSyncResult?> WaitRemoteDataArrivedAsync(FullSyncRequest load, string caller)
	{
		var serverId = load.GetServerId();
		var deviceId = load.GetDeviceId();
		var sections = load.GetSections();
		var loadLevels = this.IsDeviceSyncEnabled && sections.HasFlag(BraroroCloudConfigSectionType.LEVELS);

		// At most three fetch and apply rounds; after that null is returned.
		for (var applyAttempt = 0; applyAttempt < 3; applyAttempt++)
		{
			long? observedRevision;

			using (this._mainLock.EnterScope())
			{
				// Device sync can be turned off while the fetch runs, so the terminal and sync
				// state are checked before the fetch, after it and again under the lock.
				if (!this.IsTriggerMatchesCurrentTerminal(serverId, deviceId) || (loadLevels && !this.IsDeviceSyncEnabled))
					return null;

				// Remembered so a rejected snapshot can tell whether another writer advanced the
				// revision in the meantime.
				observedRevision = this._levelsSnapshotRevision;
			}

			var levelsResponse = loadLevels
				? await this.FetchLevelsAsync().ConfigureAwait(false)
				: null;

			if (!this.IsTriggerMatchesCurrentTerminal(serverId, deviceId) || (loadLevels && levelsResponse == null))
				return null;

			using (this._mainLock.EnterScope())
			{
				if (!this.IsTriggerMatchesCurrentTerminal(serverId, deviceId) || (loadLevels && !this.IsDeviceSyncEnabled))
					return null;

				if (levelsResponse != null
					&& !this.TryApplyLevelsSnapshot(levelsResponse.Items, levelsResponse.Version, levelsResponse.GetObservedRevision()))
				{
					ProgramCore.LogManager.Logging(
						AppNotification.CloudSyncStageDiagnostic,
						new object[]
						{
							serverId,
							"snapshot-rejected",
							$"caller={caller}; attempt={applyAttempt + 1}; serverVersion={levelsResponse.Version}; localVersion={this.LevelsVersion}; observedRevision={levelsResponse.GetObservedRevision()}; currentRevision={this.LevelsRevision}"
						},
						null);

					// A rejected snapshot is retried only when the local levels revision has not
					// moved since the fetch began, or when no levels result can be built yet;
					// otherwise the newer local state is returned as is.
					if (this._levelsSnapshotRevision == observedRevision || this.BuildLevelsResult(out _) == null)
						continue;
				}

				this.LastReceivedOrWaitedData ??= new BraroroCloudConfigFullSyncResult();
				// A copy of the levels list is returned, so callers never share the stored list.
				return new BraroroCloudConfigFullSyncResult { Levels = this.LastReceivedOrWaitedData.Levels?.ToList() };
			}
		}

		return null;
	}

	public async Task<BraroroCloudConfigFullSyncResult?> FullSyncWaitedAsync(BraroroCloudConfigSectionType sectionsToLoad, string caller)
	{
		if (sectionsToLoad.HasFlag(BraroroCloudConfigSectionType.LEVELS) && !this.IsDeviceSyncEnabled)
			return null;

		var serverId = this._trackedServerId;
		var deviceId = this.GetCurrentDeviceId();

		for (var applyAttempt = 0; applyAttempt < 3; applyAttempt++)
		{
			FullSyncRequest request;
			var created = false;

			using (this._mainLock.EnterScope())
			{
				if (!this.IsTriggerMatchesCurrentTerminal(serverId, deviceId))
					return null;

				// An in-flight request is joined only when the server, device and section set all
				// match; any difference replaces it with a new request.
				created = this._pendingFullSync == null
					|| this._pendingFullSync.GetServerId() != serverId
					|| !string.Equals(this._pendingFullSync.GetDeviceId(), deviceId, StringComparison.Ordinal)
					|| this._pendingFullSync.GetSections() != sectionsToLoad;

				request = created
					? new FullSyncRequest(serverId, deviceId, sectionsToLoad)
					: this._pendingFullSync!;
				if (created)
					this._pendingFullSync = request;
			}

			// Started outside the lock, and only by the caller that created the request; the
			// others just await its completion.
			if (created)
				this.StartFullSyncRequest(request, caller);

			var result = await request.Completion.Task.ConfigureAwait(false);
			using (this._mainLock.EnterScope())
			{
				if (result == null || !this.IsTriggerMatchesCurrentTerminal(serverId, deviceId))
					return null;

				if (sectionsToLoad.HasFlag(BraroroCloudConfigSectionType.LEVELS))
				{
					if (!this.IsDeviceSyncEnabled)
						return null;

					var levels = this.BuildLevelsResult(out var profileRevision);
					// Levels not yet buildable means the applied data is incomplete, so another
					// round is made.
					if (levels == null)
						continue;

					result = new BraroroCloudConfigFullSyncResult { Levels = levels.Levels };
				}

				return result;
			}
		}

		return null;
	}
}
