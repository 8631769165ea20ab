/*
 * Binance user connection marked as Braroro. It is built either from stored settings or empty for
 * a new entry, and it owns one spot and one futures Braroro sub-connection keyed by SymbolType.
 */
using System.Collections.Generic;
using System.Net.Http;
using TradeApp.Models.TradingSystem.Exchanges.Binance.BraroroLink;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Braroro;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;

/// <summary>
/// Binance connection flagged as Braroro, holding one spot and one futures sub-connection.
/// </summary>
internal sealed class BinanceBraroroUserConnection : BinanceUserConnection
{
    public BinanceBraroroUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler)
    {
        IsBraroro = true;
    }

    public static BinanceBraroroUserConnection CreateEmpty()
    {
        // A new empty connection starts with AutoConnect on, set through a nested initializer on
        // the existing Settings object.
        return new BinanceBraroroUserConnection(BraroroUserConnectionSettings.CreateEmpty()) { Settings = { AutoConnect = true } };
    }

    public override void CreateUserConnections(System.Net.Http.HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        // Each call replaces the whole map. Both sub-connections share the same handler and get
        // this connection as their owner.
        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>(2)
        {
            { SymbolType.Spot, new BinanceBraroroSpotUserConnection(this, handler) },
            { SymbolType.Future, new BinanceBraroroFutureUserConnection(this, handler) }
        };
    }
}
