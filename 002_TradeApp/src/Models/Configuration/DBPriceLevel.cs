using System;
using System.Security.Cryptography;
using System.Text;
using Braroro.Enums;
using Avalonia.Media;
using TradeApp.Core.Enums;
using DashStyle = TradeApp.Core.Enums.DashStyle;
using TradeApp.Core.Extensions;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using System.ComponentModel.DataAnnotations;

namespace TradeApp.Models.Configuration;

/// <summary>
/// ORM-адаптер уровня <see cref="PriceLevel"/>.
/// </summary>
internal sealed class DBPriceLevel : PriceLevel
{
    /// <summary>
    /// Starts as a simple level with an empty key; the stored columns are filled in after
    /// construction.
    /// </summary>
    public DBPriceLevel()
        : base(PriceLevelType.Simple, default) =>
        ID = string.Empty;

    /// <summary>
    /// A stored copy of a level under a key made by GenerateID; GetSource turns it back.
    /// </summary>
    public DBPriceLevel(string id, int ownerID, PriceLevel level)
        : base(level.ID, level.SymbolName, level.ExchangeType, level.SymbolType, level.Type, level.Timestamp,
            level.Price, level.Color, level.Thick, level.IsRepeatable, level.IsActivated, level.TickSize, level.DashStyle)
    {
        ID = id;
        OwnerID = ownerID;
        TimePoint = level.TimePoint;
        TimeFrame = level.TimeFrame;
        Source = level.Source;
    }

    #region Ключевое поле

    /// <summary>
    /// Key has the form "ownerId.levelGuid", produced by GenerateID, so one level can be stored
    /// under several owners.
    /// </summary>
    [Key] public string ID { get; set; }

    /// <summary>
    /// Генерирует <see cref="ID"/> из Id владельца и Id уровня.
    /// </summary>
    internal static string GenerateID(int symbolOwnerID, PriceLevel source) =>
        $"{symbolOwnerID}.{source.ID:D}";

    /// <summary>
    /// Id владелица этого уровня.
    /// </summary>
    public int OwnerID { get; set; }

    #endregion


    /// <summary>
    /// The overrides route each property to the base class's internal field so the ORM can read and
    /// write it.
    /// </summary>
    public override int Thick
    {
        get => ThickInternal;
        set => ThickInternal = value;
    }

    public override Color Color
    {
        get => ColorInternal;
        set => ColorInternal = value;
    }

    public override DashStyle DashStyle
    {
        get => DashStyleInternal;
        set => DashStyleInternal = value;
    }

    public override bool IsRepeatable
    {
        get => IsRepeatableInternal;
        set => IsRepeatableInternal = value;
    }


    /// <summary>
    /// Получает базовый тип с помощью этого класса-адаптера.
    /// </summary>
    public PriceLevel GetSource()
    {
        // Takes everything after the first dot; if there is no dot, IndexOf returns -1 and the
        // whole key is used.
        var id = ID[(ID.IndexOf('.', StringComparison.Ordinal) + 1)..];

        // Keys without a parseable GUID still yield a stable GUID: the first 16 bytes of the
        // SHA-256 of the full key.
        if (!Guid.TryParse(id, out var guid))
            guid = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(ID)).AsSpan(0, 16));

        // Cap the timestamp at "now" (UTC).
        var nowUtc = DateTime.UtcNow;
        // A stored timestamp later than the current UTC time is replaced with the current time.
        var ts = Timestamp > nowUtc ? nowUtc : Timestamp;

        return new PriceLevel(
            guid, SymbolName, ExchangeType, SymbolType, Type, ts,
            Price, Color, Thick, IsRepeatable, IsActivated,
            TickSize, DashStyle)
        {
            TimePoint = TimePoint,
            TimeFrame = TimeFrame,
            Source = Source
        };
    }
}
