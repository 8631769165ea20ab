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
        private BraroroCloudConfigFullSyncResult? CreateLevelsUpload(out long revision)
        {
            lock (WyN9Hwi48Qd)
            {
                revision = xBG93lZRwoh;
                BraroroCloudConfigFullSyncResult? snapshot = null;
                // An upload snapshot is made only when a server copy exists and its levels version
                // matches LevelsVersion; otherwise null is returned. The list is copied so the
                // upload does not see later changes.
                if (Hb290YoJR1C() && XNR9H2mnFip == LevelsVersion)
                {
                    snapshot = new()
                    {
                        Levels = new(Dd393RiZEPh!.Levels)
                    };
                }
                return snapshot;
            }
        }
        private bool IsConfirmedByServer(PriceLevelSyncJournalEntry entry)
        {
            lock (WyN9Hwi48Qd)
            {
                if (!Hb290YoJR1C() || XNR9H2mnFip != LevelsVersion) return false;
                var confirmed = Dd393RiZEPh!.Levels.Find(l => l.Id == entry.Level.Id);
                // A newer server timestamp also counts as confirmed, because the server has moved
                // past this entry.
                return PriceLevelSyncJournal.IsConfirmed(entry, confirmed)
                    || confirmed?.Timestamp > entry.Level.Timestamp;
            }
        }
        private void SignalLevelsChanged()
        {
            TaskCompletionSource<bool>? completion;
            // The old completion is swapped out before it is signalled, so a waiter that wakes up
            // waits on the new one. RunContinuationsAsynchronously keeps the waiters'
            // continuations off this thread.
            completion = cc39HzCJMHf;
            cc39HzCJMHf = new(TaskCreationOptions.RunContinuationsAsynchronously);
            completion.TrySetResult(true);
        }
        private bool IsCurrentSession(int generation, string account)
        {
            return generation == ye19HMuN7I4 && string.Equals(account, HWg9HBL3usl(), StringComparison.Ordinal);
        }
        private void ResetClient()
        {
            lock (qgM9HpN64t9)
            {
                c8M9HksqWqT?.Dispose();
                c8M9HksqWqT = null;
                DvS9HjNggCB = null;
                FPk9HUWhZgf = null;
            }
        }
        private void EnsureJournal()
        {
            GetJournal(HWg9HBL3usl());
        }
        private PriceLevelSyncJournal GetJournal(string account)
        {
            PriceLevelSyncJournal pending;
            lock (WyN9Hwi48Qd)
            {
                // Fast path with the current account's cached journal. The cache is checked again
                // under the same lock after creation, because another thread may have set it
                // meanwhile.
                if (string.Equals(lea9Hb6dpHC, account, StringComparison.Ordinal) && BXE9HFV63oA is not null) return BXE9HFV63oA;
            }
            try
            {
                lock (z6O9HLO15Jj)
                {
                    ObjectDisposedException.ThrowIf(lV69HGiLkwo, this);
                    if (!Emj9Hyb6CxI.TryGetValue(account, out pending!))
                    {
                        // The file name is a SHA-256 hex of the account, so the account text never
                        // appears in the path and always yields a valid file name.
                        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)));
                        pending = new(Path.Combine(ProgramCore.SavingManager.SettingsPath, "CloudLevels", hash + ".json"));
                        Emj9Hyb6CxI.Add(account, pending);
                    }
                }
            }
            catch
            {
                // A failure is reported only for the current account; the exception is always
                // rethrown.
                if (string.Equals(account, HWg9HBL3usl(), StringComparison.Ordinal))
                {
                    IsInitializationRejected = true;
                    SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
                }
                throw;
            }
            lock (WyN9Hwi48Qd)
            {
                if (string.Equals(lea9Hb6dpHC, account, StringComparison.Ordinal) && BXE9HFV63oA is not null) return BXE9HFV63oA;
                // Only the current account's journal is cached; a journal made for any other
                // account is returned but not cached.
                if (string.Equals(account, HWg9HBL3usl(), StringComparison.Ordinal))
                {
                    BXE9HFV63oA = pending;
                    lea9Hb6dpHC = account;
                }
            }
            return pending;
        }
        private void ReportFailedResponse(HttpResponseMessage response, byte[] resultBody, int generation, string account, bool is400OnUnavailableLimits = false)
        {
            if (!IsCurrentSession(generation, account)) return;
            // BadRequest and Forbidden mark initialization as rejected, and the flag is never
            // cleared here.
            IsInitializationRejected |= response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden;
            if (is400OnUnavailableLimits && response.StatusCode == HttpStatusCode.BadRequest)
            {
                v0A9H4ZUrd3.UserLimits.Invalidate();
            }
            var errorMessage = BraroroCloudConfigParser.ParseErrorMessage(resultBody);
            SetSynchronizationError(string.IsNullOrWhiteSpace(errorMessage) ? ProgramCore.Localizer["PublicWalletConnectionFailed"] : errorMessage);
        }
        private void SetSynchronizationError(string? message)
        {
            SynchronizationError = message;
            YrW937v4mSp?.Invoke(this, EventArgs.Empty);
        }
        private void RejectJournalEntry(PriceLevelSyncJournal journal, PriceLevelSyncJournalEntry entry, bool notify = true)
        {
            // Offline and deleted entries are not rolled back; only online edits are rejected and
            // the charts restored from the snapshot.
            if (!entry.IsOffline && !entry.Deleted)
            {
                journal.Reject(entry);
                ApplyLevelsSnapshot();
            }
            if (notify) ProgramCore.Notifier.Publish(AppNotification.SignalLevelSaveFailed, new NotificationSettings(NotificationType.Both), SynchronizationError ?? ProgramCore.Localizer["PublicWalletConnectionFailed"]);
        }
        private void UpdateSnapshotLevel(BraroroPriceLevelConfig level, BraroroCloudConfigAction action)
        {
            lock (WyN9Hwi48Qd)
            {
                if (Dd393RiZEPh?.Levels is not List<BraroroPriceLevelConfig> levels) return;
                var current = levels.Find(l => l.Id == level.Id);
                // An older incoming create or update never replaces a newer stored level, but a
                // delete always removes it.
                if (action != BraroroCloudConfigAction.DELETE && current is not null && current.Timestamp > level.Timestamp) return;
                levels.RemoveAll(l => l.Id == level.Id);
                if (action != BraroroCloudConfigAction.DELETE) levels.Add(level);
            }
        }
        private void ReloadExchangeLevels(ExchangeType exchangeType)
        {
            var storage = TradingCore.ExchangeStorage;
            if (!storage.Contains(exchangeType)) return;
            // With sync or levels off, or no server copy held, the charts are left as they are and
            // only pending journal changes are resent.
            if (!IsDeviceSyncEnabled || !AreLevelsEnabled || Dd393RiZEPh?.Levels is null)
            {
                ResendJournalEntries(exchangeType);
                return;
            }
            var generation = ye19HMuN7I4;
            var account = HWg9HBL3usl();
            IExchange exchange = storage[exchangeType];
            EnterApplyScope();
            try
            {
                BraroroPriceLevelConfig[] levels;
                var cloudExchange = ExchangeTypeUtility.GetCloudLK(exchangeType);
                lock (WyN9Hwi48Qd)
                {
                    if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled || Dd393RiZEPh?.Levels is null) return;
                    levels = [.. Dd393RiZEPh.Levels.Where(i => i.Exchange == cloudExchange)];
                }
                HashSet<Guid> ids = [.. levels.Select(l => l.Id)];
                // Stale removal runs before levels are applied, so a level whose id is gone from
                // the server copy leaves the chart even when no server level replaces it. Levels
                // with no SourceId never came from the server and are kept.
                foreach (var localSymbol in exchange.SymbolStorage!.GetSymbols(false))
                {
                    // The session and the settings are checked again before each step because they
                    // can change while the loop runs; on a change the method stops without
                    // resending.
                    if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled) return;
                    var stale = localSymbol.PriceLevels.Where(l => l.SourceId is not null && !ids.Contains(l.SourceId.Value)).ToArray();
                    localSymbol.PriceLevels.Remove(stale, false);
                }
                foreach (var level in levels)
                {
                    if (!IsCurrentSession(generation, account) || !IsDeviceSyncEnabled || !AreLevelsEnabled) return;
                    // A level with a pending change of this device's own is skipped so the server
                    // copy does not overwrite that local change before it is resent.
                    if (!IsOwnPendingLevelChange(level.Id)) ApplyLevel(BraroroCloudConfigAction.CREATE, exchangeType, level, true);
                }
                ResendJournalEntries(exchangeType);
            }
            finally
            {
                ExitApplyScope();
            }
        }
        private void ResendJournalEntries(ExchangeType exchangeType)
        {
            if (string.IsNullOrEmpty(ApiKey)) return;
            try
            {
                var journal = GetJournal(HWg9HBL3usl());
                foreach (var entry in journal.Snapshot())
                {
                    // A deletion made while sync was disabled is not resent once sync is on and a
                    // server copy exists; the reload above has already brought the chart in line
                    // with the server.
                    if (entry.Deleted && entry.IsSynchronizationDisabled && IsDeviceSyncEnabled && Dd393RiZEPh?.Levels is not null) continue;
                    // When an entry turned a level into a SERVER_ALERT, the previous non-alert
                    // form is resent instead of the alert.
                    var level = !entry.Deleted && entry.Level.LevelType == BraroroPriceLevelType.SERVER_ALERT && entry.PreviousLevel is not null && entry.PreviousLevel.LevelType != BraroroPriceLevelType.SERVER_ALERT ? entry.PreviousLevel : entry.Level;
                    UK990G7AI0k(entry.Deleted ? BraroroCloudConfigAction.DELETE : BraroroCloudConfigAction.CREATE, exchangeType, level, true, true);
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
            // Counter of nested apply scopes; increments and decrements must stay paired, which
            // the try/finally in the reload ensures.
            M4W9Hr16JDx.Value++;
        }
        private void ExitApplyScope()
        {
            M4W9Hr16JDx.Value--;
        }
        private void ApplyLevelsVersion(BraroroCloudConfigSectionType section, BraroroCloudConfigSettingsResponse? parsed)
        {
            if (parsed is null) return;
            if (section == BraroroCloudConfigSectionType.LEVELS && parsed.Levels?.Version is long v) ApplyAckedVersion(BraroroCloudConfigSectionType.LEVELS, v);
        }
        private void OnLevelsRefreshTimer(object? state)
        {
            if (!IsDeviceSyncEnabled || !AreLevelsEnabled) return;
            // A refresh is limited to 15 seconds and also ends when the linked token is cancelled.
            // The task is not awaited.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(h6g9HvnbLkO.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            _ = P4n9H0w0I6e(cts);
        }
        private List<BraroroPriceLevelConfig> CollectLocalLevels()
        {
            var snapshot = new Dictionary<Guid, BraroroPriceLevelConfig>();
            HashSet<(string Exchange, BraroroSymbolType SymbolType, string Symbol)> exchangeSymbols = [];
            foreach (var exchange in TradingCore.ExchangeStorage!)
            {
                foreach (var symbol in exchange.SymbolStorage!.GetSymbols(false))
                {
                    // Only loaded symbols mark their key as covered, so a symbol that never loaded
                    // still gets its levels from the database below.
                    if (symbol.WasLoaded) exchangeSymbols.Add((ExchangeTypeUtility.GetCloudLK(symbol.Exchange), BraroroEnumConverters.ConvertSymbolType(symbol.Type), symbol.Name));
                    foreach (var volatileLevel in symbol.PriceLevels)
                    {
                        // Symbol, type and exchange are written onto the level first because the
                        // cloud config is built from the level alone.
                        volatileLevel.SymbolName = symbol.Name;
                        volatileLevel.SymbolType = symbol.Type;
                        volatileLevel.ExchangeType = symbol.Exchange;
                        var cloudLevel = new BraroroPriceLevelConfig(volatileLevel);
                        snapshot[cloudLevel.Id] = cloudLevel;
                    }
                }
            }
            using ExchangeDBContext dbContext = new(null);
            // Database levels fill gaps only: TryAdd keeps a level already taken from a chart, and
            // levels whose exchange, type and symbol match a loaded chart symbol are skipped, so
            // levels the user removed from a loaded chart are not revived from the database.
            foreach (var dbLevel in dbContext.DOMPriceLevels)
            {
                if (!string.IsNullOrEmpty(dbLevel.SymbolName))
                {
                    var cloudLevel = new BraroroPriceLevelConfig(dbLevel.GetSource());
                    if (!exchangeSymbols.Contains((cloudLevel.Exchange, cloudLevel.SymbolType, cloudLevel.Symbol))) snapshot.TryAdd(cloudLevel.Id, cloudLevel);
                }
            }
            return [.. snapshot.Values];
        }
    }
}
