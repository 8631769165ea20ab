/*
 * Keeps cloud price-level sync consistent between the server snapshot, a per-account on-disk
 * journal of pending local changes, and the price levels held by each exchange's symbols. Reads
 * and writes of the snapshot and of the current journal go through _synchronizationGate. Long
 * operations capture _operationGeneration and the network scope first, then recheck both with
 * IsCurrentSession and stop once either changes. ReloadExchangeLevels reconciles symbols with the
 * snapshot and then replays the journal through ResendJournalEntries. CollectLocalLevels builds
 * the upload set from in-memory symbols, with database rows as a fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.Mappers;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.TradingSystem.Braroro
{
    internal sealed partial class BraroroCloudConfig
    {
        private sealed partial record Empty<T>(List<T> Items, long? Version, long Timestamp);
        /// <summary>
        /// Returns a copy of the snapshot levels only while the snapshot version still equals
        /// LevelsVersion, and null otherwise. The revision is read under the same lock, so the
        /// caller gets a value that matches the returned snapshot.
        /// </summary>
        private BraroroCloudConfigFullSyncResult? CreateLevelsUpload(out long revision)
        {
            lock (_synchronizationGate)
            {
                revision = _levelsRevision;
                BraroroCloudConfigFullSyncResult? snapshot = null;
                if (HasSnapshotLevels() && _snapshotVersion == LevelsVersion)
                {
                    // The list is copied inside the lock, so UpdateSnapshotLevel cannot change it
                    // while the caller serializes it.
                    snapshot = new()
                    {
                        Levels = new(_fullSyncResult!.Levels)
                    };
                }
                return snapshot;
            }
        }
        /// <summary>
        /// Returns false when there is no current snapshot. An entry also counts as confirmed when
        /// the server copy has a newer timestamp. If the server has no level with that Id, the
        /// lifted comparison is false, so only PriceLevelSyncJournal.IsConfirmed decides.
        /// </summary>
        private bool IsConfirmedByServer(PriceLevelSyncJournalEntry entry)
        {
            lock (_synchronizationGate)
            {
                if (!HasSnapshotLevels() || _snapshotVersion != LevelsVersion) return false;
                var confirmed = _fullSyncResult!.Levels.Find(l => l.Id == entry.Level.Id);
                return PriceLevelSyncJournal.IsConfirmed(entry, confirmed)
                    || confirmed?.Timestamp > entry.Level.Timestamp;
            }
        }
        /// <summary>
        /// Installs the new completion source before completing the old one, so a woken waiter that
        /// waits again gets the next signal. RunContinuationsAsynchronously keeps those
        /// continuations off the calling thread.
        /// </summary>
        private void SignalLevelsChanged()
        {
            TaskCompletionSource<bool>? completion;
            completion = appliedSignal;
            appliedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
            completion.TrySetResult(true);
        }
        private bool IsCurrentSession(int generation, string account)
        {
            return generation == _operationGeneration && string.Equals(account, CurrentNetworkScope(), StringComparison.Ordinal);
        }
        /// <summary>
        /// Clears the client, scope and proxy together under _clientGate, so no caller sees a proxy
        /// or scope without its client.
        /// </summary>
        private void ResetClient()
        {
            lock (_clientGate)
            {
                _client?.Dispose();
                _client = null;
                _clientScope = null;
                _clientProxy = null;
            }
        }
        private void EnsureJournal()
        {
            GetJournal(CurrentNetworkScope());
        }
        /// <summary>
        /// Works in three steps. First it takes the fast path to the current journal, then it finds
        /// or creates a cached journal for the account, and last it publishes that journal only if
        /// the account is still current. The file name is the hex SHA-256 of the account's UTF-8
        /// bytes, which gives 64 characters under CloudLevels.
        /// </summary>
        private PriceLevelSyncJournal GetJournal(string account)
        {
            PriceLevelSyncJournal pending;
            lock (_synchronizationGate)
            {
                if (string.Equals(_journalScope, account, StringComparison.Ordinal) && _journal is not null) return _journal;
            }
            try
            {
                lock (_deviceJournalsGate)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    if (!_deviceJournals.TryGetValue(account, out pending!))
                    {
                        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)));
                        pending = new(Path.Combine(ProgramCore.SavingManager.SettingsPath, "CloudLevels", hash + ".json"));
                        _deviceJournals.Add(account, pending);
                    }
                }
            }
            catch
            {
                // Only a failure for the current account marks initialization as rejected and
                // shows an error, and the exception is rethrown in every case.
                if (string.Equals(account, CurrentNetworkScope(), StringComparison.Ordinal))
                {
                    IsInitializationRejected = true;
                    SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
                }
                throw;
            }
            lock (_synchronizationGate)
            {
                // This is checked again because another thread may have published a journal
                // between the two locks. A journal for an account that is no longer current is
                // returned to the caller but not cached.
                if (string.Equals(_journalScope, account, StringComparison.Ordinal) && _journal is not null) return _journal;
                if (string.Equals(account, CurrentNetworkScope(), StringComparison.Ordinal))
                {
                    _journal = pending;
                    _journalScope = account;
                }
            }
            return pending;
        }
        /// <summary>
        /// Does nothing for a stale session. A 400 or 403 status sets IsInitializationRejected
        /// through |=, so a later call never clears it here. The server's own error message is used
        /// when it is present, otherwise the localized fallback.
        /// </summary>
        private void ReportFailedResponse(HttpResponseMessage response, byte[] resultBody, int generation, string account, bool is400OnUnavailableLimits = false)
        {
            if (!IsCurrentSession(generation, account)) return;
            IsInitializationRejected |= response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden;
            if (is400OnUnavailableLimits && response.StatusCode == HttpStatusCode.BadRequest)
            {
                _LK.UserLimits.Invalidate();
            }
            var errorMessage = BraroroCloudConfigParser.ParseErrorMessage(resultBody);
            SetSynchronizationError(string.IsNullOrWhiteSpace(errorMessage) ? ProgramCore.Localizer["PublicWalletConnectionFailed"] : errorMessage);
        }
        private void SetSynchronizationError(string? message)
        {
            SynchronizationError = message;
            SynchronizationStateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Only online, non-delete entries are rolled back in the journal and followed by a
        /// reapplied snapshot. The notification shows the current SynchronizationError, so set it
        /// first to show a specific message.
        /// </summary>
        private void RejectJournalEntry(PriceLevelSyncJournal journal, PriceLevelSyncJournalEntry entry, bool notify = true)
        {
            if (!entry.IsOffline && !entry.Deleted)
            {
                journal.Reject(entry);
                ApplyLevelsSnapshot();
            }
            if (notify) ProgramCore.Notifier.Publish(AppNotification.SignalLevelSaveFailed, new NotificationSettings(NotificationType.Both), SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"]);
        }
        /// <summary>
        /// Does nothing without a snapshot. A create or update that is older than the stored copy
        /// is dropped: if the stored timestamp is 200 and the incoming one is 150, nothing changes.
        /// A delete always removes the level by Id.
        /// </summary>
        private void UpdateSnapshotLevel(BraroroPriceLevelConfig level, BraroroCloudConfigAction action)
        {
            lock (_synchronizationGate)
            {
                if (_fullSyncResult?.Levels is not List<BraroroPriceLevelConfig> levels) return;
                var current = levels.Find(l => l.Id == level.Id);
                if (action != BraroroCloudConfigAction.DELETE && current is not null && current.Timestamp > level.Timestamp) return;
                levels.RemoveAll(l => l.Id == level.Id);
                if (action != BraroroCloudConfigAction.DELETE) levels.Add(level);
            }
        }
        /// <summary>
        /// When sync or levels are off, or no snapshot exists, only the journal is replayed.
        /// Otherwise the apply scope is held while stale cloud-sourced levels are removed, server
        /// levels are applied and the journal is replayed. The session is rechecked before each
        /// symbol and each level.
        /// </summary>
        private void ReloadExchangeLevels(ExchangeType exchangeType)
        {
            var storage = TradingCore.ExchangeStorage;
            if (!storage.Contains(exchangeType)) return;
            if (!IsDeviceSyncEnabled || !AreLevelsEnabled || _fullSyncResult?.Levels is null)
            {
                ResendJournalEntries(exchangeType);
                return;
            }
            var generation = _operationGeneration;
            var account = CurrentNetworkScope();
            IExchange exchange = storage[exchangeType];
            EnterApplyScope();
            try
            {
                BraroroPriceLevelConfig[] levels;
                var cloudExchange = ExchangeTypeUtility.GetCloudLK(exchangeType);
                lock (_synchronizationGate)
                {
                    if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled || _fullSyncResult?.Levels is null) return;
                    // Copies the levels under the lock, so the loops below never iterate the
                    // shared list.
                    levels = [.. _fullSyncResult.Levels.Where(i => i.Exchange == cloudExchange)];
                }
                HashSet<Guid> ids = [.. levels.Select(l => l.Id)];
                foreach (var localSymbol in exchange.SymbolStorage!.GetSymbols(false))
                {
                    if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled) return;
                    // Levels without a SourceId are local-only and are kept. A cloud-sourced level
                    // goes only when the server no longer has it.
                    var stale = localSymbol.PriceLevels.Where(l => l.SourceId is not null && !ids.Contains(l.SourceId.Value)).ToArray();
                    localSymbol.PriceLevels.Remove(stale, false);
                }
                foreach (var level in levels)
                {
                    if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled) return;
                    // Skips levels that have an unsent local change, so that change is not
                    // overwritten.
                    if (!IsOwnPendingLevelChange(level.Id)) ApplyLevel(BraroroCloudConfigAction.CREATE, exchangeType, level, true);
                }
                ResendJournalEntries(exchangeType);
            }
            finally
            {
                ExitApplyScope();
            }
        }
        /// <summary>
        /// Needs an API key to run. Failures are recorded as the sync error and logged instead of
        /// thrown.
        /// </summary>
        private void ResendJournalEntries(ExchangeType exchangeType)
        {
            if (string.IsNullOrEmpty(ApiKey)) return;
            try
            {
                var journal = GetJournal(CurrentNetworkScope());
                foreach (var entry in journal.Snapshot())
                {
                    // Skips a deleted entry when sync is disabled and a snapshot is present, so
                    // the delete is not applied.
                    if (entry.Deleted && entry.IsSynchronizationDisabled && IsDeviceSyncEnabled && _fullSyncResult?.Levels is not null) continue;
                    // When a pending change turned a level into a SERVER_ALERT, the previous level
                    // is applied instead.
                    var level = !entry.Deleted && entry.Level.LevelType == BraroroPriceLevelType.SERVER_ALERT && entry.PreviousLevel is not null && entry.PreviousLevel.LevelType != BraroroPriceLevelType.SERVER_ALERT ? entry.PreviousLevel : entry.Level;
                    ApplyLevel(entry.Deleted ? BraroroCloudConfigAction.DELETE : BraroroCloudConfigAction.CREATE, exchangeType, level, true, true);
                }
            }
            catch (Exception ex)
            {
                SetSynchronizationError(ex.Message);
                ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
            }
        }
        private void EnterApplyScope()
        {
            // This nesting counter is raised here, and ExitApplyScope in a finally must lower it
            // again.
            _pushWriteReentry.Value++;
        }
        private void ExitApplyScope()
        {
            _pushWriteReentry.Value--;
        }
        private void ApplyLevelsVersion(BraroroCloudConfigSectionType section, BraroroCloudConfigSettingsResponse? parsed)
        {
            if (parsed is null) return;
            // Only a version carried by the LEVELS section is acknowledged.
            if (section == BraroroCloudConfigSectionType.LEVELS && parsed.Levels?.Version is long v) ApplyAckedVersion(BraroroCloudConfigSectionType.LEVELS, v);
        }
        private void OnLevelsRefreshTimer(object? state)
        {
            if (!IsDeviceSyncEnabled || !AreLevelsEnabled) return;
            // The token is cancelled either by periodic-sync shutdown or after 15 seconds. The
            // call is fire-and-forget and receives the source so that it can dispose it.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_periodicSyncCancellation.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            _ = SyncServerTimeAndDisposeAsync(cts);
        }
        /// <summary>
        /// Adds in-memory levels first, keyed by Id, so a later duplicate replaces an earlier one.
        /// Symbol, type and exchange are stamped onto each level before conversion.
        /// </summary>
        private List<BraroroPriceLevelConfig> CollectLocalLevels()
        {
            var snapshot = new Dictionary<Guid, BraroroPriceLevelConfig>();
            HashSet<(string Exchange, BraroroSymbolType SymbolType, string Symbol)> exchangeSymbols = [];
            foreach (var exchange in TradingCore.ExchangeStorage!)
            {
                foreach (var symbol in exchange.SymbolStorage!.GetSymbols(false))
                {
                    if (symbol.WasLoaded) exchangeSymbols.Add((ExchangeTypeUtility.GetCloudLK(symbol.Exchange), BraroroEnumConverters.ConvertSymbolType(symbol.Type), symbol.Name));
                    foreach (var volatileLevel in symbol.PriceLevels)
                    {
                        volatileLevel.SymbolName = symbol.Name;
                        volatileLevel.SymbolType = symbol.Type;
                        volatileLevel.ExchangeType = symbol.Exchange;
                        var cloudLevel = new BraroroPriceLevelConfig(volatileLevel);
                        snapshot[cloudLevel.Id] = cloudLevel;
                    }
                }
            }
            using ExchangeDBContext dbContext = new(null);
            foreach (var dbLevel in dbContext.DOMPriceLevels)
            {
                if (!string.IsNullOrEmpty(dbLevel.SymbolName))
                {
                    var cloudLevel = new BraroroPriceLevelConfig(dbLevel.GetSource());
                    // Uses a database row only if its symbol is not loaded in memory and its Id is
                    // not present yet. For a loaded symbol, the in-memory levels win.
                    if (!exchangeSymbols.Contains((cloudLevel.Exchange, cloudLevel.SymbolType, cloudLevel.Symbol))) snapshot.TryAdd(cloudLevel.Id, cloudLevel);
                }
            }
            return [.. snapshot.Values];
        }
    }
}
