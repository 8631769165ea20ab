/*
 * Holds one user's Kraken connection settings as a view model implementing
 * IUserConnectionSettings. Most properties are plain backing-field wrappers; only Color raises
 * PropertyChanged through ReactiveUI. Data annotations mark ID as the key and exclude
 * AllowMarginModeChange from mapping. CreateEmpty builds a default entry from the shared exchange
 * storage. KrakenExchangeConnectionSettingsView passes an instance to
 * ExchangeStorage.TryCreateUserConnection when the user validates.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken;

internal sealed class KrakenUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    private Color _color;
    private Guid _connectionID;
    private ExchangeType _exchangeType;
    private string _title = string.Empty;
    private UserConnectionType _userConnectionType;
    private NetworkType _networkType;
    private int _visualOrder;
    private bool _autoConnect = false;
    private bool _isFavorite = false;
    private bool _isValidated = false;
    private ExchangeCredential _credential;
    private KeyBelongsToAuthUserEnum _isKeyBelongsToAuthUser;
    private UserReferralStatus _isReferralUser;
    private string? _proxyID;
    private MarginMode _marginMode;
    private bool _allowMarginModeChange;

    /// <summary>
    /// Every other constructor chains here, so each instance starts with Type Kraken and
    /// AllowMarginModeChange true. The VisualOrder of 6 holds only until a chaining constructor
    /// overwrites it.
    /// </summary>
    public KrakenUserConnectionSettings()
    {
        Type = ExchangeType.Kraken;
        AllowMarginModeChange = true;
        VisualOrder = 6; //default when created first user connection
    }

    /// <summary>
    /// Forwards with the spot and futures flags both set to true.
    /// </summary>
    public KrakenUserConnectionSettings(Guid id, string title, int visualOrder, Color color,
        bool autoConnect, bool isFavorite, ExchangeCredential credential)
        :this(id, title, visualOrder, color, isConnectSpot: true, isConnectFutures: true, autoConnect, isFavorite, credential )
    {
    }

    /// <summary>
    /// this() runs first, so the visualOrder given here replaces the default of 6. ConnectionType,
    /// Network and MarginMode are not set and keep their default enum values.
    /// </summary>
    public KrakenUserConnectionSettings(Guid id, string title, int visualOrder, Color color,
        bool isConnectSpot, bool isConnectFutures, bool autoConnect, bool isFavorite, ExchangeCredential credential) : this()
    {
        ID = id;
        Title = title;
        VisualOrder = visualOrder;
        Color = color;
        AutoConnect = autoConnect;
        IsFavorite = isFavorite;
        Credential = credential;
    }

    [Key]
    public Guid ID
    {
        get => _connectionID;
        set => _connectionID = value;
    }

    public ExchangeType Type
    {
        get => _exchangeType;
        set => _exchangeType = value;
    }

    public string Title
    {
        get => _title;
        set => _title = value;
    }

    public UserConnectionType ConnectionType
    {
        get => _userConnectionType;
        set => _userConnectionType = value;
    }

    public NetworkType Network
    {
        get => _networkType;
        set => _networkType = value;
    }

    public int VisualOrder
    {
        get => _visualOrder;
        set => _visualOrder = value;
    }

    public Color Color
    {
        get => _color;
        // The only setter that raises PropertyChanged, and only when the new color differs from
        // the old one.
        set => this.RaiseAndSetIfChanged(ref _color, value);
    }

    public bool AutoConnect
    {
        get => _autoConnect;
        set => _autoConnect = value;
    }

    public bool IsFavorite
    {
        get => _isFavorite;
        set => _isFavorite = value;
    }

    public bool IsValidated
    {
        get => _isValidated;
        set => _isValidated = value;
    }

    public ExchangeCredential Credential
    {
        get => _credential;
        set => _credential = value;
    }

    public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser
    {
        get => _isKeyBelongsToAuthUser;
        set => _isKeyBelongsToAuthUser = value;
    }

    public UserReferralStatus IsReferralUser
    {
        get => _isReferralUser;
        set => _isReferralUser = value;
    }
    
    /// <summary>
    /// Always empty for this exchange; CreateEmpty likewise sets PassPhraseRequired to false.
    /// </summary>
    public string? PassPhraseHint => string.Empty;

    public string? ProxyID
    {
        get => _proxyID;
        set => _proxyID = value;
    }

    public MarginMode MarginMode
    {
        get => _marginMode;
        set => _marginMode = value;
    }

    /// <summary>
    /// NotMapped excludes this flag from the mapped data. Its value comes from the parameterless
    /// constructor, which sets it to true.
    /// </summary>
    [NotMapped]
    public bool AllowMarginModeChange
    {
        get => _allowMarginModeChange;
        set => _allowMarginModeChange = value;
    }

    public static KrakenUserConnectionSettings CreateEmpty()
    {
        // Takes the storage-wide next visual order. The new entry is a favorite only when Kraken
        // has no user connections yet, so the first one created is a favorite and later ones are
        // not. AutoConnect is false, the title is the exchange's default name and the color is the
        // "TealColor" default.
        int visualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Kraken];
        bool isFavorite = !exchange.UserConnections.Any();

        var credential = ExchangeCredential.CreateEmpty();

        credential.PassPhraseRequired = false;

        return new KrakenUserConnectionSettings(
            GuidUtility.GenerateNotCryptoQualityGuid(),
            exchange.GetDefaultName(),
            visualOrder,
            ColorsUtility.DefaultColors["TealColor"].Color,
            false,
            isFavorite,
            credential
        );
    }
}
