/*
 * Obsolete variant of BitgetExchange<T> that reports ExchangeType.BitgetBraroro with IsBraroro
 * true. It creates a BitgetBraroro market data provider on first access and turns off user
 * connection handling: creating or adding a connection returns null, and saving connections to the
 * config or loading them from the database does nothing.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.TradingSystem.Exchanges.Bitget.MarketData;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget.BraroroLink;

[Obsolete("This class is deprecated and will be removed in future versions. Please use BitgetExchange<T> instead.")]
internal sealed class BitgetBraroroExchange<T> : BitgetExchange<T> where T : class, IUserConnectionSettings
{
    public override string RegistrationURL => "https://app.partner.example/register/";
    public override ExchangeType Type => ExchangeType.BitgetBraroro;

    private IMarketDataRootProvider? marketDataProvider;
    /// <summary>
    /// Created on first access with the null-coalescing assignment and reused afterwards.
    /// </summary>
    public override IMarketDataRootProvider MarketDataProvider => marketDataProvider ??= new BitgetMarketDataProvider(MarketDataProviderType.BitgetBraroro, this, null, null);
    public override bool IsBraroro => true;

    /// <summary>
    /// No user connection is ever produced here, so callers must handle null.
    /// </summary>
    public override IExchangeUserConnection? CreateUserConnection() => null;

    public override IExchangeUserConnection? AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) => null;

    /// <summary>
    /// Empty overrides, so no connection state is persisted or restored for this variant.
    /// </summary>
    protected override void SaveUserConnectionsToConfig(ExchangeDBContext context) { }

    protected override void LoadUserConnectionsFromDB(ExchangeDBContext context) { }

    /// <summary>
    /// nameof drops the generic argument, so properties[0] = "Fee" gives
    /// "BitgetBraroroExchange.Fee". An empty array throws IndexOutOfRangeException.
    /// </summary>
    protected override string GetPropertyID(params object[] properties) => $"{nameof(BitgetBraroroExchange<T>)}.{properties[0]}";
}
