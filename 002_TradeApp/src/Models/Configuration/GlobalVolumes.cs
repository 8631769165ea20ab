/*
 * Holds per-exchange spot and futures volume presets, one five-value array for each of three
 * modes, and persists them as setting rows through an EF Core DbContext. Values come in through
 * Apply, either from view models or from other VolumeSettings, or through LoadFromDB. LoadFromDB
 * reads the full JSON form first and falls back to an older USDT-only list. Applied or loaded
 * values pass through ApplyDefaultSettingIfNull, which fills each mode with a five-element array.
 * SaveToDB writes both stored forms and the time of the last Apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Controls.Settings;

using Braroro.Enums;

namespace TradeApp.Models.Configuration
{
	internal sealed class GlobalVolumes : IDBSettings, IDBData
	{
		/// <summary>
		/// Length every preset array must have. Arrays of any other length are replaced on load or
		/// apply, and legacy lists of any other length are ignored.
		/// </summary>
		internal const int DefaultVolumesCount = 5;
		private const string PropID = "GlobalVolumes";

		private VolumeSettings _spotSettings;
		private VolumeSettings _futuresSettings;
		/// <summary>
		/// Unix milliseconds set by Apply(VolumeSettings, VolumeSettings), or 0 when loading finds
		/// no stored value.
		/// </summary>
		private long _lastAppliedTimestamp;

		private readonly ExchangeType _exchangeType;

		/// <summary>
		/// Starts from a hard reset, so both sides are non-null before any load.
		/// </summary>
		public GlobalVolumes(ExchangeType exchangeType)
		{
			_exchangeType = exchangeType;
			InitializeDefault(true);
		}

		public VolumeSettings SpotSettings { get => _spotSettings; set => _spotSettings = value; }
		public VolumeSettings FuturesSettings { get => _futuresSettings; set => _futuresSettings = value; }
		public long LastAppliedTimestamp { get => _lastAppliedTimestamp; set => _lastAppliedTimestamp = value; }
		internal ExchangeType ExchangeType => _exchangeType;

		/// <summary>
		/// Copies the view model's selected mode and each mode's values into fresh settings. Unlike
		/// the other overload, it neither stamps LastAppliedTimestamp nor normalizes array lengths.
		/// </summary>
		public void Apply(VolumeSettingsControlViewModel spotSettings, VolumeSettingsControlViewModel futuresSettings)
		{
			SpotSettings = new VolumeSettings
			{
				GlobalVolumeModeType = spotSettings.GlobalVolumeModeType,
				Volumes = spotSettings.VolumesSettings.Select(kv => new KeyValuePair<GlobalVolumeModeType, decimal[]>(kv.Key, kv.Value.Select(v => v.Value.Value).ToArray())).ToDictionary(kv => kv.Key, kv => kv.Value)
			};

			FuturesSettings = new VolumeSettings
			{
				GlobalVolumeModeType = futuresSettings.GlobalVolumeModeType,
				Volumes = futuresSettings.VolumesSettings.Select(kv => new KeyValuePair<GlobalVolumeModeType, decimal[]>(kv.Key, kv.Value.Select(v => v.Value.Value).ToArray())).ToDictionary(kv => kv.Key, kv => kv.Value)
			};
		}

		/// <summary>
		/// Stamps the time, then normalizes each side mode by mode. A missing or wrong-length
		/// incoming array keeps the current array for that mode, or else the default. For example,
		/// an incoming USDT {1,2,3} against a current {100,200,300,400,500} keeps the current
		/// array.
		/// </summary>
		public void Apply(VolumeSettings spotSettings, VolumeSettings futuresSettings)
		{
			LastAppliedTimestamp = TradingCore.GetFastUnixTimeMs();
			SpotSettings = ApplyDefaultSettingIfNull(spotSettings, SpotSettings);
			FuturesSettings = ApplyDefaultSettingIfNull(futuresSettings, FuturesSettings);
		}

		/// <summary>
		/// Builds keys shaped PropID.exchange.argument from the first argument alone; calling with
		/// no arguments throws IndexOutOfRangeException.
		/// </summary>
		public string GetPropertyID(params object[] properties)
		{
			return $"{PropID}.{_exchangeType}.{properties[0]}";
		}
		public void SaveToDB(DbContext context)
		{
			// The legacy list carries only the USDT presets, indexed 0 to 4 and flagged as USD; a
			// null side gives an empty list.
			List<Volume> _spotVolumes = SpotSettings == null ? new List<Volume>() : SpotSettings.Volumes[GlobalVolumeModeType.USDT].Select((item, index) => new Volume(index, true, item, false, false)).ToList();
			List<Volume> _futuresVolumes = FuturesSettings == null ? new List<Volume>() : FuturesSettings.Volumes[GlobalVolumeModeType.USDT].Select((item, index) => new Volume(index, true, item, false, false)).ToList();

			// Both forms are written so that TryLoadVolumesOrDefault can read either one. Rows are
			// only added to the context here; nothing calls SaveChanges.
			context.AddRange(new DBSettingItem(GetPropertyV1Ex(SymbolType.Spot), JsonConvert.SerializeObject(SpotSettings)),
				 new DBSettingItem(GetPropertyV1Ex(SymbolType.Future), JsonConvert.SerializeObject(FuturesSettings)),
				 new DBSettingItem(GetPropertyEx(SymbolType.Spot), JsonConvert.SerializeObject(_spotVolumes)),
				 new DBSettingItem(GetPropertyEx(SymbolType.Future), JsonConvert.SerializeObject(_futuresVolumes)),
				new DBSettingItem(GetPropertyID(nameof(LastAppliedTimestamp)), LastAppliedTimestamp.ToString(CultureInfo.InvariantCulture)));
		}

		public void LoadFromDB(DbContext context)
		{
			// When this flag is set, loading is skipped and the current values stay.
			if (ConfigManager.IsOldVolumeLoaded)
				return;

			SpotSettings = TryLoadVolumesOrDefault(context, SymbolType.Spot);
			FuturesSettings = TryLoadVolumesOrDefault(context, SymbolType.Future);

			// A missing row gives 0, and a present row must hold an invariant-culture integer or
			// long.Parse throws.
			DBSettingItem item = context.Find<DBSettingItem>(GetPropertyID(nameof(LastAppliedTimestamp)));
			LastAppliedTimestamp = item != null ? long.Parse(item.Data, CultureInfo.InvariantCulture) : 0;

			// Fills in defaults for a side that neither stored form supplied, so the normalization
			// below never receives null.
			InitializeDefault(false);
			SpotSettings = ApplyDefaultSettingIfNull(SpotSettings);
			FuturesSettings = ApplyDefaultSettingIfNull(FuturesSettings);
		}

		/// <summary>
		/// Overwrites all three modes with their defaults on the instance passed in.
		/// </summary>
		internal static void InitVolumes(VolumeSettings volumeSettings)
		{
			if (volumeSettings == null)
				volumeSettings = new VolumeSettings();

			volumeSettings.Volumes.Clear();
			volumeSettings.Volumes[GlobalVolumeModeType.USDT] = new decimal[] { 100, 200, 300, 400, 500 };
			volumeSettings.Volumes[GlobalVolumeModeType.PercentFromPurchasingPower] = new decimal[] { 10, 20, 30, 40, 50 };
			volumeSettings.Volumes[GlobalVolumeModeType.Leverage] = new decimal[] { 1, 2, 3, 4, 5 };
		}

		/// <summary>
		/// A hard reset replaces both sides; otherwise only a null side gets defaults.
		/// </summary>
		internal void InitializeDefault(bool isHardReset)
		{
			if (isHardReset || SpotSettings == null)
			{
				SpotSettings = new VolumeSettings();
				InitVolumes(SpotSettings);
			}

			if (isHardReset || FuturesSettings == null)
			{
				FuturesSettings = new VolumeSettings();
				InitVolumes(FuturesSettings);
			}
		}

		/// <summary>
		/// For each mode, the first source holding a five-element array wins, dbSetting before
		/// fallback, and otherwise the mode's default is used.
		/// </summary>
		private static VolumeSettings ApplyDefaultSettingIfNull(VolumeSettings dbSetting, VolumeSettings fallback = null)
		{
			VolumeSettings result = new VolumeSettings
			{
				GlobalVolumeModeType = dbSetting.GlobalVolumeModeType,
				Volumes = new Dictionary<GlobalVolumeModeType, decimal[]>()
			};

			foreach (GlobalVolumeModeType modeType in new[] {
				GlobalVolumeModeType.USDT,
				GlobalVolumeModeType.PercentFromPurchasingPower,
				GlobalVolumeModeType.Leverage })
			{
				if (TryGetNormalized(dbSetting, modeType, out decimal[] normalized)
					|| (fallback != null && TryGetNormalized(fallback, modeType, out normalized)))
				{
					result.Volumes[modeType] = normalized;
					continue;
				}

				result.Volumes[modeType] = GetDefaultsForMode(modeType);
			}

			// All three modes are filled above, so this resets only a selected mode outside those
			// three, such as an unexpected enum value read from JSON.
			if (!result.Volumes.ContainsKey(result.GlobalVolumeModeType))
				result.GlobalVolumeModeType = GlobalVolumeModeType.USDT;

			return result;
		}

		private static bool TryGetNormalized(VolumeSettings settings, GlobalVolumeModeType modeType, out decimal[] values)
		{
			values = Array.Empty<decimal>();
			if (!settings.Volumes.TryGetValue(modeType, out decimal[] raw) || raw == null || raw.Length != DefaultVolumesCount)
			{
				return false;
			}

			// Copies the array so the result shares no array with its source.
			values = raw.ToArray();
			return true;
		}
		/// <summary>
		/// Same presets as InitVolumes; any mode other than the two listed gets the USDT presets.
		/// </summary>
		private static decimal[] GetDefaultsForMode(GlobalVolumeModeType modeType) => modeType switch
		{
			GlobalVolumeModeType.PercentFromPurchasingPower => new decimal[] { 10, 20, 30, 40, 50 },
			GlobalVolumeModeType.Leverage => new decimal[] { 1, 2, 3, 4, 5 },
			_ => new decimal[] { 100, 200, 300, 400, 500 }
		};

		private string GetPropertyEx(SymbolType symboltType)
		{
			return $"{PropID}.{_exchangeType}.{symboltType}";
		}

		private string GetPropertyV1Ex(SymbolType symboltType)
		{
			return $"{PropID}.{_exchangeType}.{symboltType}_Global";
		}

		/// <summary>
		/// Tries the full JSON first, then the legacy list. An exception in either step, such as a
		/// malformed payload, only moves on to the next step, and null means neither form was
		/// usable.
		/// </summary>
		private VolumeSettings TryLoadVolumesOrDefault(DbContext context, SymbolType symbolType)
		{
			// 1) Новый формат (полные настройки)
			try
			{
				DBSettingItem itemNew = context.Find<DBSettingItem>(GetPropertyV1Ex(symbolType));
				if (itemNew != null)
				{
					VolumeSettings newSettings = JsonConvert.DeserializeObject<VolumeSettings>(itemNew.Data);
					if (newSettings != null)
					{
						return newSettings;
					}
				}
			}
			catch { }

			// 2) Старый формат (только USDT)
			try
			{
				DBSettingItem item = context.Find<DBSettingItem>(GetPropertyEx(symbolType));
				if (item != null)
				{
					List<Volume> oldVolumes = JsonConvert.DeserializeObject<List<Volume>>(item.Data);
					if (oldVolumes != null && oldVolumes.Count == DefaultVolumesCount)
					{
						// Legacy conversion: spot gets PercentFromPurchasingPower {5,10,15,20,25},
						// and futures gets Leverage with the same values. USDT takes the old
						// values, with non-USD entries as 0, and ApplyDefaultSettingIfNull later
						// fills the mode left out.
						return new VolumeSettings
						{
							GlobalVolumeModeType = GlobalVolumeModeType.USDT,
							Volumes = new Dictionary<GlobalVolumeModeType, decimal[]>
							{
								{ (symbolType == SymbolType.Spot) ? GlobalVolumeModeType.PercentFromPurchasingPower : GlobalVolumeModeType.Leverage, new [] { 1, 2, 3, 4, 5 }.Select(i => i*5M).ToArray() },
								{ GlobalVolumeModeType.USDT, oldVolumes.Select(v => v.IsUSD ? v.Value.Value : 0).ToArray() },
							}
						};
					}
				}

			}
			catch { }

			return null;
		}
	}
}
