/*
 * Formats a symbol's volume settings into log arguments and sends them as a loaded or changed
 * notification through the application's log manager.
 */
using System.Globalization;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Utils;

namespace TradeApp.Core.Logger;

internal static class VolumesConfigLogger
{
	public static void LogVolumesLoaded(Symbol symbol, VolumesConfig volumesConfig) =>
		LogVolumes(symbol, volumesConfig, AppNotification.VolumeSettingLoaded);

	public static void LogVolumesChanged(Symbol symbol, VolumesConfig volumesConfig) =>
		LogVolumes(symbol, volumesConfig, AppNotification.VolumeSettingChanged);

	private static void LogVolumes(Symbol symbol, VolumesConfig volumesConfig, AppNotification appNotification)
	{
		var parsedVolumes = BuildParseVolumes(symbol, volumesConfig);
		ProgramCore.LogManager.Logging(appNotification, parsedVolumes);
	}

	/// <summary>
	/// Slot 0 holds the symbol text and slots 1 onward hold the volumes of the active mode,
	/// formatted in invariant culture. If the config has no volumes, or none for its mode, those
	/// slots stay null. For example, Leverage volumes 5 and 10 give "5x" and "10x", and USDT 250
	/// gives "$250".
	/// </summary>
	private static object[] BuildParseVolumes(Symbol symbol, VolumesConfig volumesConfig)
	{
		var parsedVolumes = new object[6];
		parsedVolumes[0] = symbol.ToString();
		var volumeModeType = volumesConfig.VolumeModeType;

		if (volumesConfig.Volumes is null ||
			!volumesConfig.Volumes.TryGetValue(volumeModeType, out var volumes))
		{
			return parsedVolumes;
		}

		for (var i = 0; i < volumes.Length; i++)
		{
			var volumeIndex = i + 1;

			parsedVolumes[volumeIndex] = volumeModeType switch
			{
				LocalVolumeModeType.Lot => volumes[i].ToString(NumericUtility.InvariantCultureInfo),
				LocalVolumeModeType.USDT => string.Create(CultureInfo.InvariantCulture, $"${volumes[i]}"),
				LocalVolumeModeType.PercentFromPurchasingPower => volumes[i].ToString(NumericUtility.InvariantCultureInfo) + '%',
				LocalVolumeModeType.Leverage => volumes[i].ToString(NumericUtility.InvariantCultureInfo) + 'x',
				_ => volumes[i].ToString(NumericUtility.InvariantCultureInfo)
			};
		}

		return parsedVolumes;
	}
}
