/*
 * Per-connection user settings for one exchange account: identity, display, credentials, proxy,
 * margin mode and network. It extends INotifyPropertyChanged so that listeners can react when a
 * setting changes.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Avalonia.Media;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data;

internal interface IUserConnectionSettings : INotifyPropertyChanged{
	/// <summary>
	/// ID and Type have no setter, so the exchange a settings object belongs to stays fixed.
	/// </summary>
	Guid ID{ get; }
	ExchangeType Type{ get; }
	UserConnectionType ConnectionType{get;set;}
	string Title{get;set;}
	int VisualOrder{get;set;}
	Color Color{get;set;}
	bool AutoConnect{get;set;}
	bool IsFavorite{ get; set; }
	bool IsValidated{ get; set; }
	UserReferralStatus IsReferralUser{get;set;}
	KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser{ get; set; }
	ExchangeCredential Credential{get;set;}
	string? ProxyID{get;set;}
	MarginMode MarginMode{get;set;}
	bool AllowMarginModeChange{get;set;}
	string? PassPhraseHint{ get; }
	NetworkType Network{ get; set; }
}
