/*
 * Holds the settings of one exchange connection: identity, display order and colour, credentials,
 * proxy and margin options. Because it derives from ViewModelBase, changing Color raises a
 * property-change notification; all other properties are plain setters that notify nothing. The
 * parameterless constructor sets defaults, and the full constructor then overwrites them.
 * CreateEmpty builds a new entry from the shared exchange storage.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance;

internal class BinanceUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
	private Color _color;

	/// <summary>
	/// Marks ID as the key through DataAnnotations; it can only be set from this class or a
	/// subclass.
	/// </summary>
	[Key]
	public Guid ID { get; protected set; }

	public ExchangeType Type { get; set; }

	public UserConnectionType ConnectionType { get; set; }

	public NetworkType Network { get; set; }

	public string Title { get; set; }

	public int VisualOrder { get; set; }

	public Color Color
	{
		get
		{
			return _color;
		}
		set
		{
			// A notification is raised only when the new colour differs from the current one.
			this.RaiseAndSetIfChanged(ref _color, value, "Color");
		}
	}

	public bool AutoConnect { get; set; }

	public bool IsFavorite { get; set; }

	public bool IsValidated { get; set; }

	public UserReferralStatus IsReferralUser { get; set; }

	public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }

	public ExchangeCredential Credential { get; set; }

	public string? ProxyID { get; set; }

	public MarginMode MarginMode { get; set; }

	public bool AllowMarginModeChange { get; set; }

	public string PassPhraseHint => string.Empty;

	public BinanceUserConnectionSettings()
	{
		Title = string.Empty;
		Type = ExchangeType.Binance;
		AllowMarginModeChange = false;
		VisualOrder = 0;
	}

	/// <summary>
	/// Chains to the parameterless constructor so that Type is already Binance before the given
	/// values are applied. ConnectionType defaults to ApiKey.
	/// </summary>
	public BinanceUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential, UserConnectionType connectionType = UserConnectionType.ApiKey)
		: this()
	{
		ID = id;
		Title = title;
		VisualOrder = visualOrder;
		Color = color;
		AutoConnect = autoConnect;
		IsFavorite = isFavorite;
		Credential = credential;
		ConnectionType = connectionType;
	}

	public static BinanceUserConnectionSettings CreateEmpty()
	{
		int nextVisualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();
		IExchange exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
		// The first connection for this exchange becomes the favourite: with no existing
		// connections this is true, and with one or more it is false.
		bool isFavorite = !exchange.UserConnections.Any();
		// The new entry gets an ID from the non-crypto GUID generator, the exchange's default
		// name, the teal colour, auto-connect off and an empty credential.
		return new BinanceUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(), exchange.GetDefaultName(), nextVisualOrder, ColorsUtility.DefaultColors["TealColor"].Color, autoConnect: false, isFavorite, ExchangeCredential.CreateEmpty());
	}
}
