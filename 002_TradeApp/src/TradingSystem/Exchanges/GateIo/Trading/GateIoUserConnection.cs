/*
 * This is the root Gate.io user connection; it creates one spot connection and one futures
 * connection and gives the account every trading permission. Permissions are set both when the
 * account is created and on each connect, so the account holds All before the base connect logic
 * runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using Braroro.Utils;
using System.Net.Http;
using System.Globalization;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading
{
    internal sealed class GateIoUserConnection : BaseRootUserConnection
    {
        public GateIoUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler)
        {
        }

        /// <summary>
        /// Builds a connection from empty settings with AutoConnect switched on.
        /// </summary>
        public static GateIoUserConnection CreateEmpty()
        {
            return new GateIoUserConnection(GateIoUserConnectionSettings.CreateEmpty())
            {
                Settings = { AutoConnect = true }
            };
        }

        public override Task<bool> ConnectAsync()
        {
            // Permissions are reapplied before the base connect runs.
            Account.Permissions = TradingPermissionType.All;
            return base.ConnectAsync();
        }

        public override string? GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
        {
            // When the symbol has a minimum quote quantity, the localized template shows both the
            // minimum base quantity and that quote minimum, each formatted invariantly; otherwise
            // the base class builds the message.
            if (order.Symbol.MinQuoteQuantity.HasValue)
                return string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["ExchangeMinNotionalThanUSDErrorNotification"],
                    order.Symbol.MinQuantity.ToString(NumericUtility.InvariantCultureInfo), order.Symbol.MinQuoteQuantity.Value.ToString(NumericUtility.InvariantCultureInfo));
            return base.GetMinNotionalNotification(order, ref exceptionInfo);
        }

        public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
        {
            // Each call replaces the whole map with fresh spot and futures connections that share
            // this root and the given handler.
            Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>(2)
            {
                { SymbolType.Spot, new GateIoSpotUserConnection(this, handler) },
                { SymbolType.Future, new GateIoFuturesUserConnection(this, handler) },
            };
        }

        internal override void InitAccount()
        {
            Account = new GateIoExchangeAccount(this);
            Account.Permissions = TradingPermissionType.All;
        }
    }
}
