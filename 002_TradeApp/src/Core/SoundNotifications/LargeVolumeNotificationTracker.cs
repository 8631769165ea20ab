/*
 * Decides, for each notification config and each (symbol hash, price) level, whether a
 * large-volume sound should fire, a removal sound should fire, or the level's memory should be
 * reset. The tracker keeps one tracking state per config, records the volume last notified at each
 * level, and compares new volumes against it. Callers can pass commit false to get a decision
 * without changing the recorded volumes. The tracker subscribes to each config's settings-changed
 * event on first use and clears that config's level memory whenever its large-volume settings
 * signature changes.
 */
using System.Collections.Concurrent;
using System.Numerics;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.DOM;

namespace TradeApp.Core.SoundNotifications;

internal readonly struct LargeVolumeNotificationDecision
{
    /// <summary>
    /// Shared instances for the three outcomes that carry no removed volume, so common results are
    /// not rebuilt on each call.
    /// </summary>
    private static readonly LargeVolumeNotificationDecision NoneDecision = new(false, false, default, false);
    private static readonly LargeVolumeNotificationDecision LargeVolumeDecision = new(true, false, default, false);

    private static readonly LargeVolumeNotificationDecision ResetTrackingDecision =
        new(false, false, default, true);

    public LargeVolumeNotificationDecision(bool shouldNotifyLargeVolume, bool shouldNotifyVolumeRemoved,
        Int128 removedVolume, bool shouldResetTracking)
    {
        ShouldNotifyLargeVolume = shouldNotifyLargeVolume;
        ShouldNotifyVolumeRemoved = shouldNotifyVolumeRemoved;
        RemovedVolume = removedVolume;
        ShouldResetTracking = shouldResetTracking;
    }

    public static LargeVolumeNotificationDecision None => NoneDecision;
    public static LargeVolumeNotificationDecision LargeVolume => LargeVolumeDecision;
    public static LargeVolumeNotificationDecision ResetTracking => ResetTrackingDecision;

    public bool ShouldNotifyLargeVolume { get; }
    public bool ShouldNotifyVolumeRemoved { get; }
    public Int128 RemovedVolume { get; }
    public bool ShouldResetTracking { get; }
    public bool HasNotification => ShouldNotifyLargeVolume || ShouldNotifyVolumeRemoved;
    public bool RequiresProcessing => HasNotification || ShouldResetTracking;

    /// <summary>
    /// When removal notifications are turned off, the removal part is dropped but
    /// ShouldResetTracking is set, so RequiresProcessing stays true and the caller still handles
    /// the level.
    /// </summary>
    public LargeVolumeNotificationDecision ApplyVolumeRemovedSetting(bool isEnabled)
    {
        return ShouldNotifyVolumeRemoved && !isEnabled
            ? new LargeVolumeNotificationDecision(ShouldNotifyLargeVolume, false, default, true)
            : this;
    }
}

internal sealed class LargeVolumeNotificationTracker : IDisposable
{
    private readonly ConcurrentDictionary<DOMNotificationConfig, LargeVolumeNotificationTrackingState>
        _statesByConfig = [];

    public void Dispose()
    {
        // Unsubscribes from every config seen so far; a later Evaluate on a cleared config creates
        // a fresh state and subscribes again.
        foreach (var config in _statesByConfig.Keys) config.OnGlobalSettingsChanged -= OnGlobalSettingsChanged;
        _statesByConfig.Clear();
    }

