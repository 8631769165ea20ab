/*
 * Defines the Bybit exchange variant flagged as Braroro. It creates BybitBraroroUserConnection
 * objects and registers each one both in the exchange's own UserConnections list and in the global
 * connection storage. Connections are saved to and loaded from the BybitBraroroUserConnections set
 * of the database context. On load, only settings whose Type matches this exchange become
 * connections.
 */
using System.Net.Http;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.BraroroLink;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.Bybit.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;

internal sealed class BybitBraroroExchange<T> : BybitExchange<T>
	where T : class, IUserConnectionSettings {
	private IMarketDataRootProvider? _marketDataProvider;

	public override string RegistrationURL => "https://app.partner-trading.example/register/";

	public override ExchangeType Type => ExchangeType.BybitBraroro;

	/// <summary>
	/// Created on first access and reused afterwards; it is bound to this exchange instance and to
	/// the BybitBraroro provider type.
	/// </summary>
	public override IMarketDataRootProvider? MarketDataProvider =>
		_marketDataProvider ??= new BybitMarketDataProvider(MarketDataProviderType.BybitBraroro, this);

	public override bool IsBraroro => true;

	public override IExchangeUserConnection CreateUserConnection() =>
		BybitBraroroUserConnection.CreateEmpty();

	public override IExchangeUserConnection AddUserConnection(
		IUserConnectionSettings settings, HttpMessageHandler? handler = null) {
		var userConnection = new BybitBraroroUserConnection(settings, handler);
		UserConnections.Add(userConnection);
		TradingCore.ExchangeUserConnectionStorage.Add(userConnection);
		return userConnection;
	}

	protected override void SaveUserConnectionsToConfig(ExchangeDBContext context) {
		foreach (IExchangeUserConnection userConnection in UserConnections) {
			context.BybitBraroroUserConnections.Add(userConnection.Settings as BybitBraroroUserConnectionSettings);
		}
	}

	protected override void LoadUserConnectionsFromConfig(ExchangeDBContext context) {
		foreach (BybitBraroroUserConnectionSettings userConnectionEntity in context.BybitBraroroUserConnections) {
			// Other exchange types can share the set, so rows are filtered by Type.
			if (userConnectionEntity.Type == Type) {
				AddUserConnection(userConnectionEntity);
			}
		}
	}

	/// <summary>
	/// Only the first property is used, so callers must pass at least one. For example,
	/// ("Leverage") gives "BybitBraroroExchange.Leverage", because nameof drops the type argument.
	/// </summary>
	protected override string GetPropertyID(params object[] properties) =>
		$"{nameof(BybitBraroroExchange<T>)}.{properties[0]}";
}
