/*
 * Listen key that its owning connections share. It can be kept alive, and when it expires it
 * raises OnExpired with its replacement key.
 */
using Braroro.Enums;
using Destructurama.Attributed;

namespace TradeApp.TradingSystem.Interfaces.Data;

internal interface IListenKey{
	event ExpiredHandler? OnExpired;
	ListenKeyState State{ get;  set; }
	string Key{ get; }
	[NotLogged]
	List<IAuthorizable> Owners{ get; }
	void Expired(IListenKey newListenKey);
	Task<bool> KeepAliveAsync();
	internal delegate void ExpiredHandler(IListenKey sender, IListenKey newListenKey);
}
