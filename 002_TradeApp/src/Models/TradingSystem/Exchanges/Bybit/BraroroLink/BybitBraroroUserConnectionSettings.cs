/*
 * Builds connection settings for the BybitBraroro exchange type, inheriting the Bybit settings and
 * changing only the type and default visual order. The parameterless constructor sets those two
 * defaults first. The full constructor chains to it and then copies every argument. CreateEmpty
 * fills in defaults for a new connection.
 */
using TradeApp.Core.Utils;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.JSON;
using System.Linq;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.BraroroLink;

/// <summary>
/// Connection settings for the Braroro link to Bybit; reuses the Bybit settings and only fixes the
/// exchange type and default ordering.
/// </summary>
internal sealed class BybitBraroroUserConnectionSettings : BybitUserConnectionSettings
{
    public BybitBraroroUserConnectionSettings()
    {
        Type = ExchangeType.BybitBraroro;
        VisualOrder = 3;
    }

    /// <summary>
    /// Chaining to this() sets Type first, so the visualOrder argument then replaces the default of
    /// 3.
    /// </summary>
    public BybitBraroroUserConnectionSettings(System.Guid id, string title, int visualOrder, Avalonia.Media.Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential, string? proxyID = null) : this()
    {
        ID = id;
        Title = title;
        VisualOrder = visualOrder;
        Color = color;
        AutoConnect = autoConnect;
        IsFavorite = isFavorite;
        Credential = credential;
        ProxyID = proxyID;
    }

    public static BybitBraroroUserConnectionSettings CreateEmpty()
    {
        var visualOrder = ExchangeStorage.GetNextVisualOrder();
        var exchange = ExchangeStorage[ExchangeType.BybitBraroro];
        // The new connection is marked favorite only when this exchange has no user connections
        // yet.
        var isFavorite = !exchange.UserConnections.Any();
        var settings = new BybitBraroroUserConnectionSettings(
            GuidUtility.GenerateNotCryptoQualityGuid(),
            exchange.GetDefaultName(),
            visualOrder,
            ColorsUtility.DefaultColors["TealColor"].Color,
            false,
            isFavorite,
            ExchangeCredential.CreateEmpty());
        return settings;
    }
}
