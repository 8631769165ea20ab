/*
 * Stores one user's Coinbase connection settings, both as a persisted entity and as a view model.
 * The constructors chain into the parameterless one, which sets the exchange type, allows margin
 * mode changes and sets a default visual order before the arguments overwrite the title and order.
 * CreateEmpty builds a fresh entry from the global exchange storage.
 */
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using Braroro.Enums;

#nullable disable

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase;

internal sealed class CoinbaseUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    public CoinbaseUserConnectionSettings()
    {
        Title = string.Empty;

        Type = ExchangeType.Coinbase;
        AllowMarginModeChange = true;
        VisualOrder = 6;
    }

    /// <summary>
    /// Passes true for both the spot and the futures connection flags.
    /// </summary>
    public CoinbaseUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential)
        : this(id, title, visualOrder, color, true, true, autoConnect, isFavorite, credential) { }

    /// <summary>
    /// Calls this() first, so the parameterless constructor's defaults are set before these
    /// assignments replace Title and VisualOrder.
    /// </summary>
    public CoinbaseUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool isConnectSpot, bool isConnectFutures,
                                            bool autoConnect, bool isFavorite,
                                            ExchangeCredential credential) : this()
    {
        ID = id;
        Title = title;
        VisualOrder = visualOrder;
        Color = color;
        AutoConnect = autoConnect;
        IsFavorite = isFavorite;
        Credential = credential;
    }

    [System.ComponentModel.DataAnnotations.Key]
    public Guid ID { get; set; }

    public ExchangeType Type { get; set; }
    public string Title { get; set; }
    public UserConnectionType ConnectionType { get; set; }
    public NetworkType Network { get; set; }

    public int VisualOrder { get; set; }

    /// <summary>
    /// Only Color raises a change notification, so views bound to the other properties are not
    /// refreshed when those properties change.
    /// </summary>
    public Color Color { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }
    public bool AutoConnect { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsValidated { get; set; }

    public ExchangeCredential Credential { get; set; }
    public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }
    public UserReferralStatus IsReferralUser { get; set; }

    public string PassPhraseHint => string.Empty;

    public string ProxyID { get; set; }
    public MarginMode MarginMode { get; set; }

    /// <summary>
    /// NotMapped excludes this flag from the mapped schema, so a loaded instance keeps the value
    /// set by the constructor.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool AllowMarginModeChange { get; set; }

    public static CoinbaseUserConnectionSettings CreateEmpty()
    {
        var visualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Coinbase];
        // The new connection is marked favorite only when Coinbase has no user connections yet.
        var isFavorite = !exchange.UserConnections.Any();
        var credential = ExchangeCredential.CreateEmpty();
        // Coinbase credentials are created without a required passphrase, which matches the empty
        // PassPhraseHint.
        credential.PassPhraseRequired = false;

        // New connections start with auto-connect off and the teal default color.
        return new CoinbaseUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(), exchange.GetDefaultName(), visualOrder,
                               ColorsUtility.DefaultColors["TealColor"].Color, false, isFavorite, credential);
    }
}
