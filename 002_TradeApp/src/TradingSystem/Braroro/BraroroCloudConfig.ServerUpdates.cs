/*
 * Applies server-pushed cloud-config changes for price levels and server settings, and holds small
 * helpers for paged REST fetches and socket acknowledgements. ApplyServerLevelUpdateAsync waits on
 * _fullLoadGate and then, under _synchronizationGate, does one of three things: it patches levels
 * in place, applies a version-chained update to the snapshot, or invalidates the snapshot and
 * reloads it by full sync after leaving the lock. The generation and account captured at the start
 * are checked again and again, so work from an older session stops. ApplyServerSettingsAsync
 * either switches level sync off at once or fetches settings under a timeout.
 */
using MessagePack;
using MessagePack.Internal;
using Newtonsoft.Json;
using SpanJson;
using System.Net;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Extensions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
	/// <summary>
	/// Holds the credentials, owning instance, client, generation and account that every page
	/// request of one section fetch shares.
	/// </summary>
	private sealed class SectionFetchContext<T>
	{
		public string apiKey;

		public string secretKey;

		public BraroroCloudConfig braroroCloudConfig;

		public int generation;

		public string account;

		public BraroroMultiEndpointApiClient client;
	}

	private sealed class SectionPageRequest<T>
	{
		public string queryParamsStr;

		public Guid requestId;

		public int attempt;

		public int currentPage;

		public SectionFetchContext<T> context;

		/// <summary>
		/// Increments attempt before sending, so the first call sends attempt 1. A success status
		/// is deserialized with SpanJson. A 400 or 403 is reported through ReportFailedResponse and
		/// gives null. Any other status, or a null response, throws. The response is disposed in
		/// finally on every path.
		/// </summary>
		internal async ValueTask<BraroroCloudConfigResponse<T>> FetchPageAsync(CancellationToken ct)
		{
			HttpResponseMessage response;
			int attempt = this.attempt + 1;
			this.attempt = attempt;
			response = await BraroroCloudConfig.SendRequestAsync(this.context.client, "/v1/terminal/cloud_config/", this.queryParamsStr, this.context.apiKey, this.context.secretKey, HttpMethod.Get, null, false, BraroroSignatureVersion.V2, ct, this.requestId, attempt, "FetchSectionAsync").ConfigureAwait(continueOnCapturedContext: false);
			try
			{
				// The body is read before the status is checked so that ReportFailedResponse can
				// receive it; a null response yields an empty array.
				byte[] data = ((response == null) ? Array.Empty<byte>() : (await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(continueOnCapturedContext: false)));
				if (response?.IsSuccessStatusCode ?? false)
				{
					return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigResponse<T>>(data);
				}
				if (response != null && (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Forbidden))
				{
					context.braroroCloudConfig.ReportFailedResponse(response, data, context.generation, context.account, false);
					return null;
				}
				throw new HttpRequestException(string.Format("Cloud config page {0} fetch failed, status {1}", currentPage, (int?)response?.StatusCode));
			}
			finally
			{
				if (response != null)
				{
					response.Dispose();
				}
			}
		}
	}

	/// <summary>
	/// Wraps a BraroroLK to read its socket status and to send a section update, waiting up to
	/// SocketAckTimeout for the acknowledgement.
	/// </summary>
	private sealed class SocketAccess
	{
		public BraroroLK BraroroLK;

		internal ConnectionStatus GetSocketStatus()
		{
			return this.BraroroLK.BraroroSocket.SocketStatus;
		}

		internal Task<BraroroCloudConfigClientUpdateMessage?> SendUpdateAndAwaitAckAsync(BraroroCloudConfigSectionType section, BraroroSocketRequest request, CancellationToken token)
		{
			return this.BraroroLK.BraroroSocket.SendCloudConfigUpdateAndAwaitAck(section, request, BraroroCloudConfig.SocketAckTimeout, token);
		}
	}

	/// <summary>
	/// Each predicate matches a config whose Id equals settingsData.ID.
	/// </summary>
	private sealed class LevelIdMatch
	{
		public PriceLevel settingsData;

		internal bool MatchesId(BraroroPriceLevelConfig item)
		{
			return item.Id == this.settingsData.ID;
		}

		internal bool MatchesIdSecond(BraroroPriceLevelConfig item)
		{
			return item.Id == this.settingsData.ID;
		}

		internal bool MatchesIdThird(BraroroPriceLevelConfig item)
		{
			return item.Id == this.settingsData.ID;
		}

		internal bool MatchesIdFourth(BraroroPriceLevelConfig item)
		{
			return item.Id == this.settingsData.ID;
		}
	}

	internal async Task ApplyServerLevelUpdateAsync(BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig> update, CancellationToken cancellationToken)
	{
		// Returns without taking any lock when device sync or levels are disabled.
		if (!IsDeviceSyncEnabled || !AreLevelsEnabled)
		{
			return;
		}
		// Generation, account and revision are captured before the lock is awaited; IsCurrentSession
		// later compares them to spot a switch made in the meantime.
		int generation = _operationGeneration;
		string account = CurrentNetworkScope();
		long revision = LevelsRevision;
		using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _periodicSyncCancellation.Token);
		bool lockTaken = false;
		try
		{
			await _fullLoadGate.WaitAsync(linkedCts.Token).ConfigureAwait(continueOnCapturedContext: false);
			lockTaken = true;
			// Rechecked after the wait because the session may have switched while this call was
			// queued.
			if (!IsDeviceSyncEnabled || !IsCurrentSession(generation, account))
			{
				return;
			}
			bool needsRecovery;
			lock (_synchronizationGate)
			{
				// An update carrying the version the snapshot already has is treated as applied;
				// the finally block still releases _fullLoadGate.
				if (HasSnapshotLevels() && update.NewVersion == _snapshotVersion)
				{
					return;
				}
				// False when Data is null or any item lacks SettingsData; such updates skip the
				// in-place patch and the incremental path, so they end in recovery.
				bool dataComplete = update.Data != null && !Array.Exists(update.Data, (BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig> item) => item.SettingsData == null);
				if (dataComplete && CanApplyRestrictedServerPatch(update, revision))
				{
					BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig>[] entries = update.Data;
					for (int i = 0; i < entries.Length; i++)
					{
						BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig> updateEntry = entries[i];
						if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled)
						{
							return;
						}
						if (!IsOwnPendingLevelChange(updateEntry.SettingsData.Id))
						{
							// A matching local level is preferred over the server payload, and
							// levels with a pending change from this client are skipped.
							BraroroPriceLevelConfig existingLevel = _fullSyncResult.Levels.Find((BraroroPriceLevelConfig level) => IsSameLevel(level, updateEntry.SettingsData));
							ApplyLevel(updateEntry.Action, null, existingLevel ?? updateEntry.SettingsData, true);
						}
					}
					return;
				}
				InvalidateLimitsForServerUpdate(update);
				needsRecovery = true;
				// The incremental path applies only when the update chains from the snapshot.
				// Example: with snapshot 7, prev 7 and new 8, needsRecovery becomes false. With
				// new 6 it stays true. If prev is 5, a version was missed and recovery runs.
				if (dataComplete && HasSnapshotLevels() && update.NewVersion.HasValue && update.PrevVersion == _snapshotVersion)
				{
					needsRecovery = update.NewVersion < _snapshotVersion;
				}
				if (!needsRecovery && update.Data != null)
				{
					foreach (BraroroCloudConfigServerUpdateItem<BraroroPriceLevelConfig> updateItem in update.Data)
					{
						if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled)
						{
							return;
						}
						if (!IsOwnPendingLevelChange(updateItem.SettingsData.Id))
						{
							ApplyLevel(updateItem.Action, null, updateItem.SettingsData, false);
						}
						// The snapshot takes every item, including those skipped above as own
						// pending changes.
						UpdateSnapshotLevel(updateItem.SettingsData, updateItem.Action);
					}
					if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled)
					{
						return;
					}
					// The version advances only after all items are applied and the session is
					// still current.
					_snapshotVersion = update.NewVersion;
					ApplyAckedVersion(update.Section, update.NewVersion);
					ApplyLevelTrackedCount();
					SignalLevelsChanged();
				}
				else
				{
					needsRecovery = true;
					InvalidateLevelsSnapshot("ApplyServerLevelUpdateAsync");
				}
			}
			// The snapshot reload runs outside _synchronizationGate, so the lock is not held while awaiting
			// the server; _fullLoadGate still keeps other updates out.
			if (needsRecovery)
			{
				// WaitAsync lets cancellation end the wait for the full sync; the result is
				// applied only if the session did not change.
				BraroroCloudConfigFullSyncResult result = await FullSyncWaitedAsync(BraroroCloudConfigSectionType.LEVELS, "ApplyServerLevelUpdateAsync:server_event_recovery").WaitAsync(linkedCts.Token).ConfigureAwait(continueOnCapturedContext: false);
				if (result?.Levels != null && IsCurrentSession(generation, account) && IsDeviceSyncEnabled)
				{
					ApplyLevelsSnapshot();
				}
			}
		}
		catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			// The snapshot is invalidated only for the session that started this call, so a
			// failure does not disturb a newer session.
			if (IsCurrentSession(generation, account))
			{
				InvalidateLevelsSnapshot("ApplyServerLevelUpdateAsync");
			}
			ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, exception);
		}
		finally
		{
			if (lockTaken)
			{
				// The gate is released only if the wait succeeded; a cancelled wait never acquired
				// it.
				_fullLoadGate.Release();
			}
		}
	}

	internal async Task ApplyServerSettingsAsync(bool enabled, CancellationToken cancellationToken)
	{
		if (cancellationToken.IsCancellationRequested)
		{
			return;
		}
		if (!enabled)
		{
			// Disabling needs no server call: the flag, scope and device setting change at once,
			// and the snapshot is reapplied.
			AreLevelsEnabled = false;
			_settingsScope = CurrentNetworkScope();
			await SetDeviceLevelSyncEnabledAsync(enabled: false).ConfigureAwait(continueOnCapturedContext: false);
			ApplyLevelsSnapshot();
			return;
		}
		using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _periodicSyncCancellation.Token);
		// Enabling is bounded by MigrationTimeout and ends early if _periodicSyncCancellation is cancelled.
		linkedCts.CancelAfter(MigrationTimeout);
		int generation = _operationGeneration;
		string account = CurrentNetworkScope();
		try
		{
			BraroroCloudConfigSettingsResponse settings = await GetSettingsAsync(GetApiClient(), linkedCts, "ApplyServerSettingsAsync").ConfigureAwait(continueOnCapturedContext: false);
			if (linkedCts.IsCancellationRequested || !IsCurrentSession(generation, account))
			{
				return;
			}
			if (settings == null)
			{
				// An existing synchronization error is kept; otherwise the connection-failed text
				// is set.
				SetSynchronizationError(SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"]);
				return;
			}
			// If levels are disabled once the settings have been fetched, device sync is switched
			// off and the snapshot is reapplied.
			if (!AreLevelsEnabled)
			{
				await SetDeviceLevelSyncEnabledAsync(enabled: false).ConfigureAwait(continueOnCapturedContext: false);
				ApplyLevelsSnapshot();
			}
		}
		catch (Exception exception)
		{
			ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, exception);
			// The error is shown only if the session that started the call is still current.
			if (IsCurrentSession(generation, account))
			{
				SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
			}
		}
	}
}
