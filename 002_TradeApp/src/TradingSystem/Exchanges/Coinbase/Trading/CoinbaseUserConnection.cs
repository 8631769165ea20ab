/*
 * Coinbase user connection on top of the root user-connection base. It opens no connections, gives
 * no minimum-notional notice and sets up a plain ExchangeAccount. CreateEmpty builds one from
 * empty settings with auto-connect turned on.
 */
namespace TradeApp.TradingSystem.Exchanges.Coinbase.Trading;

using Models.TradingSystem.Exchanges.Coinbase;
using Interfaces;
using Interfaces.Data;
using Models.TradingSystem;

internal sealed class CoinbaseUserConnection : BaseRootUserConnection
{
    public CoinbaseUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null)
        : base(settings, handler)
    {
    }

    public static CoinbaseUserConnection CreateEmpty()
    {
        // The nested initializer sets AutoConnect on the settings object the constructor stored
        // rather than replacing it.
        return new CoinbaseUserConnection(CoinbaseUserConnectionSettings.CreateEmpty())
        {
            Settings =
            {
                AutoConnect = true
            }
        };
    }

    public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
    {
        // Null means no notice; exceptionInfo is left unchanged.
        return null;
    }

    public override void CreateUserConnections(HttpMessageHandler handler = null, bool needSubscribe = false)
    {
        Connections = [];
    }

    internal override void InitAccount()
    {
        Account = new ExchangeAccount(this);
    }
}
