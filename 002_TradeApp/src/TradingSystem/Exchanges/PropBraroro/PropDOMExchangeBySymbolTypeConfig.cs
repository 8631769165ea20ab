using Microsoft.EntityFrameworkCore;
using System.Globalization;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Represents a configuration for a DOM exchange by symbol type, encapsulating various volume and detection settings, which can be loaded
/// from and saved to a database context.
/// </summary>
/// <remarks>Use this class to manage symbol-specific configuration for a single PropBraroro settings symbol type.
/// All properties are loaded from and saved to the database as setting items keyed by settings symbol type and property name.</remarks>
internal sealed class PropDOMExchangeBySymbolTypeConfig(ExchangeType exchangeType, PropSettingsSymbolType settingsSymbolType) : BaseDOMExchangeBySymbolTypeConfig(exchangeType, SymbolType.Unified, true)
{
	#region Variables

	/// <summary>
	/// Part of every stored key, so each symbol type keeps its own set of settings.
	/// </summary>
	private readonly PropSettingsSymbolType settingsSymbolType = settingsSymbolType;
	private decimal fullScaleVolume;
	private decimal bigVolume1;
	private decimal bigVolume2;
	private decimal minVolumeToHideDeals;
	private decimal minVolumeToHideVolumes;
	private decimal minVolumeToRemoveDeals;
	private decimal fullScaleVolumeByVolume;
	private decimal fullScaleVolumeByDelta;
	private decimal fullScaleVolumeByBidAsk;
	private bool icebergDetection;
	/// <summary>
	/// Default used when no stored value exists; LoadFromDB falls back to the same 2.
	/// </summary>
	private int icebergMultiplier = 2;
	/// <summary>
	/// Default used when no stored value exists; LoadFromDB falls back to the same 100.
	/// </summary>
	private long icebergMinVolume = 100;

	#endregion

	#region Public properties

	public PropSettingsSymbolType SettingsSymbolType => settingsSymbolType;

	/// <summary>
	/// Gets or sets the full scale volume value.
	/// </summary>
	public decimal FullScaleVolume { get => fullScaleVolume; set => fullScaleVolume = value; }
	/// <summary>
	/// Gets or sets the first big volume threshold.
	/// </summary>
	public decimal BigVolume1 { get => bigVolume1; set => bigVolume1 = value; }
	/// <summary>
	/// Gets or sets the second big volume threshold.
	/// </summary>
	public decimal BigVolume2 { get => bigVolume2; set => bigVolume2 = value; }
	/// <summary>
	/// Gets or sets the minimum volume of order that displayed in the DOM control;<br/>
	/// It is recommended to use a value greater than 1 to prevent mini-orders from being shown in the DOM.
	/// </summary>
	public decimal MinVolumeToHideDeals { get => minVolumeToHideDeals; set => minVolumeToHideDeals = value; }
	/// <summary>
	/// Gets or sets the minimum volume of order that shows volumes in the DOM control;<br/>
	/// It is recommended to use a value greater than 99 to limit the number of visible levels.
	/// </summary>
	public decimal MinVolumeToHideVolumes { get => minVolumeToHideVolumes; set => minVolumeToHideVolumes = value; }
	/// <summary>
	/// Gets or sets the minimum volume required to remove deals.
	/// </summary>
	public decimal MinVolumeToRemoveDeals { get => minVolumeToRemoveDeals; set => minVolumeToRemoveDeals = value; }
	/// <summary>
	/// Gets or sets the volume threshold used for determining the full scale volume by volume.
	/// </summary>
	public decimal FullScaleVolumeByVolume { get => fullScaleVolumeByVolume; set => fullScaleVolumeByVolume = value; }
	/// <summary>
	/// Gets or sets the maximum value considered when normalizing bid/ask volume in the DOM control.
	/// </summary>
	public decimal FullScaleVolumeByBidAsk { get => fullScaleVolumeByBidAsk; set => fullScaleVolumeByBidAsk = value; }
	/// <summary>
	/// Gets or sets the delta volume threshold used for determining the full scale visualization in the DOM control.
	/// </summary>
	public decimal FullScaleVolumeByDelta { get => fullScaleVolumeByDelta; set => fullScaleVolumeByDelta = value; }
	/// <summary>
	/// Enable/Disable automatic detection of iceberg orders.
	/// </summary>
	public bool IcebergDetection { get => icebergDetection; set => icebergDetection = value; }
	/// <summary>
	/// Threshold for detecting iceberg orders (updateVolume > currentVolume * icebergMultiplier).
	/// </summary>
	public int IcebergMultiplier { get => icebergMultiplier; set => icebergMultiplier = value; }
	/// <summary>
	/// Minimum current volume to analyze for iceberg detection.
	/// </summary>
	public long IcebergMinVolume { get => icebergMinVolume; set => icebergMinVolume = value; }

	/// <summary>
	/// The Effective properties are plain pass-throughs here, so base-class code reads and writes
	/// the same fields as the public properties.
	/// </summary>
	internal override decimal EffectiveFullScaleVolume { get => FullScaleVolume; set => FullScaleVolume = value; }
	internal override decimal EffectiveBigVolume1 { get => BigVolume1; set => BigVolume1 = value; }
	internal override decimal EffectiveBigVolume2 { get => BigVolume2; set => BigVolume2 = value; }
	internal override decimal EffectiveMinVolumeToHideDeals { get => MinVolumeToHideDeals; set => MinVolumeToHideDeals = value; }
	internal override decimal EffectiveMinVolumeToHideVolumes { get => MinVolumeToHideVolumes; set => MinVolumeToHideVolumes = value; }
	internal override decimal EffectiveMinVolumeToRemoveDeals { get => MinVolumeToRemoveDeals; set => MinVolumeToRemoveDeals = value; }
	internal override decimal EffectiveFullScaleVolumeByVolume { get => FullScaleVolumeByVolume; set => FullScaleVolumeByVolume = value; }
	internal override decimal EffectiveFullScaleVolumeByDelta { get => FullScaleVolumeByDelta; set => FullScaleVolumeByDelta = value; }
	internal override decimal EffectiveFullScaleVolumeByBidAsk { get => FullScaleVolumeByBidAsk; set => FullScaleVolumeByBidAsk = value; }

