/*
 * Defines the Binance exchange variant that goes through the Braroro service. It reports the
 * BinanceBraroro type, builds its market data provider and authorizer lazily, and creates
 * BinanceBraroroUserConnection objects. Loading reads the BraroroUserConnections table, keeps only
 * rows of this type, and passes each through AddUserConnection. Saving writes every connection's
 * settings back to that table.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.TradingSystem.Exchanges.Binance.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Braroro;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;

/// <summary>
/// Binance exchange variant whose connections go through the Braroro partner service and are stored
/// in their own BraroroUserConnections table.
/// </summary>
internal sealed class BinanceBraroroExchange<T> : BinanceExchange<T> where T : class, IUserConnectionSettings
{
    private IExchangeAuthorizer? authorizer;
    private IMarketDataRootProvider? marketDataRootProvider;

    public override string RegistrationURL => "https://app.exchange-link.example/register/";
    public override ExchangeType Type => ExchangeType.BinanceBraroro;
    /// <summary>
    /// Created on first access and reused afterwards; the provider gets this exchange and the
    /// Braroro provider type.
    /// </summary>
    public override IMarketDataRootProvider MarketDataProvider => marketDataRootProvider ??= new BinanceMarketDataProvider(MarketDataProviderType.Braroro, this);

    public override IExchangeAuthorizer Authorizer => authorizer ??= new BinanceAuthorizer(ExchangeType.BinanceBraroro);
    public override IExchangeUserConnection CreateUserConnection() => BinanceBraroroUserConnection.CreateEmpty();

    public override bool IsBraroro => true;

    /// <summary>
    /// The connection is registered both in this exchange's UserConnections and in the shared
    /// TradingCore.ExchangeUserConnectionStorage, so connections restored from the database are
    /// visible in both.
    /// </summary>
    public override IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
    {
        BinanceBraroroUserConnection newConnection = new BinanceBraroroUserConnection(settings, handler);
        UserConnections.Add(newConnection);
        TradingCore.ExchangeUserConnectionStorage.Add(newConnection);
        return newConnection;
    }

    public override string GetDefaultName()
    {
        return UserConnections.GetDefaultName("Braroro | Binance Link");
    }

    protected override void SaveUserConnectionsToConfig(ExchangeDBContext context)
    {
        foreach (IExchangeUserConnection connection in UserConnections)
        {
            // Settings that are not BraroroUserConnectionSettings become null after the cast, so
            // every connection here is expected to carry that settings type.
            context.BraroroUserConnections.Add(connection.Settings as Models.TradingSystem.Exchanges.Binance.BraroroLink.BraroroUserConnectionSettings);
        }
    }

    protected override void LoadUserConnectionsFromDB(ExchangeDBContext context)
    {
        foreach (Models.TradingSystem.Exchanges.Binance.BraroroLink.BraroroUserConnectionSettings settings in context.BraroroUserConnections)
        {
            // The whole table is read, so rows stored for other exchange types are skipped here.
            if (settings.Type == Type)
                AddUserConnection(settings);
        }
    }

    protected override string GetPropertyID(params object[] properties)
    {
        // Only the first argument is used, and an empty array throws. For example, "Name" gives
        // "BinanceBraroroExchange.Name", because nameof leaves out the generic parameter.
        return $"{nameof(BinanceBraroroExchange<T>)}.{properties[0]}";
    }

}
