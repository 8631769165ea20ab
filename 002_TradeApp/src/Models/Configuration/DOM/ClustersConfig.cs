/*
 * Holds the display settings of one cluster type in a DOM view: full-scale volume in lots and in
 * USD, thresholds for marking and showing values, and delta colorizing. Each decimal setting keeps
 * a long twin scaled by Symbol.GetLong with the symbol's tick or step precision, so
 * UpdateLongValue has to run once those precisions are known; before that the scaling uses
 * precision zero. The SetLocally flags mark values the user overrode, and ApplyGlobalSettings
 * leaves those alone. UpdateLotsAndUSDValues then derives the lots figure from the USD figure, or
 * the reverse, using the best ask.
 */
namespace TradeApp.Models.Configuration.DOM;

using System;
using Newtonsoft.Json;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.TradingSystem;

internal sealed class ClustersConfig
{
    internal static readonly decimal DefaultFullScaleVolume = 0;
    internal static readonly decimal DefaultMarkValuesFrom = 0;
    internal static readonly decimal DefaultShowValuesFrom = 0;
    internal const bool DefaultIsDeltaColorizing = true;
    internal const bool DefaultIsClustersGradientEnabled = true;

    private decimal _fullScaleVolume;
    private decimal _fullScaleVolumeInUsd;
    private decimal _markValuesFrom;
    private decimal _showValuesFrom;
    private byte _tickSize;
    private byte _stepSize;
    private long _fullScaleVolumeLong;
    private long _fullScaleVolumeInUsdLong;
    private bool _isDeltaColorizing;
    private bool _isFullScaleVolumeSetLocally;
    private bool _isFullScaleVolumeInUsdSetLocally;
    private bool _isDeltaColorizingSetLocally;
    /// <summary>
    /// Backing delegate for OnGlobalSettingsChanged. Only the full-scale, colorizing and SetLocally
    /// setters raise it; the two threshold setters do not.
    /// </summary>
    private EventHandler? _onClustersParametersChanged;
    private readonly ClustersType _type;
    private long _markValuesFromLong;
    private long _showValuesFromLong;

    /// <summary>
    /// Assigns through the property setters. The zero values equal the field defaults, so those
    /// setters return early and their long twins stay 0. IsDeltaColorizing changes from false to
    /// true, but no handler can be attached yet.
    /// </summary>
    [JsonConstructor]
    public ClustersConfig(ClustersType type)
    {
        _type = type;
        FullScaleVolume = decimal.Zero;
        MarkValuesFrom = decimal.Zero;
        ShowValuesFrom = decimal.Zero;
        IsDeltaColorizing = DefaultIsDeltaColorizing;
    }

    public event EventHandler? OnGlobalSettingsChanged
    {
        add => _onClustersParametersChanged += value;
        remove => _onClustersParametersChanged -= value;
    }

    public ClustersType Type => _type;

