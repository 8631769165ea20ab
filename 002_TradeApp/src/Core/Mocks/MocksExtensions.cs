/*
 * Two static flags, each false until set, that switch on test mode.
 */
using TradeApp.Core.Interfaces;

namespace TradeApp.Core.Mocks;

internal static class ProgramCoreTestSwitch
{
	internal static bool IsTestMode { get; set; }
}

internal static class TradingCoreTestSwitch
{
	internal static bool IsTestMode { get; set; }
}
