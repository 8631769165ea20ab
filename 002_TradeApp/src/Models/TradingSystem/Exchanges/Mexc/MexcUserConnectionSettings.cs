/*
 * Holds one user's saved connection settings for the exchange: identity, display title, order and
 * color, auto-connect and favorite flags, credential, proxy and margin mode. Every constructor
 * chains to the parameterless one, so Type is set to ExchangeType.Mexc and Title starts non-null
 * before any argument is applied. The static CreateEmpty factory does three things: it asks the
 * exchange storage for the next visual order, checks whether the exchange already has user
 * connections, and builds a credential that needs a browser user token but no passphrase. It then
 * returns a fresh instance. Only Color raises property-change notifications; the other properties
 * are plain field accessors.
 */
using Avalonia.Media;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc;

internal sealed class MexcUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    private Color color;
    private Guid id;
    private ExchangeType type;
    private UserConnectionType connectionType;
    private NetworkType networkType;
    private string title;
    private int visualOrder;
    private bool isAutoConnect;
    private bool isFavorite;
    private bool isValidated;
    private UserReferralStatus isReferralUser;
    private KeyBelongsToAuthUserEnum isKeyBelongsToAuthUser;
    private ExchangeCredential credential;
    private string proxyId;
    private MarginMode marginMode;
    private bool allowMarginModeChange;

    public MexcUserConnectionSettings()
    {
        // Keeps Title non-null for instances built through this constructor alone.
        title = string.Empty;
        Type = ExchangeType.Mexc;
        VisualOrder = 4;
    }

    /// <summary>
    /// Short form that forwards true for both isConnectSpot and isConnectFutures and
    /// UserConnectionType.ApiKey as the connection type.
    /// </summary>
    public MexcUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect,
        bool isFavorite, ExchangeCredential credential) : this(id, title, visualOrder, color, true, true, autoConnect,
        isFavorite, credential, UserConnectionType.ApiKey)
    {
    }

    public MexcUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool isConnectSpot,
        bool isConnectFutures,
        bool autoConnect,
        bool isFavorite, ExchangeCredential credential,
        UserConnectionType connectionType = UserConnectionType.ApiKey) : this()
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


    /// <summary>
    /// Primary key for the data-annotation mapping.
    /// </summary>
    [Key]
    public Guid ID
    {
        get => id;
        set => id = value;
    }

    public ExchangeType Type
    {
        get => type;
        set => type = value;
    }

    public UserConnectionType ConnectionType
    {
        get => connectionType;
        set => connectionType = value;
    }

    public NetworkType Network
    {
        get => networkType;
        set => networkType = value;
    }

    public string Title
    {
        get => title;
        set => title = value;
    }

    public int VisualOrder
    {
        get => visualOrder;
        set => visualOrder = value;
    }

    public Color Color
    {
        get => color;
        // This is the only setter that raises a change notification, and it does so only when the
        // new color differs. Bindings to the other properties do not refresh when those properties
        // are assigned.
        set => this.RaiseAndSetIfChanged(ref color, value);
    }

    public bool AutoConnect
    {
        get => isAutoConnect;
        set => isAutoConnect = value;
    }

    public bool IsFavorite
    {
        get => isFavorite;
        set => isFavorite = value;
    }

    public bool IsValidated
    {
        get => isValidated;
        set => isValidated = value;
    }

    public UserReferralStatus IsReferralUser
    {
        get => isReferralUser;
        set => isReferralUser = value;
    }

    public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser
    {
        get => isKeyBelongsToAuthUser;
        set => isKeyBelongsToAuthUser = value;
    }

    public ExchangeCredential Credential
    {
        get => credential;
        set => credential = value;
    }

    public string? ProxyID
    {
        get => proxyId;
        set => proxyId = value;
    }

    public MarginMode MarginMode
    {
        get => marginMode;
        set => marginMode = value;
    }


    /// <summary>
    /// Excluded from the persisted mapping, so the value lives only on this in-memory instance.
    /// </summary>
    [NotMapped]
    public bool AllowMarginModeChange
    {
        get => allowMarginModeChange;
        set => allowMarginModeChange = value;
    }

    /// <summary>
    /// Always empty; CreateEmpty also marks the passphrase as not required.
    /// </summary>
    public string PassPhraseHint => string.Empty;

    public static MexcUserConnectionSettings CreateEmpty()
    {
        var visualOrder = ExchangeStorage.GetNextVisualOrder();
        var exchange = ExchangeStorage[ExchangeType.Mexc];
        // True only when the exchange has no user connections yet.
        var autoConnect = exchange.UserConnections.Any() is false;

        var credential = ExchangeCredential.CreateEmpty();
        // The new credential starts with no passphrase demand and with a browser user token
        // required.
        credential.PassPhraseRequired = false;
        credential.IsBrowserUserTokenRequired = true;

        // Arguments map to the seven-parameter constructor by position: the literal false lands in
        // autoConnect and the computed flag lands in isFavorite. As a result, the first connection
        // for the exchange gets IsFavorite true while AutoConnect stays false.
        return new MexcUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(), exchange.GetDefaultName(),
            visualOrder,
            ColorsUtility.DefaultColors["TealColor"].Color, false,
            autoConnect, credential);
    }
}
