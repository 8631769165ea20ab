/*
 * Kraken user connection that reuses BaseRootUserConnection and overrides its setup hooks with
 * minimal versions. CreateUserConnections installs an empty per-symbol-type connection map,
 * InitAccount attaches a new ExchangeAccount bound to this instance, and the minimal-notional
 * check returns null. CreateEmpty builds one from empty settings with AutoConnect switched on.
 */
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Exchanges.Kraken.Trading;

internal sealed class KrakenUserConnection : BaseRootUserConnection
{
    public KrakenUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null) : base(settings,
        handler)
    {
    }

    public static KrakenUserConnection CreateEmpty()
    {
        return new KrakenUserConnection(KrakenUserConnectionSettings.CreateEmpty())
        {
            Settings = { AutoConnect = true }
        };
    }

    public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
    {
        return null;
    }

    public override void CreateUserConnections(HttpMessageHandler handler = null, bool needSubscribe = false)
    {
        Connections = new Dictionary<global::Braroro.Enums.SymbolType, IExchangeUserConnectionByType>();
    }

    internal override void InitAccount()
    {
        Account = new ExchangeAccount(this);
    }
}
