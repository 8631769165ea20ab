/*
 * Creates a new prop TCP connection on each call, using the same ping interval constant as the
 * login transport.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport;

namespace TradeApp.TradingSystem.Prop.Transport
{
    internal sealed class PropTcpConnectionFactory : IPropTcpConnectionFactory
    {
        public IPropTcpConnection Create()
        {
            return new PropBraroroTcpConnection(Exchanges.PropBraroro.PropBraroroConsts.PingInterval);
        }
    }
}
