/*
 * Holds a trade tape's volume filter and unit, persisted as three setting rows whose keys include
 * the owner ID. The decimal limits are converted into the symbol's long representation by
 * RecalcLong, which has to run after loading, cloning or changing the unit or symbol before the
 * long fields are meaningful.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.TradeTape
{
    internal sealed class TradeTapeUserConfig
    {
        public decimal? MinVolume { get; set; } = null;
        public long MinVolumeLong { get; set; } = 0;
        public decimal? MaxVolume { get; set; } = null;
        public long MaxVolumeLong { get; set; } = 0;
        public TradeTapeVolumeUnit VolumeUnit { get; set; } = TradeTapeVolumeUnit.Usdt;

        public static TradeTapeUserConfig LoadFromDB(DbContext context, string ownerID)
        {
            TradeTapeUserConfig result = new TradeTapeUserConfig();

            // A missing row or text that fails to parse both give 0m rather than null. The stored
            // text is passed through ToCulteredNumberStr before it is parsed with the invariant
            // culture.
            DBSettingItem? dbMinVolume = context.Find<DBSettingItem>(PropertyOwned("MinVolume", ownerID));
            result.MinVolume = dbMinVolume != null && decimal.TryParse(dbMinVolume.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out decimal minVolume) ? minVolume : 0m;
            DBSettingItem? dbMaxVolume = context.Find<DBSettingItem>(PropertyOwned("MaxVolume", ownerID));
            result.MaxVolume = dbMaxVolume != null && decimal.TryParse(dbMaxVolume.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out decimal maxVolume) ? maxVolume : 0m;
            DBSettingItem? dbVolumeUnit = context.Find<DBSettingItem>(PropertyOwned("VolumeUnit", ownerID));
            // When a row exists, its text is converted with Usdt as the fallback value.
            result.VolumeUnit = dbVolumeUnit == null ? TradeTapeVolumeUnit.Usdt : dbVolumeUnit.Data.FromString(TradeTapeVolumeUnit.Usdt);

            return result;
        }

        /// <summary>
        /// The long fields are not copied, so they stay 0 until RecalcLong runs on the clone.
        /// </summary>
        public TradeTapeUserConfig Clone()
        {
            TradeTapeUserConfig result = new TradeTapeUserConfig()
            {
                MinVolume = this.MinVolume,
                MaxVolume = this.MaxVolume,
                VolumeUnit = this.VolumeUnit,
            };
            return result;
        }

        /// <summary>
        /// A null limit counts as 0. Usdt limits go through GetLongMoney, and any other unit goes
        /// through GetLongQuantity.
        /// </summary>
        public void RecalcLong(Symbol symbol)
        {
            if (symbol == null)
            {
                this.MinVolumeLong = 0;
                this.MaxVolumeLong = 0;
                return;
            }

            this.MinVolumeLong = this.VolumeUnit == TradeTapeVolumeUnit.Usdt ? symbol.GetLongMoney(this.MinVolume ?? 0) : symbol.GetLongQuantity(this.MinVolume ?? 0);
            this.MaxVolumeLong = this.VolumeUnit == TradeTapeVolumeUnit.Usdt ? symbol.GetLongMoney(this.MaxVolume ?? 0) : symbol.GetLongQuantity(this.MaxVolume ?? 0);
        }

        /// <summary>
        /// Only marks the three rows as added: nothing is written until the caller saves the
        /// context, and rows with the same keys must not already be tracked or stored.
        /// </summary>
        public void SaveToDB(DbContext context, string ownerID)
        {
            context.AddRange(
                new DBSettingItem(PropertyOwned("MinVolume", ownerID), this.MinVolume?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
                new DBSettingItem(PropertyOwned("MaxVolume", ownerID), this.MaxVolume?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
                new DBSettingItem(PropertyOwned("VolumeUnit", ownerID), this.VolumeUnit.ToString())
            );
        }

        /// <summary>
        /// Uses only the first two arguments and throws if fewer are passed. For example,
        /// ("MinVolume", "w1") gives "TradeTapeUserConfig.MinVolume.w1".
        /// </summary>
        private static string PropertyOwned(params object[] properties)
        {
            return $"{nameof(TradeTapeUserConfig)}.{properties[0]}.{properties[1]}";
        }
    }
}
