/*
 * Keys for DOM exchange settings. None has an explicit value, so the 20 members are numbered 0 to
 * 19 in declared order. Reordering the members changes those numbers.
 */
namespace TradeApp.Models.Configuration.App.Enums;

internal enum DOMExchangeSettingsType
{
	FullScaleVolume,
	BigVolume1,
	BigVolume2,
	MinVolumeToHideDeals,
	MinVolumeToHideVolumes,
	MinVolumeToRemoveDeals,
	MinimizeVolume,
	Accuracy,
	AggregateDeals,
	AggregateDealsRange,
	IsDeltaColorizing,
	ClustersByDeltaFullScale,
	ClustersByBidAskFullScale,
	ClustersByVolumeFullScale,
	IsClustersGradientEnabled,
	BigVolume1Multiplier,
	BigVolume2Multiplier,
	IcebergDetection,
	IcebergMultiplier,
	IcebergMinVolume
}
