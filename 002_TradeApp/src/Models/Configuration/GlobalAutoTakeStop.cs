/*
 * Reads legacy auto take/stop settings, stored as separate setting rows, and copies them into a
 * TradingExchangeConfig. SaveToDB and LoadFromDB always throw, so OldLoadFromDB is the only
 * working path. It calls LoadSettings once for Spot and once for Future. Each call looks up rows
 * by generated IDs, parses them, and normalises the modes before the results are compared against
 * defaults and copied.
 */
using Microsoft.EntityFrameworkCore;
using System;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration
{
    [Obsolete("Please use TradeApp.Models.Configuration.TradingExchangeConfig for AutoSLTP settings.")]
    internal sealed class GlobalAutoTakeStop : IDBSettings, IDBData
    {
        public GlobalAutoTakeStop(ExchangeType exchangeType)
        {
            ExchangeType = exchangeType;
            SpotSettings = new AutoTakeStopSettings();
            FuturesSettings = new AutoTakeStopSettings();
        }

        public AutoTakeStopSettings SpotSettings { get; set; }
        public AutoTakeStopSettings FuturesSettings { get; set; }
        internal ExchangeType ExchangeType { get; }

        public string GetPropertyID(params object[] keys)
        {
            // Only keys[0] is used, so an empty array throws IndexOutOfRangeException; "AutoStop"
            // gives "GlobalAutoTakeStop.<ExchangeType>.AutoStop".
            return $"{nameof(GlobalAutoTakeStop)}.{ExchangeType}.{keys[0]}";
        }

        public void SaveToDB(DbContext context)
        {
            // Throws on every call, for saving as well as loading below.
            throw new NotSupportedException($"Obsolet. Please use {nameof(TradeApp)}.{nameof(TradeApp.Models)}.{nameof(TradeApp.Models.Configuration)}.{nameof(TradingExchangeConfig)} for AutoSLTP settings");
        }
        public void LoadFromDB(DbContext context)
        {
            throw new NotSupportedException($"Obsolet. Please use {nameof(TradeApp)}.{nameof(TradeApp.Models)}.{nameof(TradeApp.Models.Configuration)}.{nameof(TradingExchangeConfig)} for AutoSLTP settings");
        }

        public bool OldLoadFromDB(DbContext context, TradingExchangeConfig newConfig)
        {
            SpotSettings = LoadSettings(context, SymbolType.Spot);
            FuturesSettings = LoadSettings(context, SymbolType.Future);
            //Здесь паттерн старой и новой конфигурации
            if (SpotSettings.AutoTake != 0 || SpotSettings.AutoStop != 0 ||
                FuturesSettings.AutoTake != 0 || FuturesSettings.AutoStop != 0 ||
                SpotSettings.AutoTakeMode != AutoTakeStopMode.Percent || SpotSettings.AutoStopMode != AutoTakeStopMode.Percent ||
                FuturesSettings.AutoTakeMode != AutoTakeStopMode.Percent || FuturesSettings.AutoStopMode != AutoTakeStopMode.Percent)
            {
                // Reached when any value is nonzero or any mode is not Percent; otherwise
                // newConfig is left untouched, and the return value reports whether it changed.
                newConfig.SpotSettings.AutoTake = SpotSettings.AutoTake;
                newConfig.SpotSettings.AutoTakeMode = SpotSettings.AutoTakeMode;
                newConfig.SpotSettings.AutoStop = SpotSettings.AutoStop;
                newConfig.SpotSettings.AutoStopMode = SpotSettings.AutoStopMode;
                newConfig.FuturesSettings.AutoTake = FuturesSettings.AutoTake;
                newConfig.FuturesSettings.AutoTakeMode = FuturesSettings.AutoTakeMode;
                newConfig.FuturesSettings.AutoStop = FuturesSettings.AutoStop;
                newConfig.FuturesSettings.AutoStopMode = FuturesSettings.AutoStopMode;
                return true;
            }
            return false;
        }

        private static AutoTakeStopMode ParseMode(DBSettingItem? a)
        {
            // A missing row or unparsable data yields Percent. Enum.TryParse also accepts numeric
            // strings, so "0" parses to the value 0, which CheckMode then handles.
            if(a == null || !Enum.TryParse(a.Data, out AutoTakeStopMode realMode))
            {
                return AutoTakeStopMode.Percent;
            }
            return realMode;
        }

        private static void CheckMode(AutoTakeStopSettings a)
        {
            // A mode of 0 discards the stored amount and falls back to Percent with a zero value;
            // the same applies to the take side below.
            if(a.AutoStopMode == 0)
            {
                a.AutoStop = 0;
                a.AutoStopMode = AutoTakeStopMode.Percent;
            }
            if(a.AutoTakeMode== 0)
            {
                a.AutoTake = 0;
                a.AutoTakeMode = AutoTakeStopMode.Percent;
            }
        }

        private AutoTakeStopSettings LoadSettings(DbContext context, SymbolType symbolType)
        {
            // These IDs include the symbol type, for example
            // "GlobalAutoTakeStop.<ExchangeType>.Spot.AutoStop", and take precedence.
            var sAutoStop = context.Find<DBSettingItem>(GetSpecificPropertyID(symbolType, nameof(AutoTakeStopSettings.AutoStop)));
            var sAutoTake = context.Find<DBSettingItem>(GetSpecificPropertyID(symbolType, nameof(AutoTakeStopSettings.AutoTake)));
            var sAutoStopMode = context.Find<DBSettingItem>(GetSpecificPropertyID(symbolType, nameof(AutoTakeStopSettings.AutoStopMode)));
            var sAutoTakeMode = context.Find<DBSettingItem>(GetSpecificPropertyID(symbolType, nameof(AutoTakeStopSettings.AutoTakeMode)));

            // The IDs without a symbol type are a fallback for the two amounts only; the modes
            // have no fallback, and if neither row exists the amount is 0.
            var oAutoStop = context.Find<DBSettingItem>(GetPropertyID(nameof(AutoTakeStopSettings.AutoStop)));
            var oAutoTake = context.Find<DBSettingItem>(GetPropertyID(nameof(AutoTakeStopSettings.AutoTake)));

            var res = new AutoTakeStopSettings
            {
                AutoStop = sAutoStop != null ? NumericUtility.ParseDecimal(sAutoStop.Data) :
                         oAutoStop != null ? NumericUtility.ParseDecimal(oAutoStop.Data) : 0,
                AutoTake = sAutoTake != null ? NumericUtility.ParseDecimal(sAutoTake.Data) : 
                         oAutoTake != null ? NumericUtility.ParseDecimal(oAutoTake.Data) : 0,
                AutoStopMode = ParseMode(sAutoStopMode),
                AutoTakeMode = ParseMode(sAutoTakeMode)
            };
            // Runs after parsing, so a mode of 0 read from the database also zeroes its amount.
            CheckMode(res);
            return res;
        }

        /// <summary>
        /// Nests the symbol type and setting name into the single key that GetPropertyID reads.
        /// </summary>
        private string GetSpecificPropertyID(SymbolType symbolType, string value)
            => GetPropertyID($"{symbolType}.{value}");
    }
}
