using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit;

/// <summary>
/// Models for UserConnectionsSettingsWindow
/// </summary>
internal class BybitUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    /// <summary>
    /// Profile preview color
    /// </summary>
    private Avalonia.Media.Color color;

    /// <summary>
    /// Basic constructor
    /// </summary>
    public BybitUserConnectionSettings() : base()
    {
        // The parameterless constructor fixes Bybit defaults: margin mode change disallowed and
        // visual order 2. The full constructor below runs it first and then overrides the title
        // and order.
        Title = string.Empty;
        Type = ExchangeType.Bybit;
        AllowMarginModeChange = false;
        VisualOrder = 2;
    }

    public BybitUserConnectionSettings(Guid id,
                                       string title,
                                       int visualOrder,
                                       Avalonia.Media.Color color,
                                       bool autoConnect,
                                       bool isFavorite,
                                       ExchangeCredential credential,
                                       TradeApp.Models.TradingSystem.Enums.UserConnectionType connectionType = TradeApp.Models.TradingSystem.Enums.UserConnectionType.ApiKey) : this()
    {
        // ID has a protected setter, so outside the class it can only be set here.
        ID = id;
        Title = title;
        VisualOrder = visualOrder;
        Color = color;
        AutoConnect = autoConnect;
        IsFavorite = isFavorite;
        Credential = credential;
        ConnectionType = connectionType;
    }

    #region SQLite

    /// <summary>
    /// Unique ID for each user connection
    /// </summary>
    [Key]
    public Guid ID { get; protected set; }

    /// <summary>
    /// Exchange type for this user connection
    /// </summary>
    public ExchangeType Type { get; set; }

    /// <summary>
    /// API key or Session
    /// </summary>
    public TradeApp.Models.TradingSystem.Enums.UserConnectionType ConnectionType { get; set; }

    /// <summary>
    /// Network type
    /// </summary>
    public TradeApp.Models.TradingSystem.Enums.NetworkType Network { get; set; }

    /// <summary>
    /// Title for the user connection to display in user interface.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Order for showing this user connection in user interface lists
    /// </summary>
    public int VisualOrder { get; set; }

    /// <summary>
    /// Color for the user connection to display in user interface
    /// </summary>
    public Avalonia.Media.Color Color
    {
        get => color;
        // Only Color raises change notifications; changes to the other properties are not
        // announced to bound views.
        set => this.RaiseAndSetIfChanged(ref color, value);
    }

    /// <summary>
    /// Connect automatically on app startup
    /// </summary>
    public bool AutoConnect { get; set; }

    /// <summary>
    /// Favorite user connection
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Credential validation status
    /// </summary>
    public bool IsValidated { get; set; }
    /// <summary>
    /// Referral status
    /// </summary>
    public TradeApp.Models.TradingSystem.Enums.UserReferralStatus IsReferralUser { get; set; }
    /// <summary>
    /// Key belongs to auth user status
    /// </summary>
    public TradeApp.Models.TradingSystem.Enums.KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }
    /// <summary>
    /// Credentials of access
    /// </summary>
    public ExchangeCredential Credential { get; set; }
    
    /// <summary>
    /// UserProxy ID
    /// </summary>
    public string? ProxyID { get; set; }

    /// <summary>
    /// MarginMode is left at its default value and is not set by either constructor.
    /// </summary>
    public MarginMode MarginMode { get; set; }

    public bool AllowMarginModeChange { get; set; }
    #endregion

    /// <summary>
    /// Warning about need for passphrase credential
    /// </summary>
    public string PassPhraseHint => string.Empty;

    /// <summary>
    /// Create empty structure
    /// </summary>
    public static BybitUserConnectionSettings CreateEmpty()
    {
        // Reserves the next free visual order slot across all exchanges.
        int nextVisualOrder = TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetNextVisualOrder();

        // Assumes a Bybit entry exists in ExchangeStorage.
        IExchange exchange = TradeApp.TradingSystem.TradingCore.ExchangeStorage[Braroro.Enums.ExchangeType.Bybit];

        // The first connection created for Bybit is marked favorite; later ones are not.
        bool isFavorite = !exchange.UserConnections.Any();

        // New connections start with empty credentials, no auto-connect and the teal default
        // colour; the id comes from a generator not meant for cryptographic use.
        return new BybitUserConnectionSettings(
            id: GuidUtility.GenerateNotCryptoQualityGuid(),
            title: exchange.GetDefaultName(),
            visualOrder: nextVisualOrder,
            color: ColorsUtility.DefaultColors["TealColor"].Color,
            autoConnect: false,
            isFavorite: isFavorite,
            credential: ExchangeCredential.CreateEmpty());
    }
}
