using Braroro.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces.Data;
using System.Net.Http;
using Avalonia.Collections;
using TradeApp.TradingSystem.Exchanges;

namespace TradeApp.TradingSystem.Interfaces;


/// <summary>
/// One user account on one exchange, holding a sub-connection per symbol type; disposal is
/// asynchronous because open sockets have to be closed.
/// </summary>
internal interface IExchangeUserConnection : IAsyncDisposable{
	event EventHandler<StatusChangedEventArgs>? OnStatusChanged;

	Guid ID{ get; }
	ExchangeStatus Status{ get; }
	ExchangeType Type{ get; }
	bool IsBraroro{ get; }
	bool WasConnected{ get; }
	/// <summary>
	/// If false, it means that he has never been connected either before or now and futuresSymbols are null
	/// </summary>
	bool WasSpotDataLoaded{ get; }
	/// <summary>
	/// If false, it means that he has never been connected either before or now and futuresSymbols are null
	/// </summary>
	bool WasFuturesDataLoaded{ get; }
	IUserConnectionSettings Settings{ get; set; }
	ExchangeAccount Account{ get; }
	AvaloniaList<string> History{get;}
	/// <summary>
	/// Returns the sub-connection for a single symbol type; check ContainsSymbolType before calling
	/// for a type the exchange may not offer.
	/// </summary>
	IExchangeUserConnectionByType GetUserConnection(SymbolType type);
	IEnumerable<IExchangeUserConnectionByType> GetUserConnections();
	Task<bool> ConnectAsync();
	Task DisconnectAsync();
	Task<bool> ReconnectAsync();
	void AddWaitedMessage(string id, TradeApp.Core.Bus.BusMessage message);
	void AddHistoryEvent(string historyEvent);
	/// <summary>
	/// The ref argument lets the caller pass in cached exception info and receive it back updated.
	/// </summary>
	string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo minNotionalExchangeExceptionInfo);
	bool ContainsSymbolType(SymbolType symbolType);
	/// <summary>
	/// The optional handler replaces the default HTTP pipeline; needSubscribe chooses whether
	/// streams are subscribed as soon as the connections are created.
	/// </summary>
	void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false);
}


// Synchronizes data storage with the corresponding exchange status but doesn't send requests, that disturb the exchange.
internal interface IExchangeUserConnectionStorage:IAsyncDisposable, IEnumerable<IExchangeUserConnection>{
	/// <summary>
	/// Raised whenever Add, Remove or OnModify changes the collection.
	/// </summary>
	event EventHandler<UserConnectionsUpdatedEventArgs>? OnCollectionChanged;
	
	bool HasActiveConnections{ get; }
	bool HasConnections{ get; }
	/// <summary>
	/// Looks up a connection by the same ID that Add returned.
	/// </summary>
	IExchangeUserConnection this[Guid exchangeId] { get; }
	/// <summary>
	/// Returns the ID under which the connection was stored, so the caller can use it with the
	/// indexer and with Remove.
	/// </summary>
	Guid Add(IExchangeUserConnection connection);
	void OnModify(IExchangeUserConnection connection);
	bool Remove(Guid id);
	Task<bool> ConnectAsync();
	Task DisconnectAsync();
	/// <summary>
	/// Builds a display name from the given default name for a new connection.
	/// </summary>
	string GetDefaultName(string defaultName);
	/// <summary>
	/// One status summarising every stored connection.
	/// </summary>
	ExchangeStatus GetStatus();
	void Clear();
}