    public LargeVolumeNotificationDecision Evaluate(DOMNotificationConfig settings, int symbolHash, long price,
        Int128 currentVolume, LargeVolumeRangeState rangeState, bool commit)
    {
        // Reads and writes of one config's level dictionary go through its SyncRoot lock;
        // different configs do not block each other.
        var state = GetState(settings);
        var key = (symbolHash, price);
        lock (state.SyncRoot)
        {
            // Leaving the range forgets the level, so the next in-range volume there counts as new
            // and notifies again.
            if (rangeState is LargeVolumeRangeState.BelowMinimum or LargeVolumeRangeState.AboveMaximum)
            {
                if (!state.LastNotifiedVolumeByLevel.ContainsKey(key)) return LargeVolumeNotificationDecision.None;
                if (commit) state.LastNotifiedVolumeByLevel.Remove(key);
                return LargeVolumeNotificationDecision.ResetTracking;
            }

            if (!state.LastNotifiedVolumeByLevel.TryGetValue(key, out var previousNotifiedVolume))
            {
                // An untracked level only starts being tracked, and only notifies, when the volume
                // is in range.
                if (rangeState != LargeVolumeRangeState.InRange) return LargeVolumeNotificationDecision.None;
                if (commit) state.LastNotifiedVolumeByLevel[key] = currentVolume;
                return LargeVolumeNotificationDecision.LargeVolume;
            }

            // A drop checked first reports the removal with the previously notified volume; the
            // level is then re-recorded at the current volume only if that volume is still in
            // range, and otherwise forgotten.
            if (VolumeDecreasedRelativeToPrevious(currentVolume, previousNotifiedVolume,
                    settings.VolumeDecreaseRemainingMultiplier))
            {
                var notifyLargeVolume = rangeState == LargeVolumeRangeState.InRange;
                if (commit)
                {
                    state.LastNotifiedVolumeByLevel.Remove(key);
                    if (notifyLargeVolume) state.LastNotifiedVolumeByLevel[key] = currentVolume;
                }

                return new LargeVolumeNotificationDecision(notifyLargeVolume, true, previousNotifiedVolume, false);
            }

            // Integer division means a repeat notification needs roughly double the recorded
            // volume: with 100 recorded, 199 gives 99 and stays silent, while 200 gives 100 and
            // notifies.
            if (rangeState != LargeVolumeRangeState.InRange
                || currentVolume / 2 < previousNotifiedVolume)
                return LargeVolumeNotificationDecision.None;

            if (commit) state.LastNotifiedVolumeByLevel[key] = currentVolume;
            return LargeVolumeNotificationDecision.LargeVolume;
        }
    }

    /// <summary>
    /// Returns whether current / previous is below the multiplier, using only Int128 integer
    /// division and remainders. Equal integer parts fall through to the remainders. If either
    /// remainder is zero, comparing the remainders decides. Otherwise both fractional parts are
    /// inverted and the comparison direction flips. Example with multiplier 0.5 (5/10), current 40,
    /// previous 100: both quotients are 0, and the remainders are 40 and 5. The next round uses
    /// 100/40 against 10/5, with quotients 2 and 2 and remainders 20 and 0. That round is flipped,
    /// so it returns 20 &gt; 0, which is true, because 0.4 &lt; 0.5. Equal ratios return false.
    /// </summary>
    private static bool VolumeDecreasedRelativeToPrevious(Int128 currentVolume, Int128 previousVolume,
        decimal multiplier)
    {
        if (previousVolume <= 0 || multiplier <= 0) return false;

        // Compare "currentVolume / previousVolume < multiplier" without
        // materialising either Int128 product. The decimal is converted to its
        // exact rational value, so this is also exact at the Decimal boundary.
        Span<int> multiplierBits = stackalloc int[4];
        decimal.GetBits(multiplier, multiplierBits);
        // The decimal's 96-bit integer mantissa from the three low ints; the sign is ignored
        // because non-positive multipliers already returned false.
        var multiplierNumerator = (Int128)(uint)multiplierBits[2] << 64
                                  | (Int128)(uint)multiplierBits[1] << 32
                                  | (uint)multiplierBits[0];
        // Bits 16 to 23 of the flags int hold the decimal scale, so the value equals the mantissa
        // over 10 to the power of the scale.
        var multiplierDenominator = (multiplierBits[3] >> 16) & 0xFF;
        var multiplierDenominatorValue = (Int128)1;
        for (var i = 0; i < multiplierDenominator; i++) multiplierDenominatorValue *= 10;
        var comparingCurrentToProduct = false;
        while (true)
        {
            var currentQuotient = currentVolume / previousVolume;
            var productQuotient = multiplierNumerator / multiplierDenominatorValue;
            if (currentQuotient != productQuotient)
                return comparingCurrentToProduct
                    ? currentQuotient > productQuotient
                    : currentQuotient < productQuotient;

            var currentRemainder = currentVolume % previousVolume;
            var productRemainder = multiplierNumerator % multiplierDenominatorValue;
            if (currentRemainder == 0 || productRemainder == 0)
                return comparingCurrentToProduct
                    ? currentRemainder > productRemainder
                    : currentRemainder < productRemainder;

            currentVolume = previousVolume;
            previousVolume = currentRemainder;
            multiplierNumerator = multiplierDenominatorValue;
            multiplierDenominatorValue = productRemainder;
            comparingCurrentToProduct = !comparingCurrentToProduct;
        }
    }

    private static void RefreshSignature(DOMNotificationConfig config, LargeVolumeNotificationTrackingState state)
    {
        var signature = LargeVolumeSettingsSignature.From(config);
        lock (state.SyncRoot)
        {
            // Any genuine signature change makes previously notified-level
            // memory stale and must be cleared.
            if (state.Signature.Equals(signature)) return;

            state.LastNotifiedVolumeByLevel.Clear();
            state.Signature = signature;
        }
    }

