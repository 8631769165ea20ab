/*
 * Supplies a new Prop TCP connection on each Create call, each built with the shared Prop ping
 * interval.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport;

namespace TradeApp.TradingSystem.Prop.Transport;

/// <summary>
/// Creates Prop-side custom-TCP connections.
/// </summary>
internal sealed class PropBraroroTcpConnectionFactory : IPropBraroroTcpConnectionFactory
{
    public IPropBraroroTcpConnection Create() => new PropBraroroTcpConnection(Exchanges.PropBraroro.PropBraroroConsts.PingInterval);
}
