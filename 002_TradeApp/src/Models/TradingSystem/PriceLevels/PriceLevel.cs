/*
 * A chart price level that stores its price twice, as a decimal and as a tick-scaled long, keeps
 * the two in step, and raises PriceChanged plus property notifications when either moves. Style
 * settings live in protected backing properties; the public setters for signal-type levels also
 * write into the PriceLevelsStorage defaults, while the constructors, Map and WithType write the
 * backing properties directly and leave those defaults alone. Map copies another level into this
 * instance in place, and WithType builds a new instance of another type. TryActivate and
 * CrossesPrice decide when an alert-type level fires, and _lastSimpleColor carries the simple
 * color across type changes.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.ViewModels;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Models.TradingSystem.PriceLevels;

/// <summary>
/// Trading system price level
/// </summary>
internal class PriceLevel : ViewModelBase, IPriceLevel
{
    #region Private fields

    /// <summary>
    /// Kept in step: writing either one through its property recomputes the other from TickSize via
    /// Symbol.GetLong or Symbol.GetReal.
    /// </summary>
    private decimal _price;
    private long _priceLong;

    /// <summary>
    /// Color to restore when the level returns to the simple type.
    /// </summary>
    private Color? _lastSimpleColor;

    #endregion Private fields

    #region Public events

    /// <summary>
    /// Occurs when <see cref="PriceLevel"/> price changed
    /// </summary>
    public event EventHandler<PriceChangedEventArgs>? PriceChanged;

    #endregion Public events

    #region Public properties

    /// <summary>
    /// Gets or sets the unique ID of the level.
    /// </summary>
    public Guid ID { get; set; }

    /// <summary>
    /// Gets or sets the symbol name.
    /// </summary>
    public string SymbolName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the symbol exchange type
    /// </summary>
    public ExchangeType ExchangeType { get; set; }

    /// <summary>
    /// Gets or sets the symbol type
    /// </summary>
    public SymbolType SymbolType { get; set; }

    /// <summary>
    /// Gets or sets the price level type.
    /// </summary>
    public PriceLevelType Type
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Gets or sets the time when the level was created or updated.
    /// </summary>
    public DateTime Timestamp
    {
        get;
        // Stored with UTC kind in every case: an unspecified kind is taken as already UTC, and a
        // local time is converted.
        set => field = value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
    }

    /// <summary>
    /// Kline open time of the level.
    /// </summary>
    public long TimePoint
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            RaisePropertyChanged(nameof(TimePoint));
        }
    }

    /// <summary>
    /// Kline timeframe of the level.
    /// </summary>
    public KlineIntervalType TimeFrame
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            RaisePropertyChanged(nameof(TimeFrame));
        }
    }

    public PriceLevelSourceType Source { get; set; }

    /// <summary>
    /// ID of the cloud level this level was made from; null for a level that never came from the
    /// server (the cloud sync removes only levels with an ID the server no longer holds).
    /// </summary>
    public Guid? SourceId { get; set; }

    /// <summary>
    /// Gets or sets the monitored price.
    /// </summary>
    public decimal Price
    {
        get => _price;
        set
        {
            if (_price == value)
                return;

            // Captured before the overwrite so the event carries both the old and the new long
            // price.
            var oldPriceLong = _priceLong;
            _price = value;
            _priceLong = Symbol.GetLong(value,  TickSize);

            // PriceChanged fires before the two property notifications.
            OnPriceChanged(oldPriceLong, _priceLong);

            RaisePropertyChanged();
            RaisePropertyChanged(nameof(PriceLong));
        }
    }

    /// <summary>
    /// Gets or sets long price
    /// </summary>
    [NotMapped]
    public long PriceLong
    {
        get => _priceLong;
        set
        {
            if (_priceLong == value)
                return;

            var oldPriceLong = _priceLong;
            _priceLong = value;
            // Reverse of the Price setter: the decimal is rebuilt from the long with the current
            // TickSize.
            _price = Symbol.GetReal(value,  TickSize);

            OnPriceChanged(oldPriceLong, _priceLong);

            RaisePropertyChanged();
            RaisePropertyChanged(nameof(Price));
        }
    }

    /// <summary>
    /// Gets or sets base level color.
    /// </summary>
    public virtual Color Color
    {
        get => ColorInternal;
        set
        {
            if (ColorInternal == value)
                return;

            ColorInternal = value;

            // The default signal color changes only for a Signal level that already has a price.
            // Edits on an unplaced level or a ServerAlert leave the default as it is.
            if (PriceLong > 0 && Type == PriceLevelType.Signal)
                PriceLevelsStorage.DefaultSignalColor = ColorInternal;

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets color which would be applied for level visualization.
    /// </summary>
    public Color VisibleColor
    {
        get
        {
            // && binds tighter than ||. An activated, non-repeatable level is drawn in the fixed
            // theme color, unless it is Simple and LevelTranslation is on.
            if (ProgramCore.ConfigManager.Chart.LevelTranslation && Type == PriceLevelType.Simple ||
                !IsActivated ||
                IsRepeatable)
            {
                return Color;
            }

            return ColorsUtility.GetColor("text_02");
        }
    }

    /// <summary>
    /// Gets or sets base level thick.
    /// </summary>
    public virtual int Thick
    {
        get => ThickInternal;
        set
        {
            // Clamped only from above: 7 is stored as 4, while 0 or negative values pass through
            // unchanged.
            if (value > 4)
                value = 4;

            if (ThickInternal == value)
                return;

            ThickInternal = value;

            // Only Signal levels update the default thickness; ServerAlert does not.
            if (Type == PriceLevelType.Signal)
                PriceLevelsStorage.DefaultThick = value;

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets is alert repeatable.
    /// </summary>
    public virtual bool IsRepeatable
    {
        get => IsRepeatableInternal;
        set
        {
            if (IsRepeatableInternal == value)
                return;

            IsRepeatableInternal = value;

            // Unlike Color and Thick, both alert kinds write this default.
            if (Type is PriceLevelType.Signal or PriceLevelType.ServerAlert)
                PriceLevelsStorage.DefaultIsRepeatable = value;

            if (IsRepeatableInternal)
            {
                // Turning repeat on clears activation so the level can fire again. Turning it off
                // leaves IsActivated as it was.
                IsActivated = false;
            }

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets base level dash style.
    /// </summary>
    public virtual DashStyle DashStyle
    {
        get => DashStyleInternal;
        set
        {
            if (value == DashStyleInternal)
                return;

            DashStyleInternal = value;

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets is level crossed by the last candle main price line.
    /// </summary>
    public bool IsActivated
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Gets tick value.
    /// </summary>
    public byte TickSize { get; private set; }

    #endregion Public properties

    #region Internal fields

    /// <summary>
    /// When did we last time activated the level?
    /// </summary>
    [NotMapped]
    public DateTime LastActivatedTime { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the level currently uses cloud drawing type.
    /// Transient only.
    /// </summary>
    [NotMapped]
    internal bool HasCloudDrawingType { get; set; }

    /// <summary>
    /// Gets a value indicating whether the level type is being changed.
    /// </summary>
    [NotMapped]
    public bool IsChangingType
    {
        get;
        internal set => this.RaiseAndSetIfChanged(ref field, value);
    }

    #endregion Internal fields

    #region Internal properties

    /// <summary>
    /// These backing properties let the constructors, Map, WithType and SilentDisableRepeat change
    /// style without writing the PriceLevelsStorage defaults that the public setters update.
    /// </summary>
    [NotMapped]
    protected Color ColorInternal { get; set; }

    [NotMapped]
    protected int ThickInternal { get; set; }

    [NotMapped]
    protected bool IsRepeatableInternal { get; set; }

    [NotMapped]
    protected DashStyle DashStyleInternal { get; set; }

    #endregion Internal properties

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="PriceLevel"/> class.
    /// </summary>
    public PriceLevel(PriceLevelType levelType, byte tickSize)
    {
        // DateTime.Now is local time, so the Timestamp setter converts it to UTC.
        ID = Guid.NewGuid();
        TickSize = tickSize;
        Type = levelType;
        Timestamp = DateTime.Now;
        SymbolName = string.Empty;

        // Every type starts from the shared default thickness.
        ThickInternal = PriceLevelsStorage.DefaultThick;

        switch (levelType)
        {
            // Both alert kinds share the default color and repeat flag. Dash style goes through
            // GetDefaultDashStyle, so a ServerAlert can differ from a Signal.
            case PriceLevelType.Signal:
            case PriceLevelType.ServerAlert:
                ColorInternal = PriceLevelsStorage.DefaultSignalColor;
                IsRepeatableInternal = PriceLevelsStorage.DefaultIsRepeatable;
                DashStyleInternal = GetDefaultDashStyle(levelType);
                break;
            case PriceLevelType.Simple:
            // IsRepeatableInternal is left false for simple and unknown types.
            default:
                ColorInternal = PriceLevelsStorage.DefaultSimpleColor;
                DashStyleInternal = PriceLevelsStorage.DefaultDashStyle;
                break;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PriceLevel"/> class.
    /// </summary>
    public PriceLevel(
        Guid id,
        string symbolName,
        ExchangeType exchange,
        SymbolType symbolType,
        PriceLevelType levelType,
        DateTime timestamp,
        decimal price,
        Color color,
        int thick,
        bool isRepeatable,
        bool isActivated,
        byte tickSize,
        DashStyle dashStyle)
    {
        ID = id;
        SymbolName = symbolName;
        ExchangeType = exchange;
        SymbolType = symbolType;
        // Regular is stored as Simple.
        Type = levelType == PriceLevelType.Regular ? PriceLevelType.Simple : levelType;
        Timestamp = timestamp;
        TickSize = tickSize;
        // Set after TickSize so the long price is computed with the given tick size.
        Price = price;

        ColorInternal = color;
        ThickInternal = thick;
        IsRepeatableInternal = isRepeatable;
        IsActivated = isActivated;
        DashStyleInternal = dashStyle;
    }

    #endregion Constructors

    #region Public methods

    /// <summary>
    /// Goes through the public setters, so a Signal level also updates the stored defaults and the
    /// thickness is clamped.
    /// </summary>
    public void Update(Color color, DashStyle style, int thick)
    {
        Color = color;
        DashStyle = style;
        Thick = thick;
    }

    /// <summary>
    /// Writes only the backing value. It raises no PropertyChanged, updates no default and leaves
    /// IsActivated untouched.
    /// </summary>
    public void SilentDisableRepeat()
    {
        IsRepeatableInternal = false;
    }

    public void Map(PriceLevel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // True when the level is the same instrument, the same type or both alert kinds, at the
        // same price with the same repeat flag, and is not going from activated to not activated.
        // It is used only when the source carries no activation time.
        var shouldPreserveLastActivationTime =
            string.Equals(SymbolName, source.SymbolName, StringComparison.Ordinal) &&
            ExchangeType == source.ExchangeType &&
            SymbolType == source.SymbolType &&
            (Type == source.Type ||
             (Type is PriceLevelType.Signal or PriceLevelType.ServerAlert) &&
             (source.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert)) &&
            Price == source.Price &&
            IsRepeatable == source.IsRepeatable &&
            (!IsActivated || source.IsActivated);
        var preservedLastActivatedTime = LastActivatedTime;

        // Priority: the source's remembered simple color, then this level's Color if it is
        // currently Simple, then this level's own remembered color.
        var sourceColorForPrevityType =
            source
                ._lastSimpleColor ?? (Type == PriceLevelType.Simple ? Color : _lastSimpleColor);

        _lastSimpleColor =
            sourceColorForPrevityType;

        SymbolName = source.SymbolName;
        ExchangeType = source.ExchangeType;
        SymbolType = source.SymbolType;
        Type = source.Type;
        Timestamp = source.Timestamp;
        Source = source.Source;
        TimePoint = source.TimePoint;
        TimeFrame = source.TimeFrame;
        // Map can set this flag to true but never clears it, and an existing SourceId is kept.
        HasCloudDrawingType |= source.HasCloudDrawingType;
        SourceId ??= source.SourceId;

        // Runs before Price, so the old price is rescaled first and the new one is converted with
        // the source tick size. If the prices are equal, the Price setter returns early and no
        // PriceChanged is raised.
        UpdateTickSize(source.TickSize);

        Price = source.Price;

        // Style is copied into the backing properties with manual notifications, so mapping never
        // writes the storage defaults.
        if (ColorInternal != source.Color)
        {
            ColorInternal = source.Color;
            RaisePropertyChanged(nameof(Color));
        }

        if (ThickInternal != source.Thick)
        {
            ThickInternal = source.Thick;
            RaisePropertyChanged(nameof(Thick));
        }

        if (DashStyleInternal != source.DashStyle)
        {
            DashStyleInternal = source.DashStyle;
            RaisePropertyChanged(nameof(DashStyle));
        }

        if (IsRepeatableInternal != source.IsRepeatable)
        {
            IsRepeatableInternal = source.IsRepeatable;
            RaisePropertyChanged(nameof(IsRepeatable));
        }

        IsActivated = source.IsActivated;
        // A default source time with a matching level keeps this level's own activation time, so
        // its 60-second cooldown survives the remap.
        LastActivatedTime = shouldPreserveLastActivationTime &&
                            source.LastActivatedTime == default
            ? preservedLastActivatedTime
            : source.LastActivatedTime;

        Timestamp = source.Timestamp;
    }

    internal void UpdateTickSize(byte tickSize)
    {
        TickSize = tickSize;
        _priceLong = Symbol.GetLong(_price, tickSize);
    }

    /// <summary>
    /// Returns false for non-alert types, for a non-repeatable level already activated, and within
    /// 60 seconds of the last activation. With last activation at t, a call at t+59s fails and a
    /// call at t+60s fires. A default LastActivatedTime passes on the first call.
    /// </summary>
    internal bool TryActivate(DateTime utcNow)
    {
        if (Type != PriceLevelType.Signal && Type != PriceLevelType.ServerAlert ||
            !IsRepeatable && IsActivated ||
            LastActivatedTime.AddSeconds(60) > utcNow)
        {
            return false;
        }

        LastActivatedTime = utcNow;
        Timestamp = utcNow;
        IsActivated = true;
        return true;
    }

    /// <summary>
    /// All three prices must be positive. A level at 100 is crossed by 99→100 and by 101→100, but
    /// not by 100→101, because the move starts on the level.
    /// </summary>
    internal bool CrossesPrice(long previousPrice, long currentPrice)
    {
        return previousPrice > 0 &&
               currentPrice > 0 &&
               PriceLong > 0 &&
               ((previousPrice < PriceLong && currentPrice >= PriceLong) ||
                (previousPrice > PriceLong && currentPrice <= PriceLong));
    }

    internal PriceLevel WithType(PriceLevelType type)
    {
        // True only when the type actually changes. It then drives the color, dash, activation and
        // activation-time choices below.
        var isSourceDerivedColor = type != Type;
        var sourceColorForPrevityType =
            Type == PriceLevelType.Simple ? Color : _lastSimpleColor;
        // Signal settings survive when the type is unchanged or when moving between Signal and
        // ServerAlert.
        var keepsSignalSettings =
            !isSourceDerivedColor ||
            (Type is PriceLevelType.Signal or PriceLevelType.ServerAlert) &&
            (type is PriceLevelType.Signal or PriceLevelType.ServerAlert);
        // Moving to Simple restores the remembered simple color or the default. Moving to an alert
        // kind takes the default signal color, and any other type keeps the current color.
        var mutableColor =
            isSourceDerivedColor
                ? type switch
                {
                    PriceLevelType.Simple => sourceColorForPrevityType ?? PriceLevelsStorage.DefaultSimpleColor,
                    PriceLevelType.Signal or PriceLevelType.ServerAlert =>
                        PriceLevelsStorage.DefaultSignalColor,
                    _ => Color
                }
                : Color;
        // The current dash is kept when the type is unchanged, or within the alert kinds when it
        // differs from the old type's default. With a Dash signal default, a Signal on Dash
        // becomes a ServerAlert on Dot.
        var mutableDashStyle =
            !isSourceDerivedColor || keepsSignalSettings && DashStyle != GetDefaultDashStyle(Type)
                ? DashStyle
                : GetDefaultDashStyle(type);
        var mutableIsRepeatable =
            keepsSignalSettings &&
            IsRepeatable;
        // Any type change clears activation.
        var mutableIsActivated = !isSourceDerivedColor && IsActivated;

        // The new instance keeps the same ID, and its Timestamp is taken from the current UTC
        // time.
        var copy = new PriceLevel(
            ID,
            SymbolName,
            ExchangeType,
            SymbolType,
            type,
            DateTime.UtcNow,
            Price,
            mutableColor,
            Thick,
            mutableIsRepeatable,
            mutableIsActivated,
            TickSize,
            mutableDashStyle)
        {
            _lastSimpleColor =
                sourceColorForPrevityType,
            Source = Source,
            TimePoint = TimePoint,
            TimeFrame = TimeFrame,
            HasCloudDrawingType = HasCloudDrawingType
        };
        // A type change resets the activation time, which restarts the cooldown in TryActivate.
        copy.LastActivatedTime = isSourceDerivedColor ? default : LastActivatedTime;

        return copy;
    }

    #endregion Public methods

    /// <summary>
    /// When the signal default is Dash, a ServerAlert uses Dot instead. Simple levels use the
    /// simple default, and any other type is Solid.
    /// </summary>
    private static DashStyle GetDefaultDashStyle(PriceLevelType levelType)
    {
        return levelType switch
        {
            PriceLevelType.ServerAlert when PriceLevelsStorage.DefaultSignalDashStyle == DashStyle.Dash =>
                DashStyle.Dot,
            PriceLevelType.ServerAlert or PriceLevelType.Signal => PriceLevelsStorage.DefaultSignalDashStyle,
            PriceLevelType.Simple => PriceLevelsStorage.DefaultDashStyle,
            _ => DashStyle.Solid
        };
    }

    /// <summary>
    /// Carries long prices, not decimals.
    /// </summary>
    private void OnPriceChanged(long oldPrice, long newPrice)
    {
        PriceChanged?.Invoke(this, new PriceChangedEventArgs(oldPrice, newPrice));
    }
}
