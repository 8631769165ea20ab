/*
 * Binance root user connection. It creates a spot and a futures per-type connection that share the
 * parent and HTTP handler, binds an account object to itself, and swaps the generic
 * minimum-notional error for a Binance-specific local notification.
 */
#nullable enable

using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using TradeApp.Core;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal class BinanceUserConnection : BaseRootUserConnection
{
    public BinanceUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        : base(settings, handler)
    {
    }

    /// <summary>
    /// Settings = { ... } sets AutoConnect on the existing Settings object rather than assigning a
    /// new one.
    /// </summary>
    public static BinanceUserConnection CreateEmpty()
    {
        var connectionSettings = BinanceUserConnectionSettings.CreateEmpty();
        var connection = new BinanceUserConnection(connectionSettings)
        {
            Settings = { AutoConnect = true }
        };
        return connection;
    }

    public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo? exceptionInfo)
    {
        // The base text is returned unchanged, but any exception info the base produced is
        // overwritten. Callers therefore get a local notification with code 4164 and the
        // knowledge-base key.
        var localizeText = base.GetMinNotionalNotification(order, ref exceptionInfo);
        exceptionInfo = new AppRestExceptionInfo(
            AppNotification.ExchangeMinNotionalError,
            4164, 
            NotificationOutputType.Local)
        {
            KnowledgeBaseLink = "KBVolumeXYIsLow"
        };
        return localizeText;
    }

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        // Each call replaces any earlier Connections dictionary. The capacity of 2 matches the two
        // entries.
        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>(2)
        {
            {SymbolType.Spot, new BinanceSpotUserConnection(this, handler)},
            {SymbolType.Future, new BinanceFutureUserConnection(this, handler)}
        };
    }

    internal override void InitAccount()
    {
        // The account is constructed with this connection, so it is tied to this instance.
        var temp = new ExchangeAccount(this);
        Account = temp;
    }
}
