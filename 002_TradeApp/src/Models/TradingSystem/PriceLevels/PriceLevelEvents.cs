/*
 * Event argument types for price-level notifications. PriceLevelEventArgs covers one level's alert
 * with optional signal text and volume. PriceLevelsChangedEventArgs reports a named property
 * change or a price move of one level. PriceLevelsEventArgs carries a batch of levels for one
 * symbol, with a shadow-remove flag.
 */
using System;
using System.Collections.Generic;
using Braroro.Enums;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;

namespace TradeApp.Models.TradingSystem.PriceLevels;

/// <summary>
/// ID is generated by its initializer unless the second constructor supplies one.
/// </summary>
internal sealed class PriceLevelEventArgs(
    Symbol symbol,
    IPriceLevel level,
    string? alertSignal = null,
    decimal? volume = null,
    NotificationVolumeType? volumeType = null) : EventArgs
{
    public PriceLevelEventArgs(
        Symbol symbol,
        IPriceLevel level,
        Guid id,
        string? alertSignal = null,
        decimal? volume = null,
        NotificationVolumeType? volumeType = null)
        : this(symbol, level, alertSignal, volume, volumeType)
    {
        // Runs after the chained constructor, so it replaces the generated ID.
        ID = id;
    }

    public Symbol Symbol { get; init; } = symbol;
    public IPriceLevel Level { get; init; } = level;
    public Guid ID { get; init; } = GuidUtility.GenerateNotCryptoQualityGuid();
    public string? AlertSignal { get; init; } = alertSignal;
    public decimal? Volume { get; init; } = volume;
    public NotificationVolumeType? VolumeType { get; init; } = volumeType;
    /// <summary>
    /// Unlike the init-only members, these two flags can be changed after construction.
    /// </summary>
    public bool IsLoading { get; set; }
    public bool IsSilentForUser { get; set; }
}

internal sealed class PriceLevelsChangedEventArgs : EventArgs
{
    #region Public properties

    public long? NewPrice { get; set; }
    public long? OldPrice { get; set; }

    public string? Name { get; set; }

    public PriceLevel ChangedLevel { get; private set; }

    #endregion Public properties

    #region Constructors

    /// <summary>
    /// A name-only change leaves OldPrice and NewPrice null.
    /// </summary>
    public PriceLevelsChangedEventArgs(PriceLevel level, string name)
    {
        ChangedLevel = level;
        Name = name;
    }

    /// <summary>
    /// A price change leaves Name null.
    /// </summary>
    public PriceLevelsChangedEventArgs(PriceLevel level, long oldPrice, long newPrice)
    {
        ChangedLevel = level;
        OldPrice = oldPrice;
        NewPrice = newPrice;
    }

    #endregion Constructors
}

internal sealed class PriceLevelsEventArgs : EventArgs
{
    #region Public properties

    /// <summary>
    /// Instrument
    /// </summary>
    public Symbol Symbol { get; init; }

    /// <summary>
    /// Price levels
    /// </summary>
    public List<IPriceLevel> Levels { get; init; }

    public IEnumerable<Guid>? IDs { get; set; }

    public bool IsShadowRemove { get; init; }

    #endregion Public properties

    #region Constructors

    /// <summary>
    /// Symbol and Levels stay null unless an object initializer sets them.
    /// </summary>
    public PriceLevelsEventArgs()
    {
    }

    public PriceLevelsEventArgs(Symbol symbol, IPriceLevel level, bool isShadowRemove = false)
    {
        Symbol = symbol;
        // A single level is wrapped in a one-item list.
        Levels = [level];
        IsShadowRemove = isShadowRemove;
    }

    public PriceLevelsEventArgs(Symbol symbol, IEnumerable<IPriceLevel> levels, bool isShadowRemove = false)
    {
        Symbol = symbol;
        // The sequence is copied into a new list, so later changes to the caller's collection do
        // not show here.
        Levels = [.. levels];
        IsShadowRemove = isShadowRemove;
    }

    #endregion Constructors
}
