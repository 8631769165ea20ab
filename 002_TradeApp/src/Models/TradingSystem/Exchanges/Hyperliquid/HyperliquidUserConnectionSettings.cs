/*
 * Holds one user's wallet-based Hyperliquid connection settings and builds a new one with starting
 * values. The parameterless constructor sets the fixed values. The full constructor runs it first,
 * then fills in identity, display and credential fields. CreateEmpty reads the shared exchange
 * storage for the next visual order, a default name and whether any Hyperliquid connections exist.
 */
using Avalonia.Media;
using ReactiveUI;
using System.ComponentModel.DataAnnotations;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;

internal sealed class HyperliquidUserConnectionSettings : ViewModels.ViewModelBase, IUserConnectionSettings
{
	private Color color;

	public HyperliquidUserConnectionSettings()
	{
		// Every instance starts with these values because the full constructor chains here;
		// VisualOrder is then overwritten.
		ConnectionType = UserConnectionType.Wallet;
		Network = NetworkType.ARB;
		Type = ExchangeType.Hyperliquid;
		AllowMarginModeChange = false;
		VisualOrder = 0;
	}

	public HyperliquidUserConnectionSettings(Guid id, string title, int visualOrder,
		Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential) : this()
	{
		ID = id;
		Title = title;
		VisualOrder = visualOrder;
		Color = color;
		AutoConnect = autoConnect;
		IsFavorite = isFavorite;
		Credential = credential;
	}

	/// <summary>
	/// Marks ID as the key member for data annotations.
	/// </summary>
	[Key]
	public Guid ID { get; set; }

	public ExchangeType Type { get; set; }
	public UserConnectionType ConnectionType { get; set; }
	public NetworkType Network { get; set; }
	public string Title { get; set; } = string.Empty;
	public int VisualOrder { get; set; }

	/// <summary>
	/// Only Color raises a ReactiveUI change notification; the other properties change silently.
	/// </summary>
	public Color Color
	{
		get => color;
		set => this.RaiseAndSetIfChanged(ref color, value);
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

	/// <summary>
	/// Always empty.
	/// </summary>
	public string PassPhraseHint => string.Empty;

	public static HyperliquidUserConnectionSettings CreateEmpty()
	{
		int visualOrder = ExchangeStorage.GetNextVisualOrder();
		IExchange userContext = ExchangeStorage[ExchangeType.Hyperliquid];
		// True only when the Hyperliquid exchange has no user connections yet.
		bool autoConnect = !userContext.UserConnections.Any();
		ExchangeCredential credential = ExchangeCredential.CreateEmpty();
		// New credentials must carry a public wallet.
		credential.PublicWalletRequired = true;

		HyperliquidUserConnectionSettings instance = new(
			GuidUtility.GenerateNotCryptoQualityGuid(),
			userContext.GetDefaultName(),
			visualOrder,
			ColorsUtility.DefaultColors["TealColor"].Color,
			false,
			autoConnect,
			credential);

		return instance;
	}
}