    private LargeVolumeNotificationTrackingState GetState(DOMNotificationConfig config)
    {
        var state = _statesByConfig.GetOrAdd(config,
            value => new LargeVolumeNotificationTrackingState(LargeVolumeSettingsSignature.From(value)));
        var shouldRefresh = false;
        lock (state.SyncRoot)
        {
            // Subscription happens once per state. The refresh below picks up any settings change
            // between the state's creation and the subscription.
            if (!state.IsSubscribedToSettingsChanges)
            {
                config.OnGlobalSettingsChanged += OnGlobalSettingsChanged;
                state.IsSubscribedToSettingsChanges = true;
                shouldRefresh = true;
            }
        }

        if (shouldRefresh) RefreshSignature(config, state);
        return state;
    }

    private void OnGlobalSettingsChanged(object? sender, EventArgs e)
    {
        // Only configs that already have a state are refreshed; events for unknown senders are
        // ignored.
        if (sender is DOMNotificationConfig config && _statesByConfig.TryGetValue(config, out var state))
            RefreshSignature(config, state);
    }
}

internal sealed class LargeVolumeNotificationTrackingState
{
    /// <summary>
    /// Volume last notified per (symbol hash, price) level; it is not thread-safe, so access it
    /// only while holding SyncRoot.
    /// </summary>
    private readonly Dictionary<(int SymbolHash, long Price), Int128> _lastNotifiedVolumeByLevel = [];

    private readonly object _sync = new();

    public LargeVolumeNotificationTrackingState(LargeVolumeSettingsSignature signature)
    {
        Signature = signature;
    }

    public object SyncRoot => _sync;
    public Dictionary<(int SymbolHash, long Price), Int128> LastNotifiedVolumeByLevel => _lastNotifiedVolumeByLevel;

    public LargeVolumeSettingsSignature Signature { get; set; }

    public bool IsSubscribedToSettingsChanges { get; set; }
}

/// <summary>
/// Snapshot of the settings whose change invalidates recorded levels; strings compare ordinally in
/// both Equals and GetHashCode so the two stay consistent.
/// </summary>
internal readonly struct LargeVolumeSettingsSignature : IEquatable<LargeVolumeSettingsSignature>
{
    public LargeVolumeSettingsSignature(string? selectedSound, string? customVoiceText, bool isEnabled, decimal minValue,
        decimal maxValue, decimal offsetPct, NotificationVolumeType rangeMode, bool showNotification,
        bool isSetLocally)
    {
        SelectedSound = selectedSound;
        CustomVoiceText = customVoiceText;
        IsEnabled = isEnabled;
        MinValue = minValue;
        MaxValue = maxValue;
        OffsetPct = offsetPct;
        RangeMode = rangeMode;
        ShowNotification = showNotification;
        IsSetLocally = isSetLocally;
    }

    public string? SelectedSound { get; }
    public string? CustomVoiceText { get; }
    public bool IsEnabled { get; }
    public decimal MinValue { get; }
    public decimal MaxValue { get; }
    public decimal OffsetPct { get; }
    public NotificationVolumeType RangeMode { get; }
    public bool ShowNotification { get; }
    public bool IsSetLocally { get; }

    public static LargeVolumeSettingsSignature From(DOMNotificationConfig settings)
    {
        return new LargeVolumeSettingsSignature(settings.LargeVolumeSelectedSound, settings.LargeVolumeCustomVoiceText,
            settings.IsLargeVolumeNotificationEnabled, settings.LargeVolumeMinValue, settings.LargeVolumeMaxValue,
            settings.LargeVolumeOffsetPct, settings.EffectiveLargeVolumeSelectedRangeMode,
            settings.LargeVolumeShowNotification, settings.IsLargeVolumeNotificationSetLocally);
    }

    public bool Equals(LargeVolumeSettingsSignature other)
    {
        return string.Equals(SelectedSound, other.SelectedSound, StringComparison.Ordinal) &&
               string.Equals(CustomVoiceText, other.CustomVoiceText, StringComparison.Ordinal) &&
               IsEnabled == other.IsEnabled && MinValue == other.MinValue && MaxValue == other.MaxValue &&
               OffsetPct == other.OffsetPct && RangeMode == other.RangeMode &&
               ShowNotification == other.ShowNotification && IsSetLocally == other.IsSetLocally;
    }

    public override bool Equals(object? obj)
    {
        return obj is LargeVolumeSettingsSignature other && Equals(other);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SelectedSound, StringComparer.Ordinal);
        hash.Add(CustomVoiceText, StringComparer.Ordinal);
        hash.Add(IsEnabled);
        hash.Add(MinValue);
        hash.Add(MaxValue);
        hash.Add(OffsetPct);
        hash.Add(RangeMode);
        hash.Add(ShowNotification);
        hash.Add(IsSetLocally);
        return hash.ToHashCode();
    }
}