    public decimal FullScaleVolume
    {
        get => _fullScaleVolume;
        set
        {
            if (_fullScaleVolume == value)
            {
                return;
            }

            _fullScaleVolume = value;
            // Volume is scaled with the step-size precision. A negative result is stored as 0, so
            // the long twin never goes below zero after this setter.
            _fullScaleVolumeLong = Symbol.GetLong(value, _stepSize);

            if (_fullScaleVolumeLong < 0)
            {
                _fullScaleVolumeLong = 0;
            }

            _onClustersParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal FullScaleVolumeInUSD
    {
        get => _fullScaleVolumeInUsd;
        set
        {
            if (_fullScaleVolumeInUsd == value)
            {
                return;
            }

            _fullScaleVolumeInUsd = value;
            // A USD amount is volume times price, so it is scaled with both precisions added: step
            // 2 plus tick 3 gives 5. The cast is needed because adding two bytes yields an int.
            _fullScaleVolumeInUsdLong = Symbol.GetLong(value, (byte)(_stepSize + _tickSize));

            if (_fullScaleVolumeInUsdLong < 0)
            {
                _fullScaleVolumeInUsdLong = 0;
            }

            _onClustersParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long FullScaleVolumeLong
    {
        // Clamped again here because UpdateLongValue writes through the private setter without the
        // setter's zero check.
        get => _fullScaleVolumeLong >= 0 ? _fullScaleVolumeLong : 0;
        private set => _fullScaleVolumeLong = value;
    }

    public long FullScaleVolumeInUsdLong
    {
        get => _fullScaleVolumeInUsdLong >= 0 ? _fullScaleVolumeInUsdLong : 0;
        private set => _fullScaleVolumeInUsdLong = value;
    }

    public bool IsFullScaleVolumeSetLocally
    {
        get => _isFullScaleVolumeSetLocally;
        set
        {
            if (_isFullScaleVolumeSetLocally == value)
            {
                return;
            }

            _isFullScaleVolumeSetLocally = value;
            _onClustersParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsFullScaleVolumeInUSDSetLocally
    {
        get => _isFullScaleVolumeInUsdSetLocally;
        set
        {
            if (_isFullScaleVolumeInUsdSetLocally == value)
            {
                return;
            }

            _isFullScaleVolumeInUsdSetLocally = value;
            _onClustersParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public decimal MarkValuesFrom
    {
        get => _markValuesFrom;
        set
        {
            if (_markValuesFrom == value)
            {
                return;
            }

            _markValuesFrom = value;
            // Thresholds use different precisions: the mark threshold uses tick size and the show
            // threshold uses step size. Neither is clamped, and neither raises the change event.
            _markValuesFromLong = Symbol.GetLong(value, _tickSize);
        }
    }

    public long MarkValuesFromLong
    {
        get => _markValuesFromLong;
        private set => _markValuesFromLong = value;
    }

    public decimal ShowValuesFrom
    {
        get => _showValuesFrom;
        set
        {
            if (_showValuesFrom == value)
            {
                return;
            }

            _showValuesFrom = value;
            _showValuesFromLong = Symbol.GetLong(value, _stepSize);
        }
    }

    public long ShowValuesFromLong
    {
        get => _showValuesFromLong;
        private set => _showValuesFromLong = value;
    }

    public bool IsDeltaColorizing
    {
        get => _isDeltaColorizing;
        set
        {
            if (_isDeltaColorizing == value)
            {
                return;
            }

            _isDeltaColorizing = value;
            _onClustersParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsDeltaColorizingSetLocally
    {
        get => _isDeltaColorizingSetLocally;
        set
        {
            if (_isDeltaColorizingSetLocally == value)
            {
                return;
            }

            _isDeltaColorizingSetLocally = value;
            _onClustersParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Call this whenever the symbol's precisions change. It rescales all four long twins from the
    /// stored decimals without raising the event, because the decimal values themselves do not
    /// change.
    /// </summary>
    public void UpdateLongValue(byte tickSize, byte stepSize)
    {
        _tickSize = tickSize;
        _stepSize = stepSize;

        FullScaleVolumeLong = Symbol.GetLong(_fullScaleVolume, _stepSize);
        MarkValuesFromLong = Symbol.GetLong(_markValuesFrom, _tickSize);
        ShowValuesFromLong = Symbol.GetLong(_showValuesFrom, _stepSize);
        FullScaleVolumeInUsdLong = Symbol.GetLong(_fullScaleVolumeInUsd, (byte)(_stepSize + _tickSize));
    }

    internal ClustersConfig Clone()
    {
        // The object initializer runs in order, so the sizes are copied before the decimal setters
        // run. The clone's long twins are therefore computed with the same precisions as the
        // source; moving the sizes lower would scale them with zero.
        return new ClustersConfig(Type)
        {
            _tickSize = _tickSize,
            _stepSize = _stepSize,

            FullScaleVolume = FullScaleVolume,
            FullScaleVolumeInUSD = FullScaleVolumeInUSD,
            MarkValuesFrom = MarkValuesFrom,
            ShowValuesFrom = ShowValuesFrom,

            IsDeltaColorizing = IsDeltaColorizing,

            IsFullScaleVolumeSetLocally = IsFullScaleVolumeSetLocally,
            IsFullScaleVolumeInUSDSetLocally = IsFullScaleVolumeInUSDSetLocally,
            IsDeltaColorizingSetLocally = IsDeltaColorizingSetLocally
        };
    }

    /// <summary>
    /// The product type decides which override flag is checked. Crypto checks the lots override,
    /// other products check the USD override; the unflagged side is recomputed from the other.
    /// </summary>
    internal void UpdateLotsAndUSDValues(Symbol symbol)
    {
        if (ProductContext.Current.IsCrypto)
        {
            CalcUSDSetByBase(symbol);

            return;
        }

        CalcBaseSetByUSD(symbol);
    }

    internal bool IsLocalChanged()
    {
        return IsFullScaleVolumeSetLocally
        || IsFullScaleVolumeInUSDSetLocally
        || IsDeltaColorizingSetLocally;
    }

    internal void ResetLocalSetupState()
    {
        // A chained assignment clears both full-scale flags. Each cleared flag raises the event
        // once if it was set.
        IsFullScaleVolumeSetLocally =
        IsFullScaleVolumeInUSDSetLocally = false;

        IsDeltaColorizingSetLocally = false;
    }

    /// <summary>
    /// Colorizing follows the global value unless it was overridden. The full-scale value is
    /// replaced only when neither the lots nor the USD value was overridden.
    /// </summary>
    internal void ApplyGlobalSettings(
        App.BaseDOMExchangeConfig globalSettings,
        App.BaseDOMExchangeBySymbolTypeConfig configBySymbolType)
    {
        if (!IsDeltaColorizingSetLocally)
        {
            IsDeltaColorizing = globalSettings.IsDeltaColorizing;
        }

        if (IsFullScaleVolumeSetLocally == false
        && IsFullScaleVolumeInUSDSetLocally == false)
        {
            // An unlisted cluster type gets zero.
            var fullScaleVolume = Type switch
            {
                ClustersType.ByVolume => configBySymbolType.EffectiveFullScaleVolumeByVolume,
                ClustersType.ByDelta => configBySymbolType.EffectiveFullScaleVolumeByDelta,
                ClustersType.ByBidAsk => configBySymbolType.EffectiveFullScaleVolumeByBidAsk,
                _ => decimal.Zero,
            };

            // Exactly one side receives the configured value and the other is zeroed.
            // UpdateLotsAndUSDValues can then fill in the zeroed side.
            if (configBySymbolType.ValuesInLots)
            {
                FullScaleVolume = fullScaleVolume;
                FullScaleVolumeInUSD = decimal.Zero;
            }
            else
            {
                FullScaleVolume = decimal.Zero;
                FullScaleVolumeInUSD = fullScaleVolume;
            }
        }
    }

    /// <summary>
    /// Joins the first three arguments as ClustersConfig.a.b.c. Fewer than three arguments throw
    /// IndexOutOfRangeException.
    /// </summary>
    private string Key(params object[] properties) =>
        $"ClustersConfig.{properties[0]}.{properties[1]}.{properties[2]}";

    private void CalcBaseSetByUSD(Symbol symbol)
    {
        if (IsFullScaleVolumeInUSDSetLocally)
        {
            // Rounds up to whole lots: 2.3 lots becomes 3.
            FullScaleVolume = Math.Ceiling(symbol.GetLotsFromUSD(FullScaleVolumeInUSD));
            return;
        }

        // A zero volume short-circuits to zero without reading the best ask. For example, 3 lots
        // at a real price of 101.5 gives 304.5, which rounds up to 305.
        FullScaleVolumeInUSD = FullScaleVolume == decimal.Zero ? decimal.Zero : Math.Ceiling(
            FullScaleVolume * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
    }

    private void CalcUSDSetByBase(Symbol symbol)
    {
        if (IsFullScaleVolumeSetLocally)
        {
            FullScaleVolumeInUSD = FullScaleVolume == decimal.Zero ? decimal.Zero : Math.Ceiling(
                FullScaleVolume * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
            return;
        }

        // The USD value has not been overridden here, so the lots value is recomputed from it and
        // rounded up the same way.
        FullScaleVolume = Math.Ceiling(symbol.GetLotsFromUSD(FullScaleVolumeInUSD));
    }
}
