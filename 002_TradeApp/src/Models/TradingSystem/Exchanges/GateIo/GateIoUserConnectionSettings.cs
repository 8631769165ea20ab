/*
 * Holds the settings for one Gate.io user connection: identity, display order and colour, connect
 * flags, credential, proxy and margin mode. It derives from ViewModelBase, but only Color raises
 * change notifications through ReactiveUI. Construction chains downward, so every constructor
 * first runs the parameterless one. That sets AllowMarginModeChange to false and VisualOrder to 6
 * before any arguments are applied. CreateEmpty builds a new unsaved entry from the shared
 * ExchangeStorage: the next visual order, the Gate.io exchange's default name, a teal colour and
 * an empty credential.
 */
using System;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using System.ComponentModel.DataAnnotations;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    /// <summary>
    /// The data-annotations Key attribute marks ID as the key.
    /// </summary>
    [Key]
    public Guid ID { get; set; }
    public ExchangeType Type { get; set; } = ExchangeType.GateIo;
    public UserConnectionType ConnectionType { get; set; }
    public NetworkType Network { get; set; }
    public string Title { get; set; } = string.Empty;
    public int VisualOrder { get; set; }

    private Color _color;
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
    public ExchangeCredential Credential { get; set; } = null!;
    public string? ProxyID { get; set; }
    public MarginMode MarginMode { get; set; }
    public bool AllowMarginModeChange { get; set; }

    /// <summary>
    /// Always empty for this exchange.
    /// </summary>
    public string PassPhraseHint => string.Empty;

    public GateIoUserConnectionSettings()
    {
        AllowMarginModeChange = false;
        VisualOrder = 6;
    }

    /// <summary>
    /// Delegates with true for both connect flags and the ApiKey connection type.
    /// </summary>
    public GateIoUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential)
        :this(id, title, visualOrder, color, true, true, autoConnect, isFavorite, credential, UserConnectionType.ApiKey)
    {
    }

    public GateIoUserConnectionSettings(
        Guid id,
        string title,
        int visualOrder,
        Color color,
        bool isConnectSpot,
        bool isConnectFutures,
        bool autoConnect,
        bool isFavorite,
        ExchangeCredential credential,
        UserConnectionType connectionType = UserConnectionType.ApiKey)
      : this()
    {
        ID = id;
        Title = title;
        // Overwrites the default of 6 set by the parameterless constructor.
        VisualOrder = visualOrder;
        // Assigned through the property rather than the field, so a change notification is raised.
        Color = color;
        AutoConnect = autoConnect;
        IsFavorite = isFavorite;
        Credential = credential;
        ConnectionType = connectionType;
    }

    public static GateIoUserConnectionSettings CreateEmpty()
    {
        int visualOrder = ExchangeStorage.GetNextVisualOrder();

        IExchange gateIoEx = ExchangeStorage[ExchangeType.GateIo];
        // True only when the Gate.io exchange has no user connections yet.
        bool isConnectFutures = gateIoEx.UserConnections.Any() is false;
        // The id comes from a non-cryptographic GUID generator. The object is only returned here
        // and is not added to any storage.
        var setting = new GateIoUserConnectionSettings(
            GuidUtility.GenerateNotCryptoQualityGuid(),
            gateIoEx.GetDefaultName(),
            visualOrder,
            ColorsUtility.DefaultColors["TealColor"].Color,
            false,
            isConnectFutures,
            ExchangeCredential.CreateEmpty());
        return setting;
    }
}
