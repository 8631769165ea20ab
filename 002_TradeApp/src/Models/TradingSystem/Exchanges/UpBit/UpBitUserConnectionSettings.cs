/*
 * Holds one user's UpBit connection settings as a reactive view model that is also annotated for a
 * data store, with ID as its key. The constructors layer defaults: the parameterless one fixes
 * Type to UpBit, an empty title, visual order 8 and margin-mode changes allowed, and the full
 * constructors chain to it before applying their arguments. CreateEmpty builds a fresh entry from
 * the global ExchangeStorage, taking the visual order, name and favorite status from existing
 * UpBit state. Only Color raises change notifications.
 */
using Avalonia.Media;

using ReactiveUI;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;

using Braroro.Enums;


namespace TradeApp.Models.TradingSystem.Exchanges.UpBit;

internal sealed class UpBitUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    private Color _color;

    [Key]
    public Guid ID { get; set; }
	public ExchangeType Type { get; set; }
    public string Title { get; set; }
    public int VisualOrder { get; set; }

	public Color Color
	{
		get => _color;
		// Raises a property change notification only when the new color differs from the stored
		// one.
		set => this.RaiseAndSetIfChanged(ref _color, value);
	}

	public bool AutoConnect { get; set; }
    public bool IsFavorite { get; set; }
	public bool IsValidated { get; set; }

	public ExchangeCredential Credential { get; set; }

	public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }

    public UserConnectionType ConnectionType { get; set; }

    public NetworkType Network { get; set; }

    public UserReferralStatus IsReferralUser { get; set; }

	public string ProxyID { get; set; }

    public MarginMode MarginMode { get; set; }

    /// <summary>
    /// Excluded from the database mapping, so this flag exists only in memory.
    /// </summary>
    [NotMapped]
    public bool AllowMarginModeChange { get; set; }

    public string PassPhraseHint => string.Empty;


    public UpBitUserConnectionSettings()
    {
        Title = string.Empty;
        Type = ExchangeType.UpBit;
        AllowMarginModeChange = true;
        VisualOrder = 8;
    }

    /// <summary>
    /// Shortcut that passes true for both the spot and futures connection flags.
    /// </summary>
    public UpBitUserConnectionSettings(
		Guid id,
		string title,
		int visualOrder,
		Color color,
		bool autoConnect,
		bool isFavorite,
		ExchangeCredential credential)
        : this(id, title, visualOrder, color, true, true, autoConnect, isFavorite, credential)
    {
    }

    /// <summary>
    /// Runs the parameterless constructor first, so the defaults are in place before the arguments
    /// overwrite the title, order and the rest.
    /// </summary>
    public UpBitUserConnectionSettings(
        Guid id,
        string title,
        int visualOrder,
        Color color,
        bool isConnectSpot,
        bool isConnectFutures,
        bool autoConnect,
        bool isFavorite,
        ExchangeCredential credential)
        : this()
	{
        ID = id;
        Title = title;
        VisualOrder = visualOrder;
        Color = color;
        AutoConnect = autoConnect;
        IsFavorite = isFavorite;
        Credential = credential;
	}

    public static UpBitUserConnectionSettings CreateEmpty()
    {
        int visualOrder = 
            ExchangeStorage.GetNextVisualOrder();
        IExchange upBit =
            ExchangeStorage[ExchangeType.UpBit];
        // The first UpBit connection becomes the favorite: with zero existing connections this is
        // true, otherwise false.
        bool isFavorite =
            !upBit.UserConnections.Any();

        ExchangeCredential emptyCredential = 
            ExchangeCredential.CreateEmpty();
        // UpBit credentials are marked as needing no passphrase.
        emptyCredential.PassPhraseRequired = false;

        return new UpBitUserConnectionSettings(
            GuidUtility.GenerateNotCryptoQualityGuid(),
            upBit.GetDefaultName(),
            visualOrder,
            ColorsUtility.DefaultColors["TealColor"].Color,
            false,
            isFavorite,
            emptyCredential
        );
    }
}
