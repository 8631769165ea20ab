/*
 * Represents a level alert that has fired. Besides the level data it carries a key, an optional
 * signal text and volume, a new-row flag and a push flag fixed at construction. It is built in one
 * of two ways. From a symbol and a live level, it takes date, price and source from the level.
 * From stored plain values, HasPush, volume and signal are passed in directly and Source stays
 * null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TradeApp.TradingSystem.Extensions;
using ReactiveUI;
using Braroro.Enums;
using TradeApp.TradingSystem;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;

namespace TradeApp.Models.Tables.Notifications;

internal class ExecutedAlertRecord : BaseLevelAlertRecord
{
    private string? _alertSignal = null!;

    /// <summary>
    /// IsNew is excluded from mapping, and every constructor leaves it false.
    /// </summary>
    [NotMapped]
    public bool IsNew { get => _isNew; set => this.RaiseAndSetIfChanged(ref _isNew, value); }

    private bool _isNew;

    private decimal? _volume;
    public decimal? Volume
    {
        get => _volume;
        set => this.RaiseAndSetIfChanged(ref _volume, value);
    }

    private NotificationVolumeType? _volumeType;
    public NotificationVolumeType? VolumeType
    {
        get => _volumeType;
        set => this.RaiseAndSetIfChanged(ref _volumeType, value);
    }

    /// <summary>
    /// No constructor sets FormattedVolume, so it stays null until it is assigned.
    /// </summary>
    private string _formattedVolume = null!;
    [NotMapped]
    public string FormattedVolume
    {
        get => _formattedVolume; set => this.RaiseAndSetIfChanged(ref _formattedVolume, value);
    }

    public ExecutedAlertRecord() : base() { }
    public ExecutedAlertRecord(
        Symbol symbol,
        IPriceLevel level,
        Guid id) : base(symbol, level)
    {
        ID = id;
        // HasPush is fixed here from the level's Type alone. It gets no exchange-support check and
        // no later update, unlike the live property in ActiveAlertRecord.
        HasPush = level.Type == PriceLevelType.ServerAlert;
    }

    public ExecutedAlertRecord(
        Guid id,
        DateTime? date,
        ExchangeType exchange,
        string symbolName,
        Braroro.Enums.SymbolType symbolType,
        PriceLevelSourceType alertSource,
        decimal price,
        string tickSizeFormat,
        string? alertSignal = null,
        decimal? volume = null,
        NotificationVolumeType? volumeType = null,
        bool hasPush = false) : base(date, exchange, symbolName, symbolType, alertSource, price, tickSizeFormat)
    {
        ID = id;
        AlertSignal = alertSignal;
        Volume = volume;
        VolumeType = volumeType;
        HasPush = hasPush;
    }

    private Guid _guID;
    /// <summary>
    /// [Key] marks ID as the primary key for data-annotation mapping; its setter raises no change
    /// notification.
    /// </summary>
    [Key]
    public Guid ID { get => _guID; set => _guID = value; }

    private readonly bool _hasPush;
    public bool HasPush { get => _hasPush; init => _hasPush = value; }
    public string? AlertSignal
    {
        get => _alertSignal;
        set => this.RaiseAndSetIfChanged(ref _alertSignal, value);
    }
}
