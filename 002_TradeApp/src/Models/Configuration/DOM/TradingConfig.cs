using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration.DOM
{
    /// <summary>
    /// An or priority setting primarily for <see cref="TradingControlView"/>'s self, which can be applied across all <see cref="TradingControlView"/>s (default), or individually (local override)
    /// </summary>
    internal sealed class TradingConfig
    {
        internal const int DefaultAutoStop = 0;
        internal const int DefaultAutoTake = 0;
        internal const int DefaultLimitOrderRange = 0;
        internal const int DefaultStopOrderSlippage = 0;
        internal const int DefaultTriggerOrderSlippage = 0;
        internal const AutoTakeStopMode DefaultAutoStopMode = AutoTakeStopMode.Money;
        internal const AutoTakeStopMode DefaultAutoTakeMode = AutoTakeStopMode.Money;
        internal const bool DefaultLimitOrderRangeIsPercent = false;
        internal const bool DefaultStopOrderSlippageIsPercent = false;
        internal const bool DefaultTriggerOrderSlippageIsPercent = false;

        /// <summary>
        /// This parameterless constructor serves Newtonsoft.Json. It does not assign the Default
        /// constants above, so properties start at their type defaults.
        /// </summary>
        [JsonConstructor]
        public TradingConfig()
        {

        }

        /// <summary>Distance from stop in absolute or percent value <see cref="AutoStopIsPercent"/></summary>
        /// <value><c>0</c> if there is no auto-stop</value>
        public decimal AutoStop { get; set; }
        public AutoTakeStopMode AutoStopMode { get; set; }
        public bool AutoStopIsPercent
        {
            get => AutoStopMode == AutoTakeStopMode.Percent;
            // Only true selects Percent; false, as in settings saved before modes existed, turns
            // Percent into Money and keeps a money or ticks mode already read.
            set => AutoStopMode = value ? AutoTakeStopMode.Percent : AutoStopMode == AutoTakeStopMode.Percent ? AutoTakeStopMode.Money : AutoStopMode;
        }
        /// <summary>
        /// The mode is what is saved: this flag is only read from settings saved before modes
        /// existed. Read after the mode, a false flag leaves a money or ticks mode as it is.
        /// </summary>
        public bool ShouldSerializeAutoStopIsPercent() => false;
        // Special flag to indicate if displayed local changes aren't synchronized with global settings.
        // If `true` - don't apply global setting
        public bool IsAutoStopSetLocally { get; set; }
        /// <summary>
        /// This is an alias over the same value as IsAutoStopSetLocally, so writing either name
        /// changes both.
        /// </summary>
        public bool AutoStopIsSetLocally { get => IsAutoStopSetLocally; set => IsAutoStopSetLocally = value; }

        /// <summary>Distance from take in absolute or percent value <see cref="AutoTakeIsPercent"/></summary>
        /// <value><c>0</c> if there is no auto-take</value>
        public decimal AutoTake { get; set; }
        public AutoTakeStopMode AutoTakeMode { get; set; }
        public bool AutoTakeIsPercent
        {
            get => AutoTakeMode == AutoTakeStopMode.Percent;
            // Same mapping as AutoStopIsPercent: false keeps a money or ticks mode, and Percent
            // becomes Money.
            set => AutoTakeMode = value ? AutoTakeStopMode.Percent : AutoTakeMode == AutoTakeStopMode.Percent ? AutoTakeStopMode.Money : AutoTakeMode;
        }
        public bool ShouldSerializeAutoTakeIsPercent() => false;
        // Special flag to indicate if displayed local changes aren't synchronized with global settings.
        // If `true` - don't apply global setting
        public bool IsAutoTakeSetLocally { get; set; }
        /// <summary>
        /// This is an alias over the same value as IsAutoTakeSetLocally.
        /// </summary>
        public bool AutoTakeIsSetLocally { get => IsAutoTakeSetLocally; set => IsAutoTakeSetLocally = value; }

        /// <summary>Limit order's allowed distance from last<br/>Absolute or percent value <see cref="LimitOrderRangeIsPercent"/></summary>
        /// <value><c>0</c> if unlimited</value>
        public decimal LimitOrderRange { get; set; }
        /// <summary>Is <see cref="LimitOrderRange"/> in relative to last price percents?</summary>
        public bool LimitOrderRangeIsPercent { get; set; }
        /// <summary>Slippage for stop orders in absolute or percent value <see cref="StopOrderSlippageIsPercent"/></summary>
        /// <value><c>0</c> if no slippage</value>
        public decimal StopOrderSlippage { get; set; }
        public SlippageMode StopOrderSlippageMode { get; set; }
        public bool StopOrderSlippageIsPercent
        {
            get => StopOrderSlippageMode == SlippageMode.Percent;
            // Unlike the auto-stop and auto-take modes, false maps to Ticks here. This setter
            // never produces a mode other than Ticks or Percent.
            set => StopOrderSlippageMode = value ? SlippageMode.Percent : SlippageMode.Ticks;
        }
        // Special flag to indicate if displayed local changes aren't synchronized with global settings.
        // If `true` - don't apply global setting
        public bool StopOrderSlippageIsSetLocally { get; set; }
        /// <summary>Slippage for trigger orders in absolute or percent value <see cref="TriggerOrderSlippageIsPercent"/></summary>
        /// <value><c>0</c> if no slippage</value>
        public decimal TriggerOrderSlippage { get; set; }
        public SlippageMode TriggerOrderSlippageMode { get; set; }
        public bool TriggerOrderSlippageIsPercent
        {
            get => TriggerOrderSlippageMode == SlippageMode.Percent;
            set => TriggerOrderSlippageMode = value ? SlippageMode.Percent : SlippageMode.Ticks;
        }
        // Special flag to indicate if displayed local changes aren't synchronized with global settings.
        // If `true` - don't apply global setting
        public bool TriggerOrderSlippageIsSetLocally { get; set; }

        /// <summary>
        /// Loads setting from database
        /// </summary>
        /// <remarks>
        /// - Tries to parse decimal, changes them to <see cref="decimal.Zero"/> if failed
        /// </remarks>
        [Obsolete("Load from another place now")]
        public void LoadFromDBOld(DbContext context, string ownerIdentifier)
        {
            DBSettingItem? autoStopRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(AutoStop), ownerIdentifier));
            // A missing record and unparsable text both give zero. The text is normalised by
            // ToCulteredNumberStr, then parsed with DefaultCultureInfo and NumberStyles.Any.
            AutoStop = autoStopRecord is not null && decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(autoStopRecord.Data), System.Globalization.NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out decimal value)
                ? value
                : decimal.Zero;

            DBSettingItem? autoTakeRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(AutoTake), ownerIdentifier));
            AutoTake = autoTakeRecord is not null && decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(autoTakeRecord.Data), System.Globalization.NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out value)
                ? value
                : decimal.Zero;

            DBSettingItem? limitOrderRangeRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(LimitOrderRange), ownerIdentifier));
            LimitOrderRange = limitOrderRangeRecord is not null && decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(limitOrderRangeRecord.Data), System.Globalization.NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out value)
                ? value
                : decimal.Zero;

            DBSettingItem? stopOrderSlippageRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(StopOrderSlippage), ownerIdentifier));
            StopOrderSlippage = stopOrderSlippageRecord is not null && decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(stopOrderSlippageRecord.Data), System.Globalization.NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out value)
                ? value
                : decimal.Zero;

            DBSettingItem? autoStopIsPercentRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(AutoStopIsPercent), ownerIdentifier));
            // A missing or unparsable record counts as false, which leaves the Money mode a new
            // config starts with.
            AutoStopIsPercent = autoStopIsPercentRecord is not null && bool.TryParse(autoStopIsPercentRecord.Data, out bool valueBl) && valueBl;

            DBSettingItem? autoTakeIsPercentRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(AutoTakeIsPercent), ownerIdentifier));
            AutoTakeIsPercent = autoTakeIsPercentRecord is not null && bool.TryParse(autoTakeIsPercentRecord.Data, out valueBl) && valueBl;
            // This must run after both IsPercent flags are read. Any mode left as None becomes
            // Percent with a zero distance, and its local flag is cleared; a false or missing flag
            // never gives None, so a stored AutoStop of "15" with AutoStopIsPercent "false"
            // stays 15 in Money mode.
            MigrateAutoTakeStopModes();

            DBSettingItem? triggerOrderSlippageRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(TriggerOrderSlippage), ownerIdentifier));
            TriggerOrderSlippage = triggerOrderSlippageRecord is not null && decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(triggerOrderSlippageRecord.Data), System.Globalization.NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out value)
                ? value
                : decimal.Zero;

            DBSettingItem? limitOrderRangeIsPercentRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(LimitOrderRangeIsPercent), ownerIdentifier));
            // Any failure gives false here, the same result as the && form used for the auto
            // flags.
            LimitOrderRangeIsPercent = limitOrderRangeIsPercentRecord is not null && bool.TryParse(limitOrderRangeIsPercentRecord.Data, out valueBl) ? valueBl : false;

            DBSettingItem? stopOrderSlippageIsPercentRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(StopOrderSlippageIsPercent), ownerIdentifier));
            StopOrderSlippageIsPercent = stopOrderSlippageIsPercentRecord is not null && bool.TryParse(stopOrderSlippageIsPercentRecord.Data, out valueBl) ? valueBl : false;

            DBSettingItem? triggerOrderSlippageIsPercentRecord = context.Find<DBSettingItem>(GetSettingsStorageKey(nameof(TriggerOrderSlippageIsPercent), ownerIdentifier));
            TriggerOrderSlippageIsPercent = triggerOrderSlippageIsPercentRecord is not null && bool.TryParse(triggerOrderSlippageIsPercentRecord.Data, out valueBl) ? valueBl : false;
        }

        /// <summary>
        /// Create a clone
        /// </summary>
        internal TradingConfig Clone()
        {
            // Every stored property is copied. The IsPercent and IsSetLocally aliases derive from
            // these, so they are not listed. A new stored property must be added here, or clones
            // will drop it.
            return new()
            {
                AutoTake = AutoTake,
                AutoStop = AutoStop,
                LimitOrderRange = LimitOrderRange,

                AutoStopMode = AutoStopMode,
                AutoTakeMode = AutoTakeMode,
                IsAutoStopSetLocally = IsAutoStopSetLocally,
                IsAutoTakeSetLocally = IsAutoTakeSetLocally,
                LimitOrderRangeIsPercent = LimitOrderRangeIsPercent,
                StopOrderSlippage = StopOrderSlippage,
                StopOrderSlippageMode = StopOrderSlippageMode,
                StopOrderSlippageIsSetLocally = StopOrderSlippageIsSetLocally,
                TriggerOrderSlippage = TriggerOrderSlippage,
                TriggerOrderSlippageMode = TriggerOrderSlippageMode,
                TriggerOrderSlippageIsSetLocally = TriggerOrderSlippageIsSetLocally,
            };
        }

        /// <summary>
        /// In case <paramref name="tradingSettings"/> are selected — apply them locally
        /// </summary>
        internal void ApplyGlobalSettings(TradingSettings tradingSettings)
        {
            // Each mode is copied together with its value, so a pair never mixes a global half
            // with a local half. LimitOrderRange and its percent flag have no global counterpart
            // here and are left unchanged.
            if (!StopOrderSlippageIsSetLocally) // Don't apply globals if overridden locally
            {
                StopOrderSlippageMode = tradingSettings.StopSlippageMode;
                StopOrderSlippage = tradingSettings.StopSlippage;
            }
            if (!TriggerOrderSlippageIsSetLocally)
            {
                TriggerOrderSlippageMode = tradingSettings.TriggerSlippageMode;
                TriggerOrderSlippage = tradingSettings.TriggerSlippage;
            }
            if (!AutoStopIsSetLocally)
            {
                AutoStopMode = tradingSettings.AutoStopMode;
                AutoStop = tradingSettings.AutoStop;
            }
            if (!AutoTakeIsSetLocally)
            {
                AutoTakeMode = tradingSettings.AutoTakeMode;
                AutoTake = tradingSettings.AutoTake;
            }
        }

        internal void MigrateAutoTakeStopModes()
        {
            // None is normalised to a zero distance in Percent mode. The local flag is cleared so
            // ApplyGlobalSettings can overwrite the value afterwards.
            if (AutoStopMode == AutoTakeStopMode.None)
            {
                AutoStop = decimal.Zero;
                AutoStopMode = AutoTakeStopMode.Percent;
                IsAutoStopSetLocally = false;
            }

            if (AutoTakeMode == AutoTakeStopMode.None)
            {
                AutoTake = decimal.Zero;
                AutoTakeMode = AutoTakeStopMode.Percent;
                IsAutoTakeSetLocally = false;
            }
        }

        /// <summary>
        /// Returns true if any group is shielded from ApplyGlobalSettings. LimitOrderRange has no
        /// local flag, so it never affects the result.
        /// </summary>
        internal bool IsLocalChanged()
        {
            return AutoStopIsSetLocally
                || AutoTakeIsSetLocally
                || TriggerOrderSlippageIsSetLocally
                || StopOrderSlippageIsSetLocally;
        }

        /// <summary>
        /// For old versions of setting storage (when settings stored in an SQL table)
        /// </summary>
        private static string GetSettingsStorageKey(params object[] properties)
        {
            // Only the first two arguments are used, and fewer than two throws
            // IndexOutOfRangeException. Example: ("AutoStop", "panel1") gives
            // "TradingConfig.AutoStop.panel1".
            return $"{nameof(TradingConfig)}.{properties[0]}.{properties[1]}";
        }
    }
}
