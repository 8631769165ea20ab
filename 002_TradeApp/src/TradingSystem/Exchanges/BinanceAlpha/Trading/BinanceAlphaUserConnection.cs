/*
 * Implements the Binance Alpha user connection with no per-symbol-type connections.
 * CreateUserConnections installs an empty dictionary, InitAccount builds an ExchangeAccount bound
 * to this instance, and the min-notional check produces no message.
 */
using MessagePack;
using MessagePack.Resolvers;
using System.Net.Http;
using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha.Trading;

internal sealed class BinanceAlphaUserConnection : BaseRootUserConnection
{
    public BinanceAlphaUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler) { }

    public static BinanceAlphaUserConnection CreateEmpty()
    {
        // The object initializer sets AutoConnect on the settings object after construction.
        return new BinanceAlphaUserConnection(BinanceAlphaUserConnectionSettings.CreateEmpty()) { Settings = { AutoConnect = true } };
    }

    public override string? GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
    {
        // Null means no min-notional message is produced; exceptionInfo is left unchanged.
        return null;
    }

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        // This replaces any existing dictionary with an empty one; handler and needSubscribe are
        // not used.
        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>();
    }

    internal override void InitAccount()
    {
        Account = new ExchangeAccount(this);
    }
}
