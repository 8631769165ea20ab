/*
 * Holds one user's BingX connection settings: identity, display data (title, order, color),
 * connection flags, credential and margin mode. Only Color raises a ReactiveUI change
 * notification; the other properties are plain. The constructors chain: the shorter one forwards
 * with both spot and futures flags set to true, and the full one first runs the parameterless one
 * so Type is BingX and VisualOrder starts at 6 before the given values replace it. CreateEmpty
 * fills a new instance from the current ExchangeStorage state.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using static TradeApp.TradingSystem.TradingCore;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX;

/// <summary>
///  User setting for BingX exchange
/// </summary>
internal sealed class BingXUserConnectionSettings : ViewModelBase, IUserConnectionSettings
{
    /// <inheritdoc />
    [Key]
    public Guid ID { get; set; }

    /// <inheritdoc />
    public Braroro.Enums.ExchangeType Type { get; set; }

    /// <inheritdoc />
    public string Title { get; set; } = string.Empty;

    /// <inheritdoc />
    public UserConnectionType ConnectionType { get; set; }

    /// <inheritdoc />
    public NetworkType Network { get; set; }

    /// <inheritdoc />
    public int VisualOrder { get; set; }

    /// <inheritdoc />
    public Color Color
    {
        get;
        // RaiseAndSetIfChanged stores the value in the compiler-provided backing field and
        // notifies listeners only when the color actually differs.
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <inheritdoc />
    public bool AutoConnect { get; set; }

    /// <inheritdoc />
    public bool IsFavorite { get; set; }

    /// <inheritdoc />
    public bool IsValidated { get; set; }

    /// <inheritdoc />
    public ExchangeCredential Credential { get; set; }

    /// <inheritdoc />
    public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }

    /// <inheritdoc />
    public UserReferralStatus IsReferralUser { get; set; }

    /// <inheritdoc />
    public string PassPhraseHint => string.Empty;

    /// <inheritdoc />
    public string? ProxyID { get; set; }

    /// <inheritdoc />
    public Braroro.Enums.MarginMode MarginMode { get; set; }

    /// <inheritdoc cref="IUserConnectionSettings.AllowMarginModeChange" />
    [NotMapped]
    public bool AllowMarginModeChange { get; set; } = true;

    /// <summary> Constructor </summary>
    public BingXUserConnectionSettings()
    {
        Type = Braroro.Enums.ExchangeType.BingX;
        // This default order applies only when no other order is assigned; the full constructor
        // and CreateEmpty overwrite it.
        VisualOrder = 6;
    }

    public BingXUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential) :
        this(id, title, visualOrder, color, true, true, autoConnect, isFavorite, credential)
    {
    }

    public BingXUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool isConnectSpot, bool isConnectFutures, bool autoConnect, bool isFavorite, ExchangeCredential credential) : this()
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
    /// Create empty settings with default values
    /// </summary>
    public static BingXUserConnectionSettings CreateEmpty()
    {
        // The order comes from the storage-wide counter rather than the default of 6, so a new
        // entry gets the next position in the list.
        int visualOrder = ExchangeStorage.GetNextVisualOrder();
        var exchange = ExchangeStorage[Braroro.Enums.ExchangeType.BingX];
        // The first BingX connection becomes the favorite: with no existing connections, Any() is
        // false and isFavorite is true.
        bool isFavorite = exchange.UserConnections.Any() is false;
        var credential = ExchangeCredential.CreateEmpty();
        // BingX credentials skip the passphrase, which fits PassPhraseHint returning an empty
        // string.
        credential.PassPhraseRequired = false;

        // New settings start with autoConnect false, the exchange's default name and the teal
        // preset color.
        return new BingXUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(),
            exchange.GetDefaultName(), visualOrder, ColorsUtility.DefaultColors["TealColor"].Color, false, isFavorite, credential);
    }
}
