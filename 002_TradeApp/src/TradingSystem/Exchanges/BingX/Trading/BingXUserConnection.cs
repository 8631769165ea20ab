/*
 * Provides the BingX user connection on top of the shared root connection. It can create an empty,
 * auto-connecting instance from empty settings, never returns a minimum-notional notice, replaces
 * Connections with a fresh empty set (ignoring the handler and subscribe flag), and binds a new
 * ExchangeAccount to itself.
 */
using System.Net.Http;
using Avalonia.Threading;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using TradeApp.TradingSystem.Cache;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.BingX.Trading;

internal sealed class BingXUserConnection : BaseRootUserConnection
{

    public BingXUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler)
    {

    }

    public static BingXUserConnection CreateEmpty()
    {
        var settings = BingXUserConnectionSettings.CreateEmpty();
        return new(settings) { Settings = { AutoConnect = true } };
    }

    public override string? GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
    {
        return null;
    }

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        Connections = new();
    }

    internal override void InitAccount()
    {
        Account = new ExchangeAccount(this);
    }
}
