/*
 * Manages a Bitget user connection. It starts with the private socket disconnected and watches its
 * settings for margin-mode changes. It builds separate spot and future connections that point back
 * to this object. A lock-free flag lets only one caller run private socket initialization at a
 * time, until that caller releases it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Timers;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Messages;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

internal class BitgetUserConnection : BaseRootUserConnection
{
    #region SocketLocker

    /// <summary>
    /// 0 means free and 1 means initialization is in progress; it is only read or written through
    /// Interlocked.
    /// </summary>
    private int originalValue = 0;

    #endregion

    public BitgetUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler)
    {
        PrivateSocketStatus = PrivateSocketStatus.Disconnected;
        Settings.PropertyChanged += Settings_PropertyChanged;
    }

    internal PrivateSocketStatus PrivateSocketStatus { get; set; }

    #region CreateConnections

    public static BitgetUserConnection CreateEmpty()
    {
        var conn = new BitgetUserConnection(BitgetUserConnectionSettings.CreateEmpty(TradingCore.ExchangeStorage));
        // Connections created from empty settings are marked to connect automatically.
        conn.Settings.AutoConnect = true;
        return conn;
    }

    public override string? GetMinNotionalNotification(Order order, ref AppRestExceptionInfo? exceptionInfo)
    {
        return base.GetMinNotionalNotification(order, ref exceptionInfo);
    }

    public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
    {
        // Replaces any existing map; both type connections receive this instance and the same
        // handler.
        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>
        {
            { SymbolType.Spot, new BitgetSpotUserConnection(this, handler) },
            { SymbolType.Future, new BitgetFutureUserConnection(this, handler) }
        };
    }

    internal override void InitAccount()
    {
        Account = new BitgetExchangeAccount(this);
    }

    #endregion

    internal bool BeginSocketInitialization()
    {
        // Only the caller that swaps 0 to 1 gets true. A second caller racing it gets false until
        // EndSocketInitialization resets the flag.
        return Interlocked.CompareExchange(ref originalValue, 1, 0) == 0;
    }

    internal void EndSocketInitialization()
    {
        // Resets the flag regardless of its state, so callers must pair it with a successful
        // BeginSocketInitialization.
        Interlocked.Exchange(ref originalValue, 0);
    }

    private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MarginMode))
        {
            // Cached leverage info is dropped before the DOM view model receives
            // MarginModeChangedMessage.
            Account.ClearLeveragesInfo();
            ProgramCore.BusService.SendMessage(this, typeof(TradeApp.ViewModels.Docking.Documents.DomViewModel), new MarginModeChangedMessage());
        }
    }
}
