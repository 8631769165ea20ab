/*
 * Bitget user connection marked as Braroro in its constructor. CreateUserConnections is a no-op,
 * so the handler and needSubscribe arguments are ignored and no sub-connections are set up.
 */
using System.Net.Http;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.BraroroLink;

internal sealed class BitgetBraroroUserConnection : BitgetUserConnection
{
    public BitgetBraroroUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler) => IsBraroro = true;

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false) { }
}
