/*
 * Keeps a trading account's price levels and settings in sync with a cloud service, keyed by a
 * network scope built from the server type and API key. Most state is tagged with that scope, so
 * values from another account or server are ignored rather than cleared. Generation counters tell
 * an active enabling attempt apart from a stale one. StopPeriodicSync tears this state down and
 * parks the current journal, and CompletePendingJournalWrites flushes every parked journal.
 * Incoming cloud levels go through ApplyLevel, which shifts them by the measured clock offset,
 * while CorrectTimestamp shifts local times the other way.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using TradeApp.Models.TradingSystem.BraroroLK.Mappers;
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;
using ConnectionStatus = Braroro.Enums.ConnectionStatus;

namespace TradeApp.TradingSystem.Braroro
{
    internal sealed partial class BraroroCloudConfig
    {
        /// <summary>
        /// Inclusive bound used by IsClockDifferenceAllowed, so an offset of exactly 30 seconds
        /// either way is accepted and 31 seconds is not.
        /// </summary>
        internal static readonly TimeSpan MaximumClockDifference = TimeSpan.FromSeconds(30);

        private static readonly TimeSpan SynchronizationInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan FullLoadCooldown;
        private static readonly TimeSpan SkippedFullSyncRetry;
        private static readonly TimeSpan SocketRecoveryAttemptInterval;

        /// <summary>
        /// Source of the API key and server type, so every scope string derived from it changes
        /// when the account changes.
        /// </summary>
        private readonly BraroroLK _LK;
        private readonly Func<BraroroMultiEndpointApiClient> _createClient;
        private readonly Func<ConnectionStatus> _socketStatus;
        private readonly Func<BraroroCloudConfigSectionType, BraroroSocketRequest, CancellationToken, Task<BraroroCloudConfigClientUpdateMessage?>> _sendSocketUpdate;
        private readonly Lock _periodicSyncGate = new();
        private readonly SemaphoreSlim _fullLoadGate = new(1, 1);
        private readonly Lock _synchronizationGate = new();
        private readonly SemaphoreSlim _pushWriteGate = new(1, 1);
        private readonly AsyncLocal<int> _pushWriteReentry = new();
        /// <summary>
        /// Journals parked per network scope with ordinal keys, so one journal per account survives
        /// a stop and is flushed later by CompletePendingJournalWrites.
        /// </summary>
        private readonly Dictionary<string, PriceLevelSyncJournal> _deviceJournals = new(StringComparer.Ordinal);
        private readonly Lock _deviceJournalsGate = new();
        private readonly Lock _deviceSyncPreferenceGate = new();
        private readonly Lock _clientGate = new();

        /// <summary>
        /// Set to true in CompletePendingJournalWrites while it holds _deviceJournalsGate.
        /// </summary>
        private volatile bool _deviceSyncEnabled;
        private PriceLevelSyncJournal? _journal;
        private BraroroMultiEndpointApiClient? _client;
        private string? _journalServerScope;
        /// <summary>
        /// Tuple naming the scope, protocol, key and server identity that a journal belongs to.
        /// </summary>
        private (string Scope, int Protocol, string ApiKey, string ServerId)? _journalBoundary;
        private string? _journalScope;
        private string? _settingsScope;
        private (string Scope, string Value)? _deviceLevelSyncPreferenceKey;
        /// <summary>
        /// Compared with _runtimeGeneration and _levelSyncEnablingGeneration; equality marks the
        /// current operation as active or enabling.
        /// </summary>
        private int _operationGeneration;
        private CancellationTokenSource _periodicSyncCancellation = new();
        private int _runtimeGeneration = -1;
        private int _levelSyncEnablingGeneration = -1;
        private bool _isInitialized;
        private bool _isInitializationAllowed;
        private bool _synchronizationSuppressed;
        private long? _snapshotVersion;
        private long _levelsEpoch;
        private string? _synchronizationScope;
        private int _settingsMutationGate;
        private TaskCompletionSource<bool> _periodicSyncCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Timer? _periodicSyncTimer;
        /// <summary>
        /// A null value means no clock offset is measured: IsSynced is false and timestamps are not
        /// shifted.
        /// </summary>
        private TimeSpan? _synchronizedOffset;
        private long _levelsRevision;
        private BraroroCloudConfigFullSyncResult? _fullSyncResult;
        private string? _levelLimitScope;
        private int _levelUsage;
        private int _levelLimit;
        private string? _synchronizationError;
        private bool _isInitializationRejected;
        private bool _areLevelsEnabled;
        private string? _newLevelsDecisionScope;
        private readonly Dictionary<Guid, string> _locallyCreatedLevels = [];
        private long? _levelsVersion;
        private SnapshotLoad? _pendingFullSyncLoad;
        private bool updateRejected;
        private bool updateAcked;
        private bool updateUnconfirmed;
        private TaskCompletionSource<bool> appliedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private static readonly TimeSpan UpdateTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AckWaitTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan MigrationTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan SectionRequestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Builds a fresh API client per call of the factory and routes socket status and socket
        /// updates through SocketAccess objects bound to the same lk.
        /// </summary>
        internal BraroroCloudConfig(BraroroLK lk)
            : this(lk, () => new BraroroMultiEndpointApiClient(), new SocketAccess { BraroroLK = lk }.GetSocketStatus,
                new SocketAccess { BraroroLK = lk }.SendUpdateAndAwaitAckAsync)
        {
        }

        /// <summary>
        /// Accepts the client factory and socket delegates from the caller so they can be replaced
        /// without a live socket.
        /// </summary>
        internal BraroroCloudConfig(
            BraroroLK lk,
            Func<BraroroMultiEndpointApiClient> createClient,
            Func<ConnectionStatus> socketStatus,
            Func<BraroroCloudConfigSectionType, BraroroSocketRequest, CancellationToken, Task<BraroroCloudConfigClientUpdateMessage?>> sendSocketUpdate)
        {
            _LK = lk;
            _createClient = createClient;
            _socketStatus = socketStatus;
            _sendSocketUpdate = sendSocketUpdate;
        }

        internal event EventHandler? SynchronizationStateChanged;

        internal string? SynchronizationError
        {
            get => _synchronizationError;
            private set => _synchronizationError = value;
        }

        /// <summary>
        /// Only reports a limit that was recorded for the current scope and has been exceeded: with
        /// usage 120 and limit 100 it returns the formatted message, while usage 100 returns null.
        /// </summary>
        internal string? LevelLimitError
        {
            get
            {
                using var _ = _synchronizationGate.EnterScope();
                return string.Equals(_levelLimitScope, CurrentNetworkScope(), StringComparison.Ordinal) && _levelUsage > _levelLimit
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, Localizer["SignalStoredLimitFormat"], _levelUsage, _levelLimit)
                    : null;
            }
        }
        internal bool IsInitializationRejected
        {
            get => _isInitializationRejected;
            private set => _isInitializationRejected = value;
        }

        internal bool IsSynced => _synchronizedOffset.HasValue;
        internal long LevelsRevision { get { using var _ = _synchronizationGate.EnterScope(); return _levelsRevision; } }

        internal bool AreLevelsEnabled
        {
            get => _areLevelsEnabled;
            private set => _areLevelsEnabled = value;
        }

        /// <summary>
        /// Every condition must hold, so it is false while LevelsVersion is null, which holds after
        /// each StopPeriodicSync until a version is set again.
        /// </summary>
        internal bool CanSyncLevels =>
            IsLevelSyncRequested &&
            ProgramCore.ConfigManager.General.UseCloudSync &&
            AreLevelsEnabled &&
            IsSynced &&
            LevelsVersion.HasValue;

        /// <summary>
        /// While enabling, this also lets sync proceed when the current operation is the active
        /// one, even without a levels version or the general cloud sync setting.
        /// </summary>
        private bool AllowLevelSync(bool enabling)
        {
            return CanSyncLevels ||
                enabling &&
                _runtimeGeneration == _operationGeneration &&
                IsDeviceSyncEnabled && AreLevelsEnabled && IsSynced;
        }

        /// <summary>
        /// Stores the scope the level was created under, replacing the earlier entry if the same ID
        /// is tracked twice.
        /// </summary>
        internal void TrackNewLevelCreation(Guid levelId)
        {
            using var _ = _synchronizationGate.EnterScope();
            _locallyCreatedLevels[levelId] = CurrentNetworkScope();
        }

        /// <summary>
        /// True once local use was chosen for this scope, or when the current journal belongs to
        /// this scope and holds entries; a null journal makes the second test false.
        /// </summary>
        internal bool NewLevelsAreLocal
        {
            get => string.Equals(_newLevelsDecisionScope, CurrentNetworkScope(), StringComparison.Ordinal) ||
                   string.Equals(_journalScope, CurrentNetworkScope(), StringComparison.Ordinal) &&
                   _journal?.Snapshot().Length > 0;
        }

        /// <summary>
        /// Tags the local-levels decision with the current scope, so switching accounts undoes it
        /// without extra cleanup.
        /// </summary>
        internal void UseLocalLevelsAfterQuota() => _newLevelsDecisionScope = CurrentNetworkScope();

        internal Task KeepLevelLocalAsync(IPriceLevel level)
        {
            return GetJournal(CurrentNetworkScope())
                .RecordAsync(new BraroroPriceLevelConfig(level), false, true, true, true, null);
        }

        /// <summary>
        /// Does nothing unless the journal has a live entry for this level with sync disabled;
        /// otherwise it records the level, passing whether cloud sync is currently unavailable.
        /// </summary>
        internal Task EnableLevelSynchronizationAsync(IPriceLevel level)
        {
            var entry = _journal?.Find(level.ID);
            return entry is not { IsSynchronizationDisabled: true, Deleted: false }
                ? Task.CompletedTask
                : _journal!.RecordAsync(new BraroroPriceLevelConfig(level), false, !CanSyncLevels, false, false, null);
        }

        /// <summary>
        /// When the general cloud sync setting is off, an active runtime generation still counts as
        /// enabled.
        /// </summary>
        internal bool IsDeviceSyncEnabled
            => IsLevelSyncRequested && (ProgramCore.ConfigManager.General.UseCloudSync || _runtimeGeneration == _operationGeneration);

        internal bool IsLevelSyncEnabling => _levelSyncEnablingGeneration == _operationGeneration;

        internal bool HasServerSettings => string.Equals(_settingsScope, CurrentNetworkScope(), StringComparison.Ordinal);

        /// <summary>
        /// An enabling attempt overrides the stored preference; a missing preference counts as
        /// false.
        /// </summary>
        internal bool IsLevelSyncRequested => IsLevelSyncEnabling || (ProgramCore.ConfigManager.General.GetDeviceLevelSyncPreference(DeviceLevelSyncPreferenceKey) ?? false);

        /// <summary>
        /// The preference is keyed by the uppercase hex SHA-256 of the scope, recomputed only when
        /// the scope changes, so the raw API key is not used as the key.
        /// </summary>
        internal string DeviceLevelSyncPreferenceKey
        {
            get
            {
                var scope = CurrentNetworkScope();
                // The scope is read before taking the lock, and the cached tuple is compared and
                // replaced inside it so concurrent readers see one consistent pair.
                using var _ = _deviceSyncPreferenceGate.EnterScope();
                if (_deviceLevelSyncPreferenceKey is not { } cached || cached.Scope != scope)
                    _deviceLevelSyncPreferenceKey = (scope, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));
                return _deviceLevelSyncPreferenceKey.Value.Value;
            }
        }

        internal long? LevelsVersion
        {
            get => _levelsVersion;
            private set => _levelsVersion = value;
        }

        /// <summary>
        /// Reads a per-async-flow counter, so only code running inside an apply scope on the same
        /// flow sees itself as loading.
        /// </summary>
        internal bool IsLoading => _pushWriteReentry.Value != 0;

        /// <summary>
        /// Swaps in a fresh completion source before completing the old one with false, so waiters
        /// on the previous attempt are released and later waiters get the new source.
        /// </summary>
        private void CompleteInitializationAttempt()
            => Interlocked.Exchange(ref _periodicSyncCompletion, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(false);

        private string ApiKey => _LK.ApiKey;
        private string SecretKey => _LK.SecretKey;
        /// <summary>
        /// For example server type A and key K give "A:K"; every scoped field is compared against
        /// this string with ordinal equality.
        /// </summary>
        private string CurrentNetworkScope() => $"{_LK.ServerType}:{ApiKey}";

        /// <summary>
        /// Only Binance and Bybit return true.
        /// </summary>
        internal static bool IsSupportServerAlerts(ExchangeType exchange) => exchange is ExchangeType.Binance or ExchangeType.Bybit;

        internal static bool IsClockDifferenceAllowed(TimeSpan offset)
            => offset >= -MaximumClockDifference && offset <= MaximumClockDifference;

        /// <summary>
        /// The finally block leaves the apply scope even if the change throws, so the loading
        /// counter does not stay raised.
        /// </summary>
        internal void ApplyLocalLevelChange(Action change)
        {
            EnterApplyScope();
            try
            {
                change();
            }
            finally
            {
                ExitApplyScope();
            }
        }

        /// <summary>
        /// The order matters: silent cloud sync is turned off and the timer disposed first, then
        /// waiters on the current initialization are released with false.
        /// </summary>
        internal void StopPeriodicSync(bool resetServerSettings = true)
        {
            ProgramCore.ConfigManager.General.UpdateSilentCloudSync(false);
            using (_periodicSyncGate.EnterScope())
            {
                _periodicSyncTimer?.Dispose();
                _periodicSyncTimer = null;
            }

            DeviceSyncChanged();
            CompleteInitializationAttempt();

            // Parks the current journal under its scope; TryAdd keeps an entry already parked for
            // that scope.
            lock (_deviceJournalsGate)
            {
                if (_journal != null && _journalScope != null)
                    _deviceJournals.TryAdd(_journalScope, _journal);
            }

            _journal = null;
            _journalScope = null;

            if (resetServerSettings)
            {
                AreLevelsEnabled = false;
                _settingsScope = null;
            }

            // The clock offset is kept only when server settings are preserved and levels remain
            // enabled.
            if (resetServerSettings || !AreLevelsEnabled)
                _synchronizedOffset = null;
            // Clearing the version makes CanSyncLevels false, and bumping the revision tells
            // readers of LevelsRevision that the level state changed.
            using (_synchronizationGate.EnterScope())
            {
                LevelsVersion = null;
                _levelsRevision += 1;
                _fullSyncResult = null;
            }
            ProgramCore.ConfigManager.General.UpdateLevelSyncState();
        }

        /// <summary>
        /// Converts a local time to UTC and adds the measured offset, so with an offset of +2 s a
        /// value of 10:00:00 UTC becomes 10:00:02.
        /// </summary>
        internal DateTime CorrectTimestamp(DateTime localTimestamp)
        {
            var value = localTimestamp.Kind == DateTimeKind.Utc
                ? localTimestamp
                : localTimestamp.ToUniversalTime();
            // Times at or before the Unix epoch, including default values, are replaced by the
            // legacy fallback instead of being shifted.
            if (value <= DateTime.UnixEpoch)
                return BraroroPriceLevelConfig.LegacyTimestampFallback;

            var offset = _synchronizedOffset ?? TimeSpan.Zero;
            var offsetTicks = offset.Ticks;
            // Clamps to DateTime.MaxValue when a positive offset would push the ticks past the
            // largest representable value.
            if (offsetTicks > 0 && value.Ticks > DateTime.MaxValue.Ticks - offsetTicks)
                return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

            var ticks = value.Ticks + offsetTicks;
            // A negative offset can move a time just after the epoch to or before it; such results
            // also use the fallback.
            return ticks <= DateTime.UnixEpoch.Ticks
                ? BraroroPriceLevelConfig.LegacyTimestampFallback
                : new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Captures the operation generation and scope at call time, so the upload stays tied to
        /// the state that existed when it was requested.
        /// </summary>
        internal Task<bool> SendSnapshotToServerAsync(BraroroCloudConfigSectionType sectionsToSend, [CallerMemberName] string caller = "")
        {
            return CreatePriceLevelUploadTask(
                sectionsToSend,
                _operationGeneration,
                CurrentNetworkScope(),
                GetReadyBootstrapGate(),
                caller,
                false);
        }

        internal void ApplyLevelsSnapshot()
        {
            foreach (var exchange in TradingCore.ExchangeStorage)
                ReloadExchangeLevels(exchange.Type);
        }

        /// <summary>
        /// The public entry refuses cloud changes unless device sync and server-side levels are
        /// enabled, and never allows a local restore.
        /// </summary>
        internal void ApplyLevel(BraroroCloudConfigAction action, ExchangeType? exchangeType, BraroroPriceLevelConfig braroroLevel, bool isSnapshot = false)
        {
            if (!IsDeviceSyncEnabled || !AreLevelsEnabled)
                return;

            ApplyLevel(action, exchangeType, braroroLevel, isSnapshot, false);
        }

        private void ApplyLevel(BraroroCloudConfigAction action, ExchangeType? exchangeType, BraroroPriceLevelConfig braroroLevel, bool isSnapshot, bool allowLocalRestore)
        {
            EnterApplyScope();
            try
            {
            var exchange = ExchangeTypeUtility.FromCloudLK(braroroLevel.Exchange);

            var exchangeStorage = TradingCore.ExchangeStorage;
            // Skips levels for exchanges not loaded, and levels for another exchange when the
            // caller filters by one.
            if (!exchangeStorage.Contains(exchange) || exchangeType.HasValue && exchangeType != exchange)
                return;

            var symbol = exchangeStorage[exchange].SymbolStorage[braroroLevel.Symbol, BraroroEnumConverters.ConvertSymbolType(braroroLevel.SymbolType)];
            // Enablement is checked again here because the private overload is reachable directly;
            // a local restore bypasses the check.
            if (symbol == null || !allowLocalRestore && (!IsDeviceSyncEnabled || !AreLevelsEnabled))
                return;

            // A delete for an unknown level ID does nothing.
            if (action == BraroroCloudConfigAction.DELETE)
            {
                var existingLevel = symbol.PriceLevels[braroroLevel.Id];
                if (existingLevel != null)
                {
                    symbol.PriceLevels.Remove(new[] { existingLevel }, false);
                }

                return;
            }

            var newLevel = BraroroPriceLevelMapper.ToPriceLevel(symbol, braroroLevel);
            if (newLevel != null)
            {
                var existingLevel = symbol.PriceLevels[newLevel.ID];

                if (existingLevel != null)
                {
                    // An existing level keeps its own Source unless the incoming level uses the
                    // HORRAY drawing type.
                    if (braroroLevel.DrawingType.GetValueOrDefault() != BraroroDrawingType.HORRAY)
                        newLevel.Source = existingLevel.Source;
                }

                // Reverses CorrectTimestamp: with an offset of +2 s a server time of 10:00:02
                // becomes 10:00:00 locally.
                newLevel.Timestamp -= _synchronizedOffset ?? TimeSpan.Zero;

                // A local restore and a cloud apply use different collection methods; a mapper
                // result of null is dropped.
                if (allowLocalRestore)
                    symbol.PriceLevels.RestoreLocalLevel(newLevel);
                else if (IsDeviceSyncEnabled && AreLevelsEnabled)
                    symbol.PriceLevels.ApplyCloudLevel(newLevel, isSnapshot);
            }
            }
            finally
            {
                ExitApplyScope();
            }
        }

        internal void ApplyLevelsSnapshot(ExchangeType exchangeType) => ReloadExchangeLevels(exchangeType);

        /// <summary>
        /// The journal list is copied under the lock and flushed outside it, so flush work does not
        /// hold _deviceJournalsGate.
        /// </summary>
        internal void CompletePendingJournalWrites()
        {
            PriceLevelSyncJournal[] journals;
            lock (_deviceJournalsGate)
            {
                _deviceSyncEnabled = true;
                if (_journal != null && _journalScope != null)
                    _deviceJournals.TryAdd(_journalScope, _journal);
                journals = _deviceJournals.Values.ToArray();
            }
            foreach (var deviceJournal in journals)
            {
                // Each journal is flushed separately and its errors are logged, so one failing
                // journal does not stop the rest.
                try
                {
                    deviceJournal.CompletePendingWrites();
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
                }
            }
        }
    }
}
