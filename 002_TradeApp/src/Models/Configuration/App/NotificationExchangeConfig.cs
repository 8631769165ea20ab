/*
 * Holds one exchange's notification settings for five kinds of notification: large volume, volume
 * removed, large print, connection restored and connection lost. It moves these settings between a
 * key-value settings table, another instance and the settings view model. LoadFromDB reads each
 * property from a DBSettingItem row keyed by GetPropertyID, so every key is scoped to the exchange
 * type passed to the constructor. SaveToDB writes the same keys back as culture-invariant text.
 * Missing or unparsable rows fall back to per-property defaults, and loading ends by filling blank
 * sound choices. RemapDeletedSound and EnsureDefaultSoundsAssigned use the same preferred-sound
 * names and the same fallback rule.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App;

internal sealed class NotificationExchangeConfig : IDBSettings
{

    /// <summary>
    /// These bounds feed the clamp in the VolumeDecreasePercentage setter. The default is used when
    /// no row or no view-model value exists.
    /// </summary>
    internal static readonly decimal DefaultVolumeDecreasePercentage = 70m;
    internal static readonly decimal MinimumVolumeDecreasePercentage = 1m;
    internal static readonly decimal MaximumVolumeDecreasePercentage = 100m;

    internal const bool DefaultIsExchangeConnectionNotificationEnabled = true;
    /// <summary>
    /// Starts at the same 70 as DefaultVolumeDecreasePercentage, so a fresh instance matches what
    /// LoadFromDB produces when the row is missing.
    /// </summary>
    private decimal _volumeDecreasePercentage = 70m;
    /// <summary>
    /// Set once in the constructor and embedded in every storage key by GetPropertyID. Two
    /// instances with different exchange types therefore read and write separate rows.
    /// </summary>
    private readonly ExchangeType _exchangeType;

    public NotificationExchangeConfig(ExchangeType exchangeType)
    {
        _exchangeType = exchangeType;
    }

    public string? LargeVolumeSelectedSound { get; set; }
    public string? LargeVolumeCustomVoiceText { get; set; }
    public bool IsLargeVolumeNotificationEnabled { get; set; }
    public decimal LargeVolumeMinValue { get; set; }
    public decimal LargeVolumeMaxValue { get; set; }
    public NotificationVolumeType LargeVolumeSelectedRangeMode { get; set; }
    public bool LargeVolumeShowNotification { get; set; }
    /// <summary>
    /// No clamp is applied here, unlike VolumeDecreasePercentage. Whatever parses from storage or
    /// comes from the view model is kept as is.
    /// </summary>
    public decimal LargeVolumeOffsetPct { get; set; }
    public string? VolumeRemovedSelectedSound { get; set; }
    public string? VolumeRemovedCustomVoiceText { get; set; }
    public bool IsVolumeRemovedNotificationEnabled { get; set; }
    public bool VolumeRemovedShowNotification { get; set; }

    /// <summary>
    /// Every assignment is clamped to the range 1 to 100. For example, 150 becomes 100, 0 becomes 1
    /// and 70 stays 70. This covers values from the database, from the view model and from
    /// CopyFrom.
    /// </summary>
    public decimal VolumeDecreasePercentage
    {
        get => _volumeDecreasePercentage;
        set => _volumeDecreasePercentage = Math.Clamp(value, MinimumVolumeDecreasePercentage, MaximumVolumeDecreasePercentage);
    }

    public string? LargePrintSelectedSound { get; set; }
    public string? LargePrintCustomVoiceText { get; set; }
    public bool IsLargePrintNotificationEnabled { get; set; }
    public decimal LargePrintMinValue { get; set; }
    public decimal LargePrintMaxValue { get; set; }
    public NotificationVolumeType LargePrintSelectedRangeMode { get; set; }
    /// <summary>
    /// Stored in milliseconds, while Apply receives seconds from the view model and multiplies by
    /// 1000.
    /// </summary>
    public int LargePrintIntervalMs { get; set; }
    public bool LargePrintShowNotification { get; set; }

    public string? ExchangeСonnectionCustomVoiceText { get; set; }
    public bool IsExchangeСonnectionNotificationEnabled { get; set; }

    public bool ExchangeLostСonnectionShowNotification { get; set; }

    public string? ExchangeLostСonnectionCustomVoiceText { get; set; }
    public bool IsExchangeLostСonnectionNotificationEnabled { get; set; }

    /// <summary>
    /// Internal rather than public, but still saved, loaded, copied and remapped like the public
    /// sound properties.
    /// </summary>
    internal string? ExchangeConnectionSelectedSound { get; set; }
    internal string? ExchangeLostСonnectionSelectedSound { get; set; }
    /// <summary>
    /// Exposes the constructor value. CopyFrom does not change it, so a copy keeps its own storage
    /// keys.
    /// </summary>
    internal ExchangeType ExchangeType => _exchangeType;

    /// <summary>
    /// Evaluated on every access, so it reflects the product context at the moment of loading. It
    /// gives Lots only when the context is initialized and the product is prop; otherwise it gives
    /// USD.
    /// </summary>
    private static NotificationVolumeType DefaultRangeMode =>
        ProductContext.IsInitialized && ProductContext.Current.IsProp
            ? NotificationVolumeType.Lots
            : NotificationVolumeType.USD;

    /// <summary>
    /// Only keys[0] is used, so callers must pass at least one key. For a property name P, the key
    /// is "NotificationExchangeConfig.{exchange type}.P", which ties each row to both this class
    /// and the exchange.
    /// </summary>
    public string GetPropertyID(params object[] keys)
    {
        return $"{nameof(NotificationExchangeConfig)}.{ExchangeType}.{keys[0]}";
    }

    /// <summary>
    /// Each property does its own Find by key, so a missing row only affects that property. Strings
    /// may stay null, enabled flags default to false, and ShowNotification flags default to true.
    /// Numbers default to 0, except the percentage and interval, which have their own defaults. The
    /// call to EnsureDefaultSoundsAssigned at the end must come after all sound fields are read.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        var largeVolumeSoundDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeSelectedSound)));
        LargeVolumeSelectedSound = largeVolumeSoundDBItem?.Data;

        var largeVolumeCustomeVoiceTextDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeCustomVoiceText)));
        LargeVolumeCustomVoiceText = largeVolumeCustomeVoiceTextDBItem?.Data;

        var isLargeVolumeNotificationEnabledDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsLargeVolumeNotificationEnabled)));
        // bool.TryParse leaves the out value false when the row is missing (null Data) or its text
        // is not a boolean. The notification therefore starts disabled.
        _ = bool.TryParse(isLargeVolumeNotificationEnabledDBItem?.Data, out var isLargeVolumeNotificationEnabledResult);
        IsLargeVolumeNotificationEnabled = isLargeVolumeNotificationEnabledResult;

        var largeVolumeMinValueDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeMinValue)));
        // Stored text is passed through ToCulteredNumberStr and parsed with the app's default
        // culture and NumberStyles.Any. SaveToDB writes invariant text, so both sides must keep
        // agreeing on the format. A missing row or a failed parse yields 0.
        LargeVolumeMinValue = largeVolumeMinValueDBItem != null && decimal.TryParse(largeVolumeMinValueDBItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var decNum1)
            ? decNum1
            : 0;

        var largeVolumeMaxValueDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeMaxValue)));
        LargeVolumeMaxValue = largeVolumeMaxValueDBItem != null && decimal.TryParse(largeVolumeMaxValueDBItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var decNum2)
            ? decNum2
            : 0;

        var largeVolumeSelectedRangeModeDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeSelectedRangeMode)));
        // A missing row gives the product-dependent default. A present row is converted by
        // FromString, which is also given DefaultRangeMode as its fallback.
        LargeVolumeSelectedRangeMode = largeVolumeSelectedRangeModeDBItem == null
            ? DefaultRangeMode
            : largeVolumeSelectedRangeModeDBItem.Data.FromString<NotificationVolumeType>(DefaultRangeMode);

        var largeVolumeShowNotificationDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeShowNotification)));
        var largeVolumeShowNotificationParsed = bool.TryParse(largeVolumeShowNotificationDBItem?.Data, out var largeVolumeShowNotificationResult);
        // A missing row or unparsable text counts as shown. Only text parsing to false turns it
        // off. For example, no row gives true, "False" gives false and "True" gives true.
        LargeVolumeShowNotification = !largeVolumeShowNotificationParsed || largeVolumeShowNotificationResult;

        var largeVolumeOffsetPct = context.Find<DBSettingItem>(GetPropertyID(nameof(LargeVolumeOffsetPct)));
        LargeVolumeOffsetPct = largeVolumeOffsetPct != null && decimal.TryParse(largeVolumeOffsetPct.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var decNum3)
            ? decNum3
            : 0;

        var volumeRemovedSelectedSoundDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(VolumeRemovedSelectedSound)));
        VolumeRemovedSelectedSound = volumeRemovedSelectedSoundDBItem?.Data;

        var volumeRemovedCustomVoiceTextDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(VolumeRemovedCustomVoiceText)));
        VolumeRemovedCustomVoiceText = volumeRemovedCustomVoiceTextDBItem?.Data;

        // This row is keyed by IsVolumeRemovedNotificationEnabled, despite the variable name, and
        // feeds the enabled flag. It defaults to false when missing.
        var volumeRemovedShowNotification = context.Find<DBSettingItem>(GetPropertyID(nameof(IsVolumeRemovedNotificationEnabled)));
        _ = bool.TryParse(volumeRemovedShowNotification?.Data, out bool showNotification);
        IsVolumeRemovedNotificationEnabled = showNotification;

        var volumeRemovedShowNotificationDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(VolumeRemovedShowNotification)));
        var volumeRemovedShowNotificationParsed = bool.TryParse(volumeRemovedShowNotificationDBItem?.Data, out var volumeRemovedShowNotificationResult);
        VolumeRemovedShowNotification = !volumeRemovedShowNotificationParsed || volumeRemovedShowNotificationResult;

        var volumeDecreasePercentageDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(VolumeDecreasePercentage)));
        // The parsed value goes through the clamping setter, so a stored "250" loads as 100. A
        // missing row gives the default of 70.
        VolumeDecreasePercentage = volumeDecreasePercentageDBItem != null && decimal.TryParse(volumeDecreasePercentageDBItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var decimalVolumeDecreasePercentage)
            ? decimalVolumeDecreasePercentage
            : DefaultVolumeDecreasePercentage;

        var largePrintSelectedSoundDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintSelectedSound)));
        LargePrintSelectedSound = largePrintSelectedSoundDBItem?.Data;

        var largePrintCustomVoiceTextDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintCustomVoiceText)));
        LargePrintCustomVoiceText = largePrintCustomVoiceTextDBItem?.Data;

        var isLargePrintNotificationEnabledDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsLargePrintNotificationEnabled)));
        _ = bool.TryParse(isLargePrintNotificationEnabledDBItem?.Data, out var isLargePrintNotificationEnabledResult);
        IsLargePrintNotificationEnabled = isLargePrintNotificationEnabledResult;

        var largePrintMinValueDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintMinValue)));
        LargePrintMinValue = largePrintMinValueDBItem != null && decimal.TryParse(largePrintMinValueDBItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var dNum1)
            ? dNum1
            : 0;

        var largePrintMaxValueDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintMaxValue)));
        LargePrintMaxValue = largePrintMaxValueDBItem != null && decimal.TryParse(largePrintMaxValueDBItem.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var dNum2)
            ? dNum2
            : 0;


        var largePrintSelectedRangeModeDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintSelectedRangeMode)));
        LargePrintSelectedRangeMode = largePrintSelectedRangeModeDBItem == null
            ? DefaultRangeMode
            : largePrintSelectedRangeModeDBItem.Data.FromString<NotificationVolumeType>(DefaultRangeMode);

        var largePrintShowNotificationDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintShowNotification)));
        var largePrintShowNotificationParsed = bool.TryParse(largePrintShowNotificationDBItem?.Data, out var largePrintShowNotificationResult);
        LargePrintShowNotification = !largePrintShowNotificationParsed || largePrintShowNotificationResult;

        var intervalMsDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(LargePrintIntervalMs)));
        // Unlike the decimal fields, this text is parsed directly without ToCulteredNumberStr. A
        // missing row or a failed parse gives 5000 ms.
        LargePrintIntervalMs = intervalMsDBItem != null && int.TryParse(intervalMsDBItem.Data, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var parsedIntervalMs) ? parsedIntervalMs : 5000;

        // The presence of this one row decides where all three connection-restored settings come
        // from. An empty stored value still counts as present.
        var exchangeReconnectSelectedSoundDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeConnectionSelectedSound)));
        // NOTE: Исключения падают! Проверять на null!
        if (exchangeReconnectSelectedSoundDBItem == null)
        {
            // With no per-exchange row, the sound, voice text and enabled flag are all taken from
            // the application-wide notification settings instead of per-exchange defaults.
            ExchangeConnectionSelectedSound = ProgramCore.ConfigManager.Notifications.ExchangeReconnectionSelectedSound;

            ExchangeСonnectionCustomVoiceText = ProgramCore.ConfigManager.Notifications.ExchangeReconnectionCustomVoiceText;

            IsExchangeСonnectionNotificationEnabled = ProgramCore.ConfigManager.Notifications.IsExchangeReconnectNotificationEnabled;
        }
        else
        {
            ExchangeConnectionSelectedSound = exchangeReconnectSelectedSoundDBItem?.Data;

            var exchangeСonnectionCustomVoiceTextDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeСonnectionCustomVoiceText)));
            // NOTE: Исключения падают! Проверять на null!
            ExchangeСonnectionCustomVoiceText = exchangeСonnectionCustomVoiceTextDBItem?.Data;

            // In this branch the enabled flag defaults to true when its row is missing or
            // unparsable, the same pattern used for the ShowNotification flags.
            var isExchangeСonnectionNotificationEnabledDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsExchangeСonnectionNotificationEnabled)));
            var isExchangeСonnectionNotificationEnabledParsed = bool.TryParse(isExchangeСonnectionNotificationEnabledDBItem?.Data, out var isExchangeСonnectionNotificationEnabledResult);
            IsExchangeСonnectionNotificationEnabled = !isExchangeСonnectionNotificationEnabledParsed || isExchangeСonnectionNotificationEnabledResult;
        }



        var exchangeLostСonnectionSelectedSoundDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeLostСonnectionSelectedSound)));
        ExchangeLostСonnectionSelectedSound = exchangeLostСonnectionSelectedSoundDBItem?.Data;

        var exchangeLostСonnectionCustomVoiceTextDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeLostСonnectionCustomVoiceText)));
        ExchangeLostСonnectionCustomVoiceText = exchangeLostСonnectionCustomVoiceTextDBItem?.Data;

        var isExchangeLostСonnectionNotificationEnabledDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsExchangeLostСonnectionNotificationEnabled)));
        // Unlike connection restored, the lost-connection enabled flag defaults to false when its
        // row is missing or unparsable.
        _ = bool.TryParse(isExchangeLostСonnectionNotificationEnabledDBItem?.Data, out var isExchangeLostСonnectionNotificationEnabledResult);
        IsExchangeLostСonnectionNotificationEnabled = isExchangeLostСonnectionNotificationEnabledResult;

        // The row is keyed by ExchangeLostСonnectionShowNotification and follows the default-true
        // rule for ShowNotification flags.
        var isExchangeLostConnectionNotificationEnabledDBItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ExchangeLostСonnectionShowNotification)));
        var isExchangeLostConnectionNotificationEnabledParsed = bool.TryParse(isExchangeLostConnectionNotificationEnabledDBItem?.Data, out var isExchangeLostConnectionNotificationEnabledResult);
        ExchangeLostСonnectionShowNotification = !isExchangeLostConnectionNotificationEnabledParsed || isExchangeLostConnectionNotificationEnabledResult;
        // This replaces sounds left null or blank by the reads above. Since SaveToDB writes null
        // sounds as empty strings, such a value comes back from storage as a preferred or fallback
        // sound, not as blank.
        EnsureDefaultSoundsAssigned();
    }

    /// <summary>
    /// Adds one new DBSettingItem per persisted property, using the same keys LoadFromDB reads.
    /// Null strings are written as empty text. Booleans are written via ToString as True or False,
    /// which bool.TryParse reads back. Numbers use the invariant culture.
    /// </summary>
    public void SaveToDB(DbContext context)
    {
        context.AddRange(new DBSettingItem(GetPropertyID(nameof(LargeVolumeSelectedSound)), LargeVolumeSelectedSound ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(LargeVolumeCustomVoiceText)), LargeVolumeCustomVoiceText ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(IsLargeVolumeNotificationEnabled)), IsLargeVolumeNotificationEnabled.ToString()),
                         new DBSettingItem(GetPropertyID(nameof(LargeVolumeMinValue)), LargeVolumeMinValue.ToString(CultureInfo.InvariantCulture)),
                         new DBSettingItem(GetPropertyID(nameof(LargeVolumeMaxValue)), LargeVolumeMaxValue.ToString(CultureInfo.InvariantCulture)),
                         new DBSettingItem(GetPropertyID(nameof(LargeVolumeSelectedRangeMode)), LargeVolumeSelectedRangeMode.AsString()),
                         new DBSettingItem(GetPropertyID(nameof(LargeVolumeShowNotification)), LargeVolumeShowNotification.ToString()),

                         new DBSettingItem(GetPropertyID(nameof(LargeVolumeOffsetPct)), LargeVolumeOffsetPct.ToString(CultureInfo.InvariantCulture)),

                         new DBSettingItem(GetPropertyID(nameof(VolumeRemovedSelectedSound)), VolumeRemovedSelectedSound ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(VolumeRemovedCustomVoiceText)), VolumeRemovedCustomVoiceText ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(IsVolumeRemovedNotificationEnabled)), IsVolumeRemovedNotificationEnabled.ToString()),
                         new DBSettingItem(GetPropertyID(nameof(VolumeRemovedShowNotification)), VolumeRemovedShowNotification.ToString()),
                         new DBSettingItem(GetPropertyID(nameof(VolumeDecreasePercentage)), VolumeDecreasePercentage.ToString(CultureInfo.InvariantCulture)),

                         new DBSettingItem(GetPropertyID(nameof(LargePrintSelectedSound)), LargePrintSelectedSound ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(LargePrintCustomVoiceText)), LargePrintCustomVoiceText ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(IsLargePrintNotificationEnabled)), IsLargePrintNotificationEnabled.ToString()),
                         new DBSettingItem(GetPropertyID(nameof(LargePrintMinValue)), LargePrintMinValue.ToString(CultureInfo.InvariantCulture)),
                         new DBSettingItem(GetPropertyID(nameof(LargePrintMaxValue)), LargePrintMaxValue.ToString(CultureInfo.InvariantCulture)),
                         new DBSettingItem(GetPropertyID(nameof(LargePrintSelectedRangeMode)), LargePrintSelectedRangeMode.AsString()),
                         new DBSettingItem(GetPropertyID(nameof(LargePrintIntervalMs)), LargePrintIntervalMs.ToString(CultureInfo.InvariantCulture)),
                         new DBSettingItem(GetPropertyID(nameof(LargePrintShowNotification)), LargePrintShowNotification.ToString()),

                         new DBSettingItem(GetPropertyID(nameof(ExchangeConnectionSelectedSound)), ExchangeConnectionSelectedSound ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(ExchangeСonnectionCustomVoiceText)), ExchangeСonnectionCustomVoiceText??string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(IsExchangeСonnectionNotificationEnabled)), IsExchangeСonnectionNotificationEnabled.ToString()),

                         new DBSettingItem(GetPropertyID(nameof(ExchangeLostСonnectionSelectedSound)), ExchangeLostСonnectionSelectedSound ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(ExchangeLostСonnectionCustomVoiceText)), ExchangeLostСonnectionCustomVoiceText ?? string.Empty),
                         new DBSettingItem(GetPropertyID(nameof(IsExchangeLostСonnectionNotificationEnabled)), IsExchangeLostСonnectionNotificationEnabled.ToString()),
                         new DBSettingItem(GetPropertyID(nameof(ExchangeLostСonnectionShowNotification)), ExchangeLostСonnectionShowNotification.ToString())
                         );
    }

    /// <summary>
    /// Copies every settable property from source. The clamped percentage passes through the setter
    /// again without change. ExchangeType is readonly and is not copied, so the target keeps its
    /// own storage keys.
    /// </summary>
    public void CopyFrom(NotificationExchangeConfig source)
    {
        LargeVolumeSelectedSound = source.LargeVolumeSelectedSound;
        LargeVolumeCustomVoiceText = source.LargeVolumeCustomVoiceText;
        IsLargeVolumeNotificationEnabled = source.IsLargeVolumeNotificationEnabled;
        LargeVolumeMinValue = source.LargeVolumeMinValue;
        LargeVolumeMaxValue = source.LargeVolumeMaxValue;
        LargeVolumeSelectedRangeMode = source.LargeVolumeSelectedRangeMode;
        LargeVolumeShowNotification = source.LargeVolumeShowNotification;

        VolumeRemovedSelectedSound = source.VolumeRemovedSelectedSound;
        VolumeRemovedCustomVoiceText = source.VolumeRemovedCustomVoiceText;
        IsVolumeRemovedNotificationEnabled = source.IsVolumeRemovedNotificationEnabled;
        VolumeRemovedShowNotification = source.VolumeRemovedShowNotification;
        VolumeDecreasePercentage = source.VolumeDecreasePercentage;

        LargePrintSelectedSound = source.LargePrintSelectedSound;
        LargePrintCustomVoiceText = source.LargePrintCustomVoiceText;
        IsLargePrintNotificationEnabled = source.IsLargePrintNotificationEnabled;
        LargePrintMinValue = source.LargePrintMinValue;
        LargePrintMaxValue = source.LargePrintMaxValue;
        LargePrintSelectedRangeMode = source.LargePrintSelectedRangeMode;
        LargePrintShowNotification = source.LargePrintShowNotification;

        LargeVolumeOffsetPct = source.LargeVolumeOffsetPct;
        LargePrintIntervalMs = source.LargePrintIntervalMs;

        ExchangeConnectionSelectedSound = source.ExchangeConnectionSelectedSound;
        ExchangeСonnectionCustomVoiceText = source.ExchangeСonnectionCustomVoiceText;
        IsExchangeСonnectionNotificationEnabled = source.IsExchangeСonnectionNotificationEnabled;

        ExchangeLostСonnectionSelectedSound = source.ExchangeLostСonnectionSelectedSound;
        ExchangeLostСonnectionCustomVoiceText = source.ExchangeLostСonnectionCustomVoiceText;
        IsExchangeLostСonnectionNotificationEnabled = source.IsExchangeLostСonnectionNotificationEnabled;
        ExchangeLostСonnectionShowNotification = source.ExchangeLostСonnectionShowNotification;
    }

    /// <summary>
    /// Maps view-model values into this model. Sound choices are reduced to their InternalName, and
    /// a null selection leaves the sound null. Null numeric inputs become 0, except the percentage,
    /// which becomes 70 before clamping, and the interval, which becomes 5000 ms.
    /// </summary>
    public void Apply(NotificationExchangeSettingsViewModel source)
    {
        const decimal millisecondsInSecond = 1000m;

        LargeVolumeSelectedSound = source.LargeVolumeSelectedSound?.InternalName;
        LargeVolumeCustomVoiceText = source.LargeVolumeCustomVoiceText;
        IsLargeVolumeNotificationEnabled = source.IsLargeVolumeNotificationEnabled;
        LargeVolumeShowNotification = source.LargeVolumeShowNotification;
        LargeVolumeMinValue = source.LargeVolumeMinValue ?? 0m;
        LargeVolumeMaxValue = source.LargeVolumeMaxValue ?? 0m;
        LargeVolumeSelectedRangeMode = source.LargeVolumeSelectedRangeMode;

        VolumeRemovedSelectedSound = source.VolumeRemovedSelectedSound?.InternalName;
        VolumeRemovedCustomVoiceText = source.VolumeRemovedCustomVoiceText;
        IsVolumeRemovedNotificationEnabled = source.IsVolumeRemovedNotificationEnabled;
        VolumeRemovedShowNotification = source.VolumeRemovedShowNotification;
        VolumeDecreasePercentage = source.VolumeDecreasePercentage ?? DefaultVolumeDecreasePercentage;

        LargePrintSelectedSound = source.LargePrintSelectedSound?.InternalName;
        LargePrintCustomVoiceText = source.LargePrintCustomVoiceText;
        IsLargePrintNotificationEnabled = source.IsLargePrintNotificationEnabled;
        LargePrintShowNotification = source.LargePrintShowNotification;
        LargePrintMinValue = source.LargePrintMinValue ?? 0m;
        LargePrintMaxValue = source.LargePrintMaxValue ?? 0m;
        LargePrintSelectedRangeMode = source.LargePrintSelectedRangeMode;
        // Seconds are converted to milliseconds and then truncated by the int cast. For example,
        // 2.5 gives 2500, 1.2345 gives 1234.5 and then 1234, and a null seconds value gives 5000.
        LargePrintIntervalMs = (int)((source.LargePrintIntervalSec * millisecondsInSecond) ?? 5000);


        LargeVolumeOffsetPct = source.LargeVolumeOffsetPct ?? 0m;

        ExchangeConnectionSelectedSound = source.ExchangeConnectionSelectedSound?.InternalName;
        ExchangeСonnectionCustomVoiceText = source.ExchangeConnectionCustomVoiceText;
        IsExchangeСonnectionNotificationEnabled = source.IsExchangeConnectionNotificationEnabled;

        ExchangeLostСonnectionSelectedSound = source.ExchangeLostConnectionSelectedSound?.InternalName;
        ExchangeLostСonnectionCustomVoiceText = source.ExchangeLostConnectionCustomVoiceText;
        IsExchangeLostСonnectionNotificationEnabled = source.IsExchangeLostConnectionNotificationEnabled;

        ExchangeLostСonnectionShowNotification = source.ExchangeLostСonnectionShowNotification;
    }

    /// <summary>
    /// Each sound property that exactly equals the deleted name, compared ordinally, is moved to
    /// that property's preferred sound if it exists, and otherwise to the fallback. Properties
    /// using other sounds are left alone.
    /// </summary>
    public void RemapDeletedSound(string deletedSoundName)
    {
        // An empty or null name cannot match a real selection, so nothing is changed and no sounds
        // are fetched.
        if (string.IsNullOrEmpty(deletedSoundName))
        {
            return;
        }

        var allSounds = ProgramCore.SoundsProvider.GetSounds();
        // With no sounds at all, nothing is reassigned, and any property naming the deleted sound
        // keeps that name.
        if (allSounds.Length == 0)
        {
            return;
        }

        // Preferred names are checked against all sounds, system ones included, while the fallback
        // below considers only non-system sounds.
        var availableNames = allSounds.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        // Picks the shortest non-system name, with ties broken ordinally. For example, with
        // "Beep", "Alarm" and "Ding", the two four-letter names tie and "Beep" sorts first. If no
        // non-system sound exists, FirstOrDefault yields null.
        var fallbackName = allSounds
            .Where(s => !s.IsSystem)
            .OrderBy(s => s.Name.Length)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .FirstOrDefault()?.Name!;

        // The per-property preferred names here must match those in EnsureDefaultSoundsAssigned so
        // that remapping and defaulting choose the same sound.
        if (string.Equals(LargeVolumeSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            LargeVolumeSelectedSound = availableNames.Contains("Sound 2")
                ? "Sound 2"
                : fallbackName;
        }

        if (string.Equals(LargePrintSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            LargePrintSelectedSound = availableNames.Contains("Sound 1")
                ? "Sound 1"
                : fallbackName;
        }

        if (string.Equals(VolumeRemovedSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            VolumeRemovedSelectedSound = availableNames.Contains("Sound 13")
                ? "Sound 13"
                : fallbackName;
        }

        if (string.Equals(ExchangeConnectionSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            ExchangeConnectionSelectedSound = availableNames.Contains("Sound 8")
                ? "Sound 8"
                : fallbackName;
        }

        if (string.Equals(ExchangeLostСonnectionSelectedSound, deletedSoundName, StringComparison.Ordinal))
        {
            ExchangeLostСonnectionSelectedSound = availableNames.Contains("Sound 14")
                ? "Sound 14"
                : fallbackName;
        }
    }

    /// <summary>
    /// Fills only the sound properties that are null, empty or whitespace, using the same preferred
    /// name for each property as RemapDeletedSound and the same fallback rule. Properties that
    /// already name a sound are not checked against the available list.
    /// </summary>
    private void EnsureDefaultSoundsAssigned()
    {
        // When all five sounds are already set, this returns before fetching the sound list.
        if (!string.IsNullOrWhiteSpace(LargeVolumeSelectedSound)
            && !string.IsNullOrWhiteSpace(LargePrintSelectedSound)
            && !string.IsNullOrWhiteSpace(VolumeRemovedSelectedSound)
            && !string.IsNullOrWhiteSpace(ExchangeConnectionSelectedSound)
            && !string.IsNullOrWhiteSpace(ExchangeLostСonnectionSelectedSound))
        {
            return;
        }

        // There is no empty-list early exit here. With no sounds, every preferred-name check fails
        // and the fallback is null, so blank properties stay null.
        var allSounds = ProgramCore.SoundsProvider.GetSounds();
        var availableNames = allSounds.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        var fallbackName = allSounds
            .Where(s => !s.IsSystem)
            .OrderBy(s => s.Name.Length)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .FirstOrDefault()?.Name!;

        // Large volume prefers "Sound 2", large print "Sound 1", volume removed "Sound 13",
        // connection restored "Sound 8" and connection lost "Sound 14". Each falls back to the
        // shortest non-system name when its preferred sound is absent.
        if (string.IsNullOrWhiteSpace(LargeVolumeSelectedSound))
        {
            LargeVolumeSelectedSound = availableNames.Contains("Sound 2")
                ? "Sound 2"
                : fallbackName;
        }

        if (string.IsNullOrWhiteSpace(LargePrintSelectedSound))
        {
            LargePrintSelectedSound = availableNames.Contains("Sound 1")
                ? "Sound 1"
                : fallbackName;
        }

        if (string.IsNullOrWhiteSpace(VolumeRemovedSelectedSound))
        {
            VolumeRemovedSelectedSound = availableNames.Contains("Sound 13")
                ? "Sound 13"
                : fallbackName;
        }

        if (string.IsNullOrWhiteSpace(ExchangeConnectionSelectedSound))
        {
            ExchangeConnectionSelectedSound = availableNames.Contains("Sound 8")
                ? "Sound 8"
                : fallbackName;
        }

        if (string.IsNullOrWhiteSpace(ExchangeLostСonnectionSelectedSound))
        {
            ExchangeLostСonnectionSelectedSound = availableNames.Contains("Sound 14")
                ? "Sound 14"
                : fallbackName;
        }
    }
}
