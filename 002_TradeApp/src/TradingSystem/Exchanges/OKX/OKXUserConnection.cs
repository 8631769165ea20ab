/*
 * Connects a user to OKX through one unified per-type connection that serves every symbol type,
 * and adds OKX-specific behaviour: a minimum-notional warning for orders and an OKX account
 * object. The constructor subscribes to settings changes, so switching margin mode clears cached
 * leverage data and notifies DOM views. GetUserConnection returns the entry that
 * CreateUserConnections puts into Connections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.TradingSystem.Exchanges.OKX.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Messages;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX;

sealed class OKXUserConnection : BaseRootUserConnection
{
    public OKXUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null) : base(settings,
        handler)
    {
        Settings.PropertyChanged += OnSettings_PropertyChanged;
    }

    public static OKXUserConnection CreateEmpty()
    {
        return new OKXUserConnection(OKXUserConnectionSettings.CreateEmpty())
        {
            Settings = { AutoConnect = true }
        };
    }

    /// <summary>
    /// Builds a warning that the order is below the minimum size, stated as the minimum quantity
    /// and its value rounded up to a whole number. exceptionInfo is replaced only when a message is
    /// returned. Example: MinQuantity 0.01 at real price 2500.4 gives 25.004, which is shown as 26.
    /// </summary>
    public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
    {
        // Если цены нет, то пропускаем проверку 
        var price = order.Price ?? order.StopPrice ?? (order.Side == OrderSide.Buy
            ? order.Symbol.OrderBook.BestBid
            : order.Symbol.OrderBook.BestAsk);

        // When either value is zero, null is returned and exceptionInfo is left untouched.
        if (price == 0
            || order.Symbol.MinQuantity == decimal.Zero)
        {
            return null;
        }

        exceptionInfo = new AppRestExceptionInfo(
            Models.Notification.AppNotification.ExchangeMinNotionalError, 51000, NotificationOutputType.Local)
        {
            KnowledgeBaseLink = "OKXException51000"
        };

        var realPrice = order.Symbol.GetRealPrice(price);
        var minQuantity = order.Symbol.MinQuantity;
        var minUsdt = minQuantity * realPrice;

        minUsdt = Math.Ceiling(minUsdt);

        return string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["ExchangeMinNotionalThanUSDErrorNotification"],
            minQuantity.ToString(NumericUtility.InvariantCultureInfo), minUsdt.ToString(NumericUtility.InvariantCultureInfo));
    }

    /// <summary>
    /// The requested type is ignored, so every symbol type shares the Unified connection.
    /// </summary>
    public override IExchangeUserConnectionByType GetUserConnection(SymbolType type)
    {
        return Connections[SymbolType.Unified];
    }

    public override void CreateUserConnections(HttpMessageHandler handler = null, bool needSubscribe = false)
    {
        Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>
        {
            { SymbolType.Unified, new OKXUserConnectionByType(this, handler) }
        };
    }

    internal override void InitAccount()
    {
        Account = new OKXExchangeAccount(this);
    }

    private void OnSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a MarginMode change triggers the leverage reset and the message; other settings
        // changes are ignored.
        if (!string.Equals(e.PropertyName, nameof(OKXUserConnectionSettings.MarginMode), StringComparison.Ordinal))
        {
            return;
        }

        Account.ClearLeveragesInfo();

        ProgramCore.BusService.SendMessage(this, typeof(ViewModels.Docking.Documents.DomViewModel),
            new MarginModeChangedMessage());
    }
}
