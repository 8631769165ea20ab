/*
 * Holds one saved OKX connection for a user: its stored identity, display settings, credential and
 * margin mode. Only Color and MarginMode raise change notifications, so only those two update
 * bound views when set. Every constructor runs the parameterless one first, which fixes the
 * exchange type and the starting defaults. CreateEmpty builds a fresh entry from ExchangeStorage
 * for a new connection.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX;

internal sealed class OKXUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    private Color _color;
    private MarginMode _marginMode;

    /// <summary>
    /// Sets the starting values. The full constructor calls this first, so Type stays OKX and
    /// AllowMarginModeChange stays true, while VisualOrder 4 and the empty Title are replaced by
    /// the passed values.
    /// </summary>
    public OKXUserConnectionSettings()
    {
        Type = ExchangeType.OKX;
        AllowMarginModeChange = true;
        VisualOrder = 4;
        Title = string.Empty;
    }

    /// <summary>
    /// Delegates to the full constructor with both connect flags set to true and the default ApiKey
    /// connection type.
    /// </summary>
    public OKXUserConnectionSettings(
        Guid id,
        string title,
        int visualOrder,
        Color color,
        bool autoConnect,
        bool isFavorite,
        ExchangeCredential credential
    ) : this(
        id,
        title,
        visualOrder,
        color,
        isConnectSpot: true,
        isConnectFutures: true,
        autoConnect,
        isFavorite,
        credential
    )
    {
    }

    /// <summary>
    /// Copies the given values over the defaults. Network, ProxyID, MarginMode, IsValidated and the
    /// referral and key-ownership fields keep their default values.
    /// </summary>
    public OKXUserConnectionSettings(
        Guid id,
        string title,
        int visualOrder,
        Color color,
        bool isConnectSpot,
        bool isConnectFutures,
        bool autoConnect,
        bool isFavorite,
        ExchangeCredential credential,
        UserConnectionType connectionType = UserConnectionType.ApiKey
    ) : this()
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
    /// Marks ID as the key used when the settings are stored.
    /// </summary>
    [Key]
    public Guid ID { get; set; }

    public ExchangeType Type { get; set; }

    public UserConnectionType ConnectionType { get; set; }

    public NetworkType Network { get; set; }

    public string Title { get; set; }

    public int VisualOrder { get; set; }

    /// <summary>
    /// Raises a change notification through ReactiveUI only when the new color differs from the
    /// stored one.
    /// </summary>
    public Color Color
    {
        get => _color;
        set => this.RaiseAndSetIfChanged(ref _color, value);
    }

    public bool AutoConnect { get; set; }

    public bool IsFavorite { get; set; }

    public bool IsValidated { get; set; }

    public UserReferralStatus IsReferralUser { get; set; }

    public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }

    public ExchangeCredential Credential { get; set; }

    public string? ProxyID { get; set; }

    public MarginMode MarginMode
    {
        get => _marginMode;
        set => this.RaiseAndSetIfChanged(ref _marginMode, value);
    }

    /// <summary>
    /// Left out of storage; its value comes only from the constructors, which set it to true.
    /// </summary>
    [NotMapped]
    public bool AllowMarginModeChange { get; set; }

    /// <summary>
    /// Always empty for this exchange.
    /// </summary>
    public string PassPhraseHint => string.Empty;

    /// <summary>
    /// Takes the next visual order from ExchangeStorage and the OKX default name, with the teal
    /// default color and both auto-connect and favorite off.
    /// </summary>
    public static OKXUserConnectionSettings CreateEmpty()
    {
        var visualOrder = ExchangeStorage.GetNextVisualOrder();
        var exchangeData = ExchangeStorage[ExchangeType.OKX];
        var hasNoConnections = !exchangeData.UserConnections.Any();
        var newCredential = ExchangeCredential.CreateEmpty();
        // New OKX credentials are flagged as needing a pass phrase.
        newCredential.PassPhraseRequired = true;

        return new OKXUserConnectionSettings(
            id: GuidUtility.GenerateNotCryptoQualityGuid(),
            title: exchangeData.GetDefaultName(),
            visualOrder: visualOrder,
            color: ColorsUtility.DefaultColors["TealColor"].Color,
            isConnectSpot: false,
            isConnectFutures: hasNoConnections,
            autoConnect: false,
            isFavorite: false,
            credential: newCredential
        );
    }
}
