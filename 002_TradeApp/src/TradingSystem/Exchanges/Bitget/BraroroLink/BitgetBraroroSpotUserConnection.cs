using Braroro.Enums;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Bitget.BraroroLink;

/// <summary>User connection спота Bitget.</summary>
internal sealed class BitgetBraroroSpotUserConnection(IExchangeUserConnection owner, System.Net.Http.HttpMessageHandler? handler = null)
    : BitgetSpotUserConnection(owner, handler);
