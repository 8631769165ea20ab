using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;

using TradeApp.Models.TradingSystem.Enums;
using TradeApp.ViewModels;
using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Core.Utils;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Connection settings for a Prop account; Type is fixed to Prop by the parameterless constructor,
/// which every other constructor chains to.
/// </summary>
internal sealed class PropUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    private static readonly Guid ConnectionID = new("d5c4eed5-f5f7-425e-9fad-1eecab046d7c");

    public PropUserConnectionSettings()
    {
        Title = string.Empty;
        Type = ExchangeType.Prop;
        // Margin mode cannot be changed for Prop connections unless a caller sets this later.
        AllowMarginModeChange = false;
        VisualOrder = 0;
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so Type and AllowMarginModeChange are set
    /// before the supplied values are applied.
    /// </summary>
    public PropUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential, UserConnectionType connectionType = UserConnectionType.ApiKey) : this()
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
    /// Only Color raises change notifications, so bindings refresh on color edits but not on edits
    /// to the other properties.
    /// </summary>
    public Color Color
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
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

    /// <summary>
    /// Builds a new connection with defaults; it becomes the favorite only when the Prop exchange
    /// has no user connections yet.
    /// </summary>
    public static PropUserConnectionSettings CreateEmpty()
    {
        // Find the next visual order for the new exchange.
        int nextVisualOrder = ExchangeStorage.GetNextVisualOrder();
        
        // Retrieve the exchange from the storage.
        var tradingSystem = ExchangeStorage[ExchangeType.Prop];
        
        // Determine if the exchange has no user connections yet.
        bool isFavorite = tradingSystem.UserConnections.Any() == false;
        
        // Generate a default display name for the new exchange instance.
        var defaultName = tradingSystem.GetDefaultName();

        // The one prop connection is not saved, so its id is the same at every start: it keys the
        // account's cached deals and results and the connection a DOM keeps.
        var guid = ConnectionID;
        // Create a new instance with default settings.
        var ret = new PropUserConnectionSettings(
            guid,
            defaultName,
            nextVisualOrder,
            ColorsUtility.DefaultColors["TealColor"].Color,
            autoConnect: true,
            isFavorite: isFavorite,
            credential: new ExchangeCredential("someApi", "someSecret"),
            connectionType: UserConnectionType.ApiKey);

        return ret;
    }
}