	#endregion

	#region Public methods

	/// <summary>
	/// Only keys[0] is used; e.g. FullScaleVolume for symbol type X gives
	/// "PropDOMExchangeBySymbolTypeConfig.X.FullScaleVolume". Renaming a property or the class
	/// changes the key, and stored values are then no longer found.
	/// </summary>
	public override string GetPropertyID(params object[] keys) => $"{nameof(PropDOMExchangeBySymbolTypeConfig)}.{SettingsSymbolType}.{keys[0]}";

	public override void LoadFromDB(DbContext context) {
		var fullScaleVolumeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolume)));
		// Decimal values pass through ToCulteredNumberStr and parse with the app default culture;
		// a missing row or unparsable text gives zero.
		FullScaleVolume = fullScaleVolumeSetting is not null && decimal.TryParse(fullScaleVolumeSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out decimal val) ? val : decimal.Zero;
		var bigVolume1Setting = context.Find<DBSettingItem>(GetPropertyID(nameof(BigVolume1)));
		BigVolume1 = bigVolume1Setting is not null && decimal.TryParse(bigVolume1Setting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var bigVolume2Setting = context.Find<DBSettingItem>(GetPropertyID(nameof(BigVolume2)));
		BigVolume2 = bigVolume2Setting is not null && decimal.TryParse(bigVolume2Setting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var minVolumeToHideDealsSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(MinVolumeToHideDeals)));
		MinVolumeToHideDeals = minVolumeToHideDealsSetting is not null && decimal.TryParse(minVolumeToHideDealsSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var minVolumeToHideVolumesSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(MinVolumeToHideVolumes)));
		MinVolumeToHideVolumes = minVolumeToHideVolumesSetting is not null && decimal.TryParse(minVolumeToHideVolumesSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var minVolumeToRemoveDealsSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(MinVolumeToRemoveDeals)));
		MinVolumeToRemoveDeals = minVolumeToRemoveDealsSetting is not null && decimal.TryParse(minVolumeToRemoveDealsSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var fullScaleVolumeByVolumeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeByVolume)));
		FullScaleVolumeByVolume = fullScaleVolumeByVolumeSetting is not null && decimal.TryParse(fullScaleVolumeByVolumeSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var fullScaleByDeltaSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeByDelta)));
		FullScaleVolumeByDelta = fullScaleByDeltaSetting is not null && decimal.TryParse(fullScaleByDeltaSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var fullScaleByBidAskSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(FullScaleVolumeByBidAsk)));
		FullScaleVolumeByBidAsk = fullScaleByBidAskSetting is not null && decimal.TryParse(fullScaleByBidAskSetting.Data.ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out val) ? val : decimal.Zero;
		var icebergDetectionSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(IcebergDetection)));
		// A missing or unparsable value turns detection off.
		IcebergDetection = icebergDetectionSetting is not null && bool.TryParse(icebergDetectionSetting.Data, out bool valB) && valB;
		var icebergMultiplierSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(IcebergMultiplier)));
		// Integer settings parse with the invariant culture, matching how SaveToDB writes them;
		// failure restores the default of 2.
		IcebergMultiplier = icebergMultiplierSetting is not null && int.TryParse(icebergMultiplierSetting.Data, NumberStyles.Any, CultureInfo.InvariantCulture, out int valI) ? valI : 2;
		var icebergMinVolumeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(IcebergMinVolume)));
		// Failure restores the default of 100.
		IcebergMinVolume = icebergMinVolumeSetting is not null && long.TryParse(icebergMinVolumeSetting.Data, NumberStyles.Any, CultureInfo.InvariantCulture, out long valL) ? valL : 100;
	}

	public override void SaveToDB(DbContext context) {
		// Only adds new rows; with rows for these keys already tracked or stored, saving depends
		// on how the caller handles existing keys.
		context.AddRange(
			new DBSettingItem(GetPropertyID(nameof(FullScaleVolume)), FullScaleVolume.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(BigVolume1)), BigVolume1.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(BigVolume2)), BigVolume2.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(MinVolumeToHideDeals)), MinVolumeToHideDeals.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(MinVolumeToHideVolumes)), MinVolumeToHideVolumes.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(MinVolumeToRemoveDeals)), MinVolumeToRemoveDeals.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeByVolume)), FullScaleVolumeByVolume.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeByDelta)), FullScaleVolumeByDelta.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(FullScaleVolumeByBidAsk)), FullScaleVolumeByBidAsk.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(IcebergDetection)), IcebergDetection.ToString()),
			new DBSettingItem(GetPropertyID(nameof(IcebergMultiplier)), IcebergMultiplier.ToString(CultureInfo.InvariantCulture)),
			new DBSettingItem(GetPropertyID(nameof(IcebergMinVolume)), IcebergMinVolume.ToString(CultureInfo.InvariantCulture))
		);
	}
	#endregion
}
