/*
 * Holds the order-book display thresholds for one exchange and one symbol type, all in USD, and
 * moves them to and from a key/value settings table through an EF Core DbContext. Each setting is
 * stored as its own DBSettingItem whose key comes from GetPropertyID, so LoadFromDB and SaveToDB
 * must use the same property names for a value to round-trip. The Effective* overrides let code
 * that works through the base class read and write these same USD fields. Missing or unparseable
 * rows fall back to zero, except the density lifetime threshold, which takes a per-exchange,
 * per-symbol-type default that InitializeDefault also applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ReactiveUI;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;
using VolumeDensity = TradeApp.Models.TradingSystem.VolumeDensity;

namespace TradeApp.Models.Configuration.App
{
    /// <summary>
    /// ExchangeType and SymbolType feed both the storage keys and the density lifetime default, so
    /// each exchange and symbol-type pair has its own independent set of values.
    /// </summary>
    class DOMExchangeBySymbolTypeConfig : BaseDOMExchangeBySymbolTypeConfig
    {
        // all properties in USD presentation
        private decimal fullScaleVolumeInUSD;
        private decimal bigVolume1InUSD;
        private decimal bigVolume2InUSD;
        private decimal minVolumeToHideDealsInUSD;
        private decimal minVolumeToRemoveDealsInUSD;
        private decimal minVolumeToHideVolumesInUSD;
        private decimal densityLifetimeMinFullPriceInUSD;
        private decimal fullScaleVolumeByVolumeInUSD;
        private decimal fullScaleVolumeByDeltaInUSD;
        private decimal fullScaleVolumeByBidAskInUSD;
        /// <summary>
        /// Kept as an object rather than a number: SaveToDB stores only its DepthType, and
        /// LoadFromDB builds a new instance from that integer.
        /// </summary>
        private DomDepthInfo depthUpdateInfo;
        public DOMExchangeBySymbolTypeConfig(ExchangeType exchangeType, SymbolType symbolType)
            :  base(exchangeType, symbolType, false)
        {
            // The depth info starts as DomDepthInfo(0), so it is non-null until something assigns
            // null through DepthUpdateInfo; the decimal thresholds start at zero by default.
            depthUpdateInfo = new DomDepthInfo(0);
        }
        public decimal FullScaleVolumeInUSD
        {
            get { return fullScaleVolumeInUSD; }
            set { fullScaleVolumeInUSD = value; }
        }
        public decimal BigVolume1InUSD
        {
            get { return bigVolume1InUSD; }
            set { bigVolume1InUSD = value; }
        }
        public decimal BigVolume2InUSD
        {
            get { return bigVolume2InUSD; }
            set { bigVolume2InUSD = value; }
        }
        public decimal MinVolumeToHideDealsInUSD
        {
            get { return minVolumeToHideDealsInUSD; }
            set { minVolumeToHideDealsInUSD = value; }
        }
        public decimal MinVolumeToRemoveDealsInUSD
        {
            get { return minVolumeToRemoveDealsInUSD; }
            set { minVolumeToRemoveDealsInUSD = value; }
        }
        public decimal MinVolumeToHideVolumesInUSD
        {
            get { return minVolumeToHideVolumesInUSD; }
            set { minVolumeToHideVolumesInUSD = value; }
        }
        public decimal DensityLifetimeMinFullPriceInUSD
        {
            get { return densityLifetimeMinFullPriceInUSD; }
            set { densityLifetimeMinFullPriceInUSD = value; }
        }
        public decimal FullScaleVolumeByVolumeInUSD
        {
            get { return fullScaleVolumeByVolumeInUSD; }
            set { fullScaleVolumeByVolumeInUSD = value; }
        }
        public decimal FullScaleVolumeByDeltaInUSD
        {
            get { return fullScaleVolumeByDeltaInUSD; }
            set { fullScaleVolumeByDeltaInUSD = value; }
        }
        public decimal FullScaleVolumeByBidAskInUSD
        {
            get { return fullScaleVolumeByBidAskInUSD; }
            set { fullScaleVolumeByBidAskInUSD = value; }
        }
        public DomDepthInfo DepthUpdateInfo
        {
            get { return depthUpdateInfo; }
            set { depthUpdateInfo = value; }
        }
        /// <summary>
        /// These overrides add no conversion: each maps a base-class Effective* name straight onto
        /// the matching USD property. Setting EffectiveBigVolume1 to 50000 makes BigVolume1InUSD
        /// 50000, and that value is saved under the BigVolume1InUSD key.
        /// DensityLifetimeMinFullPriceInUSD has no Effective* override in this class.
        /// </summary>
        internal override decimal EffectiveFullScaleVolume
        {
            get => FullScaleVolumeInUSD;
            set => FullScaleVolumeInUSD = value;
        }

        internal override decimal EffectiveBigVolume1
        {
            get => BigVolume1InUSD;
            set => BigVolume1InUSD = value;
        }

        internal override decimal EffectiveBigVolume2
        {
            get => BigVolume2InUSD;
            set => BigVolume2InUSD = value;
        }

        internal override decimal EffectiveMinVolumeToHideDeals
        {
            get => MinVolumeToHideDealsInUSD;
            set => MinVolumeToHideDealsInUSD = value;
        }

        internal override decimal EffectiveMinVolumeToHideVolumes
        {
            get => MinVolumeToHideVolumesInUSD;
            set => MinVolumeToHideVolumesInUSD = value;
        }

        internal override decimal EffectiveMinVolumeToRemoveDeals
        {
            get => MinVolumeToRemoveDealsInUSD;
            set => MinVolumeToRemoveDealsInUSD = value;
        }

        internal override decimal EffectiveFullScaleVolumeByVolume
        {
            get => FullScaleVolumeByVolumeInUSD;
            set => FullScaleVolumeByVolumeInUSD = value;
        }

        internal override decimal EffectiveFullScaleVolumeByDelta
        {
            get => FullScaleVolumeByDeltaInUSD;
            set => FullScaleVolumeByDeltaInUSD = value;
        }

        internal override decimal EffectiveFullScaleVolumeByBidAsk
        {
            get => FullScaleVolumeByBidAskInUSD;
            set => FullScaleVolumeByBidAskInUSD = value;
        }

        /// <summary>
        /// Only keys[0] is used, and an empty keys array throws IndexOutOfRangeException. For a
        /// spot config, GetPropertyID(nameof(BigVolume1InUSD)) yields
        /// "DOMExchangeBySymbolTypeConfig.&lt;exchange&gt;.Spot.BigVolume1InUSD". The symbol type
        /// in the key keeps the spot and futures rows of the same exchange apart.
        /// </summary>
        public override string GetPropertyID(params object[] keys)
        {
            return $"{nameof(DOMExchangeBySymbolTypeConfig)}.{ExchangeType}.{SymbolType}.{keys[0]}";
        }
        /// <summary>
        /// Each setting is looked up by primary key with Find and read on its own, so one missing
        /// or bad row affects only that setting. Stored text passes through
        /// CultureInfoUtility.ToCulteredNumberStr before it is parsed with DefaultCultureInfo,
        /// while SaveToDB writes the values with the invariant culture.
        /// </summary>
        public override void LoadFromDB(DbContext context)
        {
            DBSettingItem item;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeInUSD)));

            // num is declared by this first out argument and reused for every later decimal. When
            // the row is null, the short-circuit skips TryParse, and the block is what gives num
            // its zero.
            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out decimal num)) { num = 0; }

            FullScaleVolumeInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(BigVolume1InUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            BigVolume1InUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(BigVolume2InUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            BigVolume2InUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(MinVolumeToHideDealsInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            MinVolumeToHideDealsInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(MinVolumeToHideVolumesInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            MinVolumeToHideVolumesInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(DensityLifetimeMinFullPriceInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num))
            {
                // Unlike the other thresholds, a missing or unparseable lifetime threshold takes
                // the exchange and symbol-type default from DensityLifetimeThresholds, the same
                // value InitializeDefault uses.
                num = VolumeDensity.DensityLifetimeThresholds.GetDefaultOrZero(ExchangeType, SymbolType);
            }

            DensityLifetimeMinFullPriceInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeByVolumeInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            FullScaleVolumeByVolumeInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeByDeltaInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            FullScaleVolumeByDeltaInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeByBidAskInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            FullScaleVolumeByBidAskInUSD = num;

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(DepthUpdateInfo)));

            if (item == null || !int.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var intNum)) { intNum = 0; }

            // Negative stored depths are clamped, so "-3" becomes DomDepthInfo(0). A fresh
            // instance replaces the existing one, so anything still holding the old object does
            // not see the loaded value.
            DepthUpdateInfo = new DomDepthInfo(Math.Max(intNum, 0));

            item = context.Find<DBSettingItem>(GetPropertyID(nameof(MinVolumeToRemoveDealsInUSD)));

            if (item == null || !decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(item.Data), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out num)) { num = 0; }

            MinVolumeToRemoveDealsInUSD = num;
        }

        /// <summary>
        /// AddRange only marks the eleven items as Added in the context; the rows are written when
        /// the caller saves changes. Decimals are formatted with the invariant culture, so 1500.5
        /// is written as "1500.5" whatever the machine culture is. A null DepthUpdateInfo is
        /// written as "0", which LoadFromDB reads back as DomDepthInfo(0).
        /// </summary>
        public override void SaveToDB(DbContext context)
        {
            context.AddRange(new DBSettingItem[]
            {
                new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeInUSD)), FullScaleVolumeInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(BigVolume1InUSD)), BigVolume1InUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(BigVolume2InUSD)), BigVolume2InUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(MinVolumeToHideDealsInUSD)), MinVolumeToHideDealsInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(MinVolumeToHideVolumesInUSD)), MinVolumeToHideVolumesInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(DensityLifetimeMinFullPriceInUSD)), DensityLifetimeMinFullPriceInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeByVolumeInUSD)), FullScaleVolumeByVolumeInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeByDeltaInUSD)), FullScaleVolumeByDeltaInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeByBidAskInUSD)), FullScaleVolumeByBidAskInUSD.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(DepthUpdateInfo)), DepthUpdateInfo == null?0.ToString(CultureInfo.InvariantCulture):DepthUpdateInfo.DepthType.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(MinVolumeToRemoveDealsInUSD)), MinVolumeToRemoveDealsInUSD.ToString(CultureInfo.InvariantCulture))
            });
        }

        /// <summary>
        /// Resets every threshold to zero except the density lifetime threshold, which gets the
        /// exchange and symbol-type default, as in LoadFromDB.
        /// </summary>
        internal void InitializeDefault()
        {
            FullScaleVolumeInUSD = 0;
            MinVolumeToRemoveDealsInUSD = BigVolume2InUSD = BigVolume1InUSD = MinVolumeToHideVolumesInUSD = MinVolumeToHideDealsInUSD = 0;
            DensityLifetimeMinFullPriceInUSD = VolumeDensity.DensityLifetimeThresholds.GetDefaultOrZero(ExchangeType, SymbolType);
            FullScaleVolumeByVolumeInUSD = FullScaleVolumeByDeltaInUSD = FullScaleVolumeByBidAskInUSD = 0;
            // The depth info is changed in place rather than replaced, so whoever holds this
            // DomDepthInfo sees the exchange's default depth type. When it is null, nothing is
            // created and the depth stays null.
            if (DepthUpdateInfo != null)
            {
                DepthUpdateInfo.DepthType = TradingCore.ExchangeStorage[ExchangeType].DefaultDepthType;
            }
        }
    }
}
