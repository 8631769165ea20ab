/*
 * Volume shown in money (0) or lots (1).
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum VolumeDisplayType
{
	[Description("VolumeDisplayMoney")]
	Money = 0,

	[Description("VolumeDisplayLots")]
	Lots = 1,
}
