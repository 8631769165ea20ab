/*
 * Holds one user's connection settings for the Aster exchange and can build a default new entry.
 * Both constructors start from the parameterless one, which sets the exchange type to Aster and
 * the network to BNB and turns off margin-mode changes. The full constructor then overwrites the
 * identity, display and credential fields. CreateEmpty reads the shared exchange storage for the
 * next visual order and the default name before it calls the full constructor.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster;

internal sealed class AsterUserConnectionSettings : ViewModelBase, IUserConnectionSettings, INotifyPropertyChanged
{
    private Color _color;

    public AsterUserConnectionSettings()
    {
        // The full constructor does not set Network, Type or AllowMarginModeChange, so these
        // defaults also apply to every instance it builds.
        Network = NetworkType.BNB;
        Title = string.Empty;
        Type = ExchangeType.Aster;
        AllowMarginModeChange = false;
        VisualOrder = 0;
    }

    public AsterUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect,
        bool isFavorite, ExchangeCredential credential, UserConnectionType connectionType = UserConnectionType.ApiKey) : this()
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

    [Key]
    public Guid ID { get; set; }

    public ExchangeType Type { get; set; }

    public UserConnectionType ConnectionType { get; set; }

    public NetworkType Network { get; set; }

    public string Title { get; set; }

    public int VisualOrder { get; set; }

    /// <summary>
    /// Only Color raises a ReactiveUI change notification, so bindings are not told when the other
    /// properties change.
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

    public MarginMode MarginMode { get; set; }

    public bool AllowMarginModeChange { get; set; }

    public string PassPhraseHint => string.Empty;

    public static AsterUserConnectionSettings CreateEmpty()
    {
        var nextVisualOrder = ExchangeStorage.GetNextVisualOrder();
        var exchange = ExchangeStorage[ExchangeType.Aster];
        var autoConnect = !exchange.UserConnections.Any();

        var credential = ExchangeCredential.CreateEmpty();
        // The empty credential is flagged so that a public wallet is required for this connection.
        credential.PublicWalletRequired = true;

        // The ID comes from a GUID generator that is not cryptographic, and the colour comes from
        // the shared palette entry named TealColor.
        return new AsterUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(), exchange.GetDefaultName(),
            nextVisualOrder, ColorsUtility.DefaultColors["TealColor"].Color, false,
            autoConnect, credential);
    }
}
