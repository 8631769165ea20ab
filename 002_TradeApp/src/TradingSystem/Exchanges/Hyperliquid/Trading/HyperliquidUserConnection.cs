/*
 * Root Hyperliquid connection that owns one ExchangeAccount and builds two per-type connections,
 * spot and futures, each sharing this root as its owner. CreateUserConnections replaces any
 * existing set, unsubscribing the old one first and optionally subscribing the new one. An
 * interlocked flag lets only one caller at a time run socket initialization.
 */
using System.Net.Http;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;

internal sealed class HyperliquidUserConnection : BaseRootUserConnection
{
    /// <summary>
    /// Socket initialization guard: 0 means idle, 1 means a caller currently holds it.
    /// </summary>
    private int initializeFlag;
    private PrivateSocketStatus privateSocketStatus = PrivateSocketStatus.Disconnected;

    public HyperliquidUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        : base(settings, handler)
    {
    }

    internal PrivateSocketStatus PrivateSocketStatus
    {
        get => privateSocketStatus;
        set => privateSocketStatus = value;
    }

    public static HyperliquidUserConnection CreateEmpty()
    {
        // Builds a connection from empty settings with AutoConnect turned on.
        return new HyperliquidUserConnection(HyperliquidUserConnectionSettings.CreateEmpty())
        {
            Settings =
            {
                AutoConnect = true
            }
        };
    }

    public override string? GetMinNotionalNotification(Order order, ref AppRestExceptionInfo? exceptionInfo)
    {
        return base.GetMinNotionalNotification(order, ref exceptionInfo);
    }

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        // Existing connections are unsubscribed before the dictionary is replaced.
        if (Connections is { Count: > 0 })
            UnsubscribeConnections();

        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>(2)
        {
            { SymbolType.Spot, new HyperliquidSpotUserConnection(this, handler) },
            { SymbolType.Future, new HyperliquidFuturesUserConnection(this, handler) }
        };

        if (needSubscribe)
            SubscribeConnections();
    }

    internal override void InitAccount()
    {
        Account = new ExchangeAccount(this);
    }

    internal bool BeginSocketInitialization()
    {
        // Only the caller that switches the flag from 0 to 1 gets true; later callers get false
        // until EndSocketInitialization sets it back to 0.
        return Interlocked.CompareExchange(ref initializeFlag, 1, 0) == 0;
    }

    internal void EndSocketInitialization()
    {
        Interlocked.Exchange(ref initializeFlag, 0);
    }

    internal bool CheckIsValidForGoldRush()
    {
        const decimal minBalance = 100;
        // True only when connected with at least 100 in total USD balance; for example, 99.99
        // returns false.
        return Status == ExchangeStatus.Connected && Account.TotalUsdBalance >= minBalance;
    }
}
