/*
 * Asset kinds with fixed numeric values 0 to 2; the Description for Future reads Futures.
 */
using System.ComponentModel;

namespace Braroro.Enums;

public enum AssetType{
	[Description("Spot")]
	Spot = 0,
	[Description("Futures")]
	Future = 1,
	[Description("Unified")]
	Unified = 2
}
