/*
 * Holds the settings for three notification kinds (large volume, volume removed and large print)
 * and raises OnGlobalSettingsChanged whenever a stored setting actually changes value. Volume
 * thresholds are kept as decimals and mirrored into integer forms that Symbol.GetLong and
 * Symbol.GetInt128 compute from two private exponents. UpdateLongValue or CopyFrom must therefore
 * run whenever those exponents change, or the mirrors keep values computed with the old ones.
 * ApplyGlobalSettings pulls values from a NotificationExchangeConfig into each group not marked as
 * set locally. Clone and CopyFrom duplicate a whole configuration, and RemapDeletedSound moves
 * sound choices off a removed sound.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.Configuration.DOM;

/// <summary>
/// Every public setter follows one pattern: compare with the stored value, return early when equal,
/// otherwise store and raise OnGlobalSettingsChanged. Assigning an unchanged value therefore has no
/// side effects, and derived values are not recomputed either.
/// </summary>
internal sealed class DOMNotificationConfig
{
    private string largeVolumeSelectedSound;
    private string largeVolumeCustomVoiceText;
    private bool isLargeVolumeNotificationEnabled;
    private decimal largeVolumeMinValue;
    private decimal largeVolumeMaxValue;
    private decimal largeVolumeOffsetPct;
    private NotificationVolumeType largeVolumeSelectedRangeMode;
    private bool largeVolumeShowNotification;
    /// <summary>
    /// When true, ApplyGlobalSettings skips the whole large-volume group, so these settings keep
    /// their own values instead of the global ones.
    /// </summary>
    private bool isLargeVolumeNotificationSetLocally;
    private string volumeRemovedSelectedSound;
    private string volumeRemovedCustomVoiceText;
    private bool isVolumeRemovedNotificationEnabled;
    private bool volumeRemovedShowNotification;
    /// <summary>
    /// Defaults to 70, which matches the initial VolumeDecreaseRemainingMultiplier of 0.3 (1 -
    /// 70/100); the two defaults must be changed together.
    /// </summary>
    private decimal volumeDecreasePercentage = 70;
    private bool isVolumeRemovedNotificationSetLocally;
    private string largePrintSelectedSound;
    private string largePrintCustomVoiceText;
    private bool isLargePrintNotificationEnabled;
    private decimal largePrintMinValue;
    private decimal largePrintMaxValue;
    private NotificationVolumeType largePrintSelectedRangeMode;
    private int largePrintIntervalMs;
    private bool largePrintShowNotification;
    private bool isLargePrintNotificationSetLocally;
    /// <summary>
    /// Exponent passed to Symbol.GetLong for the *ValueLong mirrors. It stays 0 until
    /// UpdateLongValue, CopyFrom or Clone sets it, so thresholds assigned before then, for example
    /// while loading from JSON, are converted with exponent 0.
    /// </summary>
    private byte minStepExponent;
    /// <summary>
    /// Exponent used for the *UsdLong and *Usd128 mirrors; UpdateLongValue sets it to stepSize +
    /// tickSize.
    /// </summary>
    private byte minVolumeExponent;
    /// <summary>
    /// Recomputed only by the VolumeDecreasePercentage setter as 1 - percentage/100, so 25 gives
    /// 0.75 and 100 gives 0.
    /// </summary>
    internal decimal VolumeDecreaseRemainingMultiplier { get; private set; } = 3.0m / 10;
    
    /// <summary>
    /// Parameterless constructor marked for Json.NET. The deserializer then assigns values through
    /// the setters, so mirrors and the multiplier are computed while loading, before any handler
    /// can be attached to the new instance.
    /// </summary>
    [JsonConstructor]
    public DOMNotificationConfig()
    {
    }

    /// <summary>
    /// Raised with EventArgs.Empty after a persisted setting changes value. It is not raised by
    /// UpdateLongValue or for the derived Long, Usd and Effective properties.
    /// </summary>
    public event EventHandler? OnGlobalSettingsChanged;

    public string LargeVolumeSelectedSound
    {
        get => largeVolumeSelectedSound;
        set
        {
            // The ordinal comparison is case-sensitive, so replacing "sound 1" with "Sound 1"
            // counts as a change and raises the event; two nulls compare equal and raise nothing.
            if (string.Equals(largeVolumeSelectedSound, value, StringComparison.Ordinal)) return;
            largeVolumeSelectedSound = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string LargeVolumeCustomVoiceText
    {
        get => largeVolumeCustomVoiceText;
        set
        {
            if (string.Equals(largeVolumeCustomVoiceText, value, StringComparison.Ordinal)) return;
            largeVolumeCustomVoiceText = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsLargeVolumeNotificationEnabled
    {
        get => isLargeVolumeNotificationEnabled;
        set
        {
            if (isLargeVolumeNotificationEnabled == value) return;
            isLargeVolumeNotificationEnabled = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Each change also recomputes three mirrors: one long with minStepExponent, plus a long and an
    /// Int128 with minVolumeExponent. All use the exponents current at the moment of assignment.
    /// </summary>
    public decimal LargeVolumeMinValue
    {
        get => largeVolumeMinValue;
        set
        {
            if (largeVolumeMinValue == value) return;
            largeVolumeMinValue = value;
            LargeVolumeMinValueLong = Symbol.GetLong(value, minStepExponent);
            LargeVolumeMinValueUsdLong = Symbol.GetLong(value, minVolumeExponent);
            LargeVolumeMinValueUsd128 = Symbol.GetInt128(value, minVolumeExponent);
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal LargeVolumeMaxValue
    {
        get => largeVolumeMaxValue;
        set
        {
            if (largeVolumeMaxValue == value) return;
            largeVolumeMaxValue = value;
            LargeVolumeMaxValueLong = Symbol.GetLong(value, minStepExponent);
            LargeVolumeMaxValueUsdLong = Symbol.GetLong(value, minVolumeExponent);
            LargeVolumeMaxValueUsd128 = Symbol.GetInt128(value, minVolumeExponent);
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Integer mirrors of the large-volume thresholds, written only by the Min/Max setters and by
    /// UpdateLongValue.
    /// </summary>
    public long LargeVolumeMinValueLong { get; private set; }
    public long LargeVolumeMaxValueLong { get; private set; }
    public long LargeVolumeMinValueUsdLong { get; private set; }
    public long LargeVolumeMaxValueUsdLong { get; private set; }
    /// <summary>
    /// Int128 variants exist only for the large-volume thresholds; the large-print thresholds have
    /// long mirrors alone.
    /// </summary>
    internal System.Int128 LargeVolumeMinValueUsd128 { get; private set; }
    internal System.Int128 LargeVolumeMaxValueUsd128 { get; private set; }

    public decimal LargeVolumeOffsetPct
    {
        get => largeVolumeOffsetPct;
        set
        {
            if (largeVolumeOffsetPct == value) return;
            largeVolumeOffsetPct = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public NotificationVolumeType LargeVolumeSelectedRangeMode
    {
        get => largeVolumeSelectedRangeMode;
        set
        {
            if (largeVolumeSelectedRangeMode == value) return;
            largeVolumeSelectedRangeMode = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Not serialized. When the product context is initialized and reports IsProp, Lots is forced
    /// whatever the stored mode is; otherwise the stored LargeVolumeSelectedRangeMode is returned.
    /// </summary>
    [JsonIgnore]
    public NotificationVolumeType EffectiveLargeVolumeSelectedRangeMode
    {
        get
        {
            // IsInitialized is checked first, and && short-circuits, so Current is read only once
            // the context is initialized.
            return Core.Product.ProductContext.IsInitialized &&
                   Core.Product.ProductContext.Current.IsProp
                ? NotificationVolumeType.Lots
                : LargeVolumeSelectedRangeMode;
        }
    }

    public bool LargeVolumeShowNotification
    {
        get => largeVolumeShowNotification;
        set
        {
            if (largeVolumeShowNotification == value) return;
            largeVolumeShowNotification = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Changing this flag raises the event like any other setting, although it only decides whether
    /// ApplyGlobalSettings may overwrite this group.
    /// </summary>
    public bool IsLargeVolumeNotificationSetLocally
    {
        get => isLargeVolumeNotificationSetLocally;
        set
        {
            if (isLargeVolumeNotificationSetLocally == value) return;
            isLargeVolumeNotificationSetLocally = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string VolumeRemovedSelectedSound
    {
        get => volumeRemovedSelectedSound;
        set
        {
            if (string.Equals(volumeRemovedSelectedSound, value, StringComparison.Ordinal)) return;
            volumeRemovedSelectedSound = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string VolumeRemovedCustomVoiceText
    {
        get => volumeRemovedCustomVoiceText;
        set
        {
            if (string.Equals(volumeRemovedCustomVoiceText, value, StringComparison.Ordinal)) return;
            volumeRemovedCustomVoiceText = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsVolumeRemovedNotificationEnabled
    {
        get => isVolumeRemovedNotificationEnabled;
        set
        {
            if (isVolumeRemovedNotificationEnabled == value) return;
            isVolumeRemovedNotificationEnabled = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool VolumeRemovedShowNotification
    {
        get => volumeRemovedShowNotification;
        set
        {
            if (volumeRemovedShowNotification == value) return;
            volumeRemovedShowNotification = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Input is clamped to 1–100 before the equality check. So 0 becomes 1 (multiplier 0.99) and
    /// 150 becomes 100 (multiplier 0), and assigning 150 when 100 is already stored changes nothing
    /// and raises no event.
    /// </summary>
    public decimal VolumeDecreasePercentage
    {
        get => volumeDecreasePercentage;
        set
        {
            decimal clampedValue = Math.Clamp(value, 1, 100);
            if (volumeDecreasePercentage == clampedValue) return;
            volumeDecreasePercentage = clampedValue;
            VolumeDecreaseRemainingMultiplier = 1 - (clampedValue / 100);
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// When true, ApplyGlobalSettings leaves the volume-removed group, including
    /// VolumeDecreasePercentage, unchanged.
    /// </summary>
    public bool IsVolumeRemovedNotificationSetLocally
    {
        get => isVolumeRemovedNotificationSetLocally;
        set
        {
            if (isVolumeRemovedNotificationSetLocally == value) return;
            isVolumeRemovedNotificationSetLocally = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string LargePrintSelectedSound
    {
        get => largePrintSelectedSound;
        set
        {
            if (string.Equals(largePrintSelectedSound, value, StringComparison.Ordinal)) return;
            largePrintSelectedSound = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string LargePrintCustomVoiceText
    {
        get => largePrintCustomVoiceText;
        set
        {
            if (string.Equals(largePrintCustomVoiceText, value, StringComparison.Ordinal)) return;
            largePrintCustomVoiceText = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsLargePrintNotificationEnabled
    {
        get => isLargePrintNotificationEnabled;
        set
        {
            if (isLargePrintNotificationEnabled == value) return;
            isLargePrintNotificationEnabled = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Unlike the large-volume thresholds, only two long mirrors are refreshed here, with no Int128
    /// form.
    /// </summary>
    public decimal LargePrintMinValue
    {
        get => largePrintMinValue;
        set
        {
            if (largePrintMinValue == value) return;
            largePrintMinValue = value;
            LargePrintMinValueLong = Symbol.GetLong(value, minStepExponent);
            LargePrintMinValueUsdLong = Symbol.GetLong(value, minVolumeExponent);
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal LargePrintMaxValue
    {
        get => largePrintMaxValue;
        set
        {
            if (largePrintMaxValue == value) return;
            largePrintMaxValue = value;
            LargePrintMaxValueLong = Symbol.GetLong(value, minStepExponent);
            LargePrintMaxValueUsdLong = Symbol.GetLong(value, minVolumeExponent);
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long LargePrintMinValueLong { get; private set; }
    public long LargePrintMaxValueLong { get; private set; }
    public long LargePrintMinValueUsdLong { get; private set; }
    public long LargePrintMaxValueUsdLong { get; private set; }

    public NotificationVolumeType LargePrintSelectedRangeMode
    {
        get => largePrintSelectedRangeMode;
        set
        {
            if (largePrintSelectedRangeMode == value) return;
            largePrintSelectedRangeMode = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Same override as the large-volume mode: a product context reporting IsProp forces Lots,
    /// otherwise the stored LargePrintSelectedRangeMode is used.
    /// </summary>
    [JsonIgnore]
    public NotificationVolumeType EffectiveLargePrintSelectedRangeMode
    {
        get
        {
            return Core.Product.ProductContext.IsInitialized &&
                   Core.Product.ProductContext.Current.IsProp
                ? NotificationVolumeType.Lots
                : LargePrintSelectedRangeMode;
        }
    }

    public int LargePrintIntervalMs
    {
        get => largePrintIntervalMs;
        set
        {
            if (largePrintIntervalMs == value) return;
            largePrintIntervalMs = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool LargePrintShowNotification
    {
        get => largePrintShowNotification;
        set
        {
            if (largePrintShowNotification == value) return;
            largePrintShowNotification = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsLargePrintNotificationSetLocally
    {
        get => isLargePrintNotificationSetLocally;
        set
        {
            if (isLargePrintNotificationSetLocally == value) return;
            isLargePrintNotificationSetLocally = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void InitDefault()
    {
    }

    /// <summary>
    /// Points each sound setting that names deletedSoundName to a replacement and returns true if
    /// any setting matched. It returns false without changes for a null or empty name, or when the
    /// provider lists no sounds.
    /// </summary>
    public bool RemapDeletedSound(string deletedSoundName)
    {
        if (string.IsNullOrEmpty(deletedSoundName))
            return false;

        // The sound list is read once; both the name set and the fallback come from this single
        // snapshot.
        var sounds = Core.ProgramCore.SoundsProvider.GetSounds();
        if (sounds.Length == 0)
            return false;

        // This set only serves to check whether each group's preferred replacement is present.
        var soundNames = sounds
            .Select(s => s.Name)
            .ToHashSet(StringComparer.Ordinal);

        // The fallback is the non-system sound with the shortest name, with ties broken by ordinal
        // name order; from "Beep", "Alarm" and "Ding" it picks "Beep". It is null when every
        // listed sound is a system sound, and a setting that falls back then becomes null.
        string fallbackName = sounds
            .Where(s => !s.IsSystem)
            .OrderBy(s => s.Name.Length)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .FirstOrDefault()?.Name;

        bool isChanged = false;

        // Each group has its own preferred replacement ("Sound 2" here, "Sound 1" for large print,
        // "Sound 13" for volume removed), used when listed, with fallbackName otherwise. The
        // groups are checked independently, so one deletion can remap all three.
        if (string.Equals(LargeVolumeSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            LargeVolumeSelectedSound = soundNames.Contains("Sound 2")
                ? "Sound 2"
                : fallbackName;
            isChanged = true;
        }

        if (string.Equals(LargePrintSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            LargePrintSelectedSound = soundNames.Contains("Sound 1")
                ? "Sound 1"
                : fallbackName;
            isChanged = true;
        }

        if (string.Equals(VolumeRemovedSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            VolumeRemovedSelectedSound = soundNames.Contains("Sound 13")
                ? "Sound 13"
                : fallbackName;
            isChanged = true;
        }

        // True means some setting matched the deleted name, even if the replacement equalled the
        // old value and its setter raised no event.
        return isChanged;
    }

    /// <summary>
    /// The exponents are set first in the initializer so the threshold setters compute mirrors with
    /// them. Event subscribers are not carried over, so the copy's assignments reach no existing
    /// handler. The copy starts from defaults, so a threshold equal to the default 0 skips its
    /// setter and leaves its mirrors at 0.
    /// </summary>
    public DOMNotificationConfig Clone()
    {
        return new DOMNotificationConfig
        {
            minStepExponent = minStepExponent,
            minVolumeExponent = minVolumeExponent,
            //Large volume
            LargeVolumeSelectedSound = LargeVolumeSelectedSound,
            LargeVolumeCustomVoiceText = LargeVolumeCustomVoiceText,
            IsLargeVolumeNotificationEnabled = IsLargeVolumeNotificationEnabled,
            LargeVolumeMinValue = LargeVolumeMinValue,
            LargeVolumeMaxValue = LargeVolumeMaxValue,
            LargeVolumeOffsetPct = LargeVolumeOffsetPct,
            LargeVolumeSelectedRangeMode = LargeVolumeSelectedRangeMode,
            LargeVolumeShowNotification = LargeVolumeShowNotification,
            IsLargeVolumeNotificationSetLocally = IsLargeVolumeNotificationSetLocally,
            //Volume removed
            VolumeRemovedSelectedSound = VolumeRemovedSelectedSound,
            VolumeRemovedCustomVoiceText = VolumeRemovedCustomVoiceText,
            IsVolumeRemovedNotificationEnabled = IsVolumeRemovedNotificationEnabled,
            VolumeRemovedShowNotification = VolumeRemovedShowNotification,
            VolumeDecreasePercentage = VolumeDecreasePercentage,
            IsVolumeRemovedNotificationSetLocally = IsVolumeRemovedNotificationSetLocally,
            //Large print
            IsLargePrintNotificationEnabled = IsLargePrintNotificationEnabled,
            LargePrintMaxValue = LargePrintMaxValue,
            LargePrintMinValue = LargePrintMinValue,
            LargePrintSelectedRangeMode = LargePrintSelectedRangeMode,
            LargePrintIntervalMs = LargePrintIntervalMs,
            LargePrintShowNotification = LargePrintShowNotification,
            IsLargePrintNotificationSetLocally = IsLargePrintNotificationSetLocally,
            LargePrintSelectedSound = LargePrintSelectedSound,
            LargePrintCustomVoiceText = LargePrintCustomVoiceText
        };
    }

    /// <summary>
    /// Overwrites this instance's settings with those of source, raising OnGlobalSettingsChanged on
    /// this instance once for each property whose value differs.
    /// </summary>
    public void CopyFrom(DOMNotificationConfig source)
    {
        // Fields are assigned directly before the property setters run, so the thresholds below
        // rescale with the source's exponents. The existing scaled values are refreshed with the
        // copied exponents right after they are assigned.
        minStepExponent = source.minStepExponent;
        minVolumeExponent = source.minVolumeExponent;
        // Passing the exponent difference as tickSize lets UpdateLongValue rebuild the same
        // minVolumeExponent: step 2 and volume 8 give tickSize 6, and 2 + 6 = 8. This refresh is
        // needed because the setters below skip values equal to the current ones, which would
        // otherwise leave those mirrors on the old exponents.
        UpdateLongValue(minStepExponent, (byte)(minVolumeExponent - minStepExponent));
        //Large volume
        LargeVolumeSelectedSound = source.LargeVolumeSelectedSound;
        LargeVolumeCustomVoiceText = source.LargeVolumeCustomVoiceText;
        IsLargeVolumeNotificationEnabled = source.IsLargeVolumeNotificationEnabled;
        LargeVolumeMinValue = source.LargeVolumeMinValue;
        LargeVolumeMaxValue = source.LargeVolumeMaxValue;
        LargeVolumeOffsetPct = source.LargeVolumeOffsetPct;
        LargeVolumeSelectedRangeMode = source.LargeVolumeSelectedRangeMode;
        LargeVolumeShowNotification = source.LargeVolumeShowNotification;
        IsLargeVolumeNotificationSetLocally = source.IsLargeVolumeNotificationSetLocally;
        //Volume removed
        VolumeRemovedSelectedSound = source.VolumeRemovedSelectedSound;
        VolumeRemovedCustomVoiceText = source.VolumeRemovedCustomVoiceText;
        IsVolumeRemovedNotificationEnabled = source.IsVolumeRemovedNotificationEnabled;
        VolumeRemovedShowNotification = source.VolumeRemovedShowNotification;
        VolumeDecreasePercentage = source.VolumeDecreasePercentage;
        IsVolumeRemovedNotificationSetLocally = source.IsVolumeRemovedNotificationSetLocally;
        //Large print
        LargePrintSelectedSound = source.LargePrintSelectedSound;
        LargePrintCustomVoiceText = source.LargePrintCustomVoiceText;
        IsLargePrintNotificationEnabled = source.IsLargePrintNotificationEnabled;
        LargePrintMinValue = source.LargePrintMinValue;
        LargePrintMaxValue = source.LargePrintMaxValue;
        LargePrintSelectedRangeMode = source.LargePrintSelectedRangeMode;
        LargePrintIntervalMs = source.LargePrintIntervalMs;
        LargePrintShowNotification = source.LargePrintShowNotification;
        IsLargePrintNotificationSetLocally = source.IsLargePrintNotificationSetLocally;
    }

    /// <summary>
    /// Copies global values into each of the three groups whose set-locally flag is false; groups
    /// flagged as local are left as they are. The flags themselves are never changed here. Every
    /// value that differs raises OnGlobalSettingsChanged, so one call can raise many events.
    /// </summary>
    public void ApplyGlobalSettings(NotificationExchangeConfig notificationGlobalSettings)
    {
        if (!IsLargeVolumeNotificationSetLocally)
        {
            LargeVolumeSelectedSound = notificationGlobalSettings.LargeVolumeSelectedSound;
            LargeVolumeCustomVoiceText = notificationGlobalSettings.LargeVolumeCustomVoiceText;
            IsLargeVolumeNotificationEnabled = notificationGlobalSettings.IsLargeVolumeNotificationEnabled;
            LargeVolumeMinValue = notificationGlobalSettings.LargeVolumeMinValue;
            LargeVolumeMaxValue = notificationGlobalSettings.LargeVolumeMaxValue;
            LargeVolumeOffsetPct = notificationGlobalSettings.LargeVolumeOffsetPct;
            LargeVolumeSelectedRangeMode = notificationGlobalSettings.LargeVolumeSelectedRangeMode;
            LargeVolumeShowNotification = notificationGlobalSettings.LargeVolumeShowNotification;
            LargeVolumeOffsetPct = notificationGlobalSettings.LargeVolumeOffsetPct;
        }

        // The large-print min/max go through their setters, so their mirrors are refreshed with
        // the exponents this instance already holds.
        if (!IsLargePrintNotificationSetLocally)
        {
            LargePrintSelectedSound = notificationGlobalSettings.LargePrintSelectedSound;
            LargePrintCustomVoiceText = notificationGlobalSettings.LargePrintCustomVoiceText;
            IsLargePrintNotificationEnabled = notificationGlobalSettings.IsLargePrintNotificationEnabled;
            LargePrintMinValue = notificationGlobalSettings.LargePrintMinValue;
            LargePrintMaxValue = notificationGlobalSettings.LargePrintMaxValue;
            LargePrintSelectedRangeMode = notificationGlobalSettings.LargePrintSelectedRangeMode;
            LargePrintIntervalMs = notificationGlobalSettings.LargePrintIntervalMs;
            LargePrintShowNotification = notificationGlobalSettings.LargePrintShowNotification;
        }

        // VolumeDecreasePercentage goes through the clamping setter, so a global value outside
        // 1–100 is stored clamped, and the multiplier follows it.
        if (!IsVolumeRemovedNotificationSetLocally)
        {
            VolumeRemovedSelectedSound = notificationGlobalSettings.VolumeRemovedSelectedSound;
            VolumeRemovedCustomVoiceText = notificationGlobalSettings.VolumeRemovedCustomVoiceText;
            IsVolumeRemovedNotificationEnabled = notificationGlobalSettings.IsVolumeRemovedNotificationEnabled;
            VolumeRemovedShowNotification = notificationGlobalSettings.VolumeRemovedShowNotification;
            VolumeDecreasePercentage = notificationGlobalSettings.VolumeDecreasePercentage;
        }
    }

    /// <summary>
    /// True when at least one of the three groups overrides the global settings. It reads the
    /// backing fields only and has no side effects.
    /// </summary>
    public bool IsLocalChanged()
    {
        return isLargeVolumeNotificationSetLocally ||
               isLargePrintNotificationSetLocally ||
               isVolumeRemovedNotificationSetLocally;
    }

    /// <summary>
    /// Sets both exponents and recomputes all ten integer mirrors from the stored decimal
    /// thresholds, without raising OnGlobalSettingsChanged. The volume exponent is the sum of the
    /// two arguments: stepSize 3 and tickSize 2 give minStepExponent 3 and minVolumeExponent 5.
    /// </summary>
    public void UpdateLongValue(byte stepSize, byte tickSize)
    {
        minStepExponent = stepSize;
        minVolumeExponent = (byte)(stepSize + tickSize);

        // Backing fields are read directly, so every mirror is rebuilt even when its threshold has
        // not changed, unlike in the setters.
        LargePrintMinValueLong = Symbol.GetLong(largePrintMinValue, minStepExponent);
        LargePrintMaxValueLong = Symbol.GetLong(largePrintMaxValue, minStepExponent);
        LargeVolumeMinValueLong = Symbol.GetLong(largeVolumeMinValue, minStepExponent);
        LargeVolumeMaxValueLong = Symbol.GetLong(largeVolumeMaxValue, minStepExponent);

        LargePrintMinValueUsdLong = Symbol.GetLong(largePrintMinValue, minVolumeExponent);
        LargePrintMaxValueUsdLong = Symbol.GetLong(largePrintMaxValue, minVolumeExponent);
        LargeVolumeMinValueUsdLong = Symbol.GetLong(largeVolumeMinValue, minVolumeExponent);
        LargeVolumeMinValueUsd128 = Symbol.GetInt128(largeVolumeMinValue, minVolumeExponent);
        LargeVolumeMaxValueUsdLong = Symbol.GetLong(largeVolumeMaxValue, minVolumeExponent);
        LargeVolumeMaxValueUsd128 = Symbol.GetInt128(largeVolumeMaxValue, minVolumeExponent);
    }
}
