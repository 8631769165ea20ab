using TradeApp.Core.Interfaces;
using TradeApp.Core.Interfaces.Network;
using TradeApp.Core.Interfaces.Trading;
using TradeApp.Core.TradingSystem;
using TradeApp.Core.TradingSystem.Brackets;
using TradeApp.Core.TradingSystem.Clusters;
using TradeApp.Core.TradingSystem.Exchanges.Binance;
using TradeApp.Exchanges.Extensions;
using TradeApp.Protos;

namespace TradeApp.Core.Mocks;

/// <summary>
/// Process-wide mutable flags, shared by every caller; a value set in one place changes behaviour
/// everywhere until reset.
/// </summary>
internal static class ProgramCoreTestSwitch
{
	internal static bool IsTestMode { get; set; }
}

internal static class TradingCoreTestSwitch
{
	internal static bool IsTestMode { get; set; }
}
