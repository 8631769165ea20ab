/*
 * Holds one order-book view's general settings: full-scale and two big-volume thresholds in both
 * lots and dollars, display toggles, accuracy and iceberg parameters. Most settings have a local
 * flag, and every effective change is reported through OnGlobalSettingsChanged. Lot and dollar
 * volumes are mirrored into scaled long and Int128 values using the precisions stored by
 * UpdateLongValue, so that call must come before the scaled values are trusted.
 * ApplyGlobalSettings copies global values into each unflagged setting, UpdateLotsAndUSDValues
 * derives lots from dollars or the reverse from the best ask, and ResetLocalSetupState clears the
 * flags so the next apply takes global values again.
 */
using System;
using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using Newtonsoft.Json;

namespace TradeApp.Models.Configuration.DOM;

internal sealed class GeneralConfig
{
    /// <summary>
    /// Defaults for use by other code; of this group, the constructor applies only
    /// DefaultShowMarkPriceDelta.
    /// </summary>
    internal static readonly decimal DefaultFullScaleVolume = 0m;
    internal static readonly decimal DefaultBigVolume1 = 0m;
    internal static readonly decimal DefaultBigVolume2 = 0m;

    internal const bool DefaultMinimizeVolume = false;
    internal const byte DefaultAccuracy = 2;
    internal const bool DefaultShowMarkPriceDelta = true;

    /// <summary>
    /// Precision argument passed to Symbol.GetLong for lot values; it stays 0 on a new instance
    /// until UpdateLongValue stores the symbol's step size, and Clone copies it.
    /// </summary>
    private byte _stepSize;
    /// <summary>
    /// Precision for dollar values, equal to step size plus tick size as set in UpdateLongValue.
    /// </summary>
    private byte _dollarsAccuracy;

    /// <summary>
    /// System.Text.Json uses this parameterless constructor, so deserialized instances start with
    /// ShowMarkPriceDelta and AutoPopulateVolumes true before stored values are applied; no handler
    /// can be attached yet, so these assignments raise nothing.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public GeneralConfig()
    {
        ShowMarkPriceDelta = DefaultShowMarkPriceDelta;
        AutoPopulateVolumes = true;
    }

    /// <summary>
    /// Raises when config is changed, config saver must subscribe and update config file.
    /// This is sender and args are not used
    /// </summary>
    public event EventHandler? OnGlobalSettingsChanged;

    #region FULL SCALE
    private decimal _fullScaleVolume;

    public decimal FullScaleVolume
    {
        get
        {
            // A negative stored value is turned into 1 on read and written straight to the field;
            // that write skips the setter, so no event is raised and FullScaleVolumeLong is left
            // as the setter or UpdateLongValue last computed it.
            if (_fullScaleVolume < 0)
                _fullScaleVolume = 1m;

            return _fullScaleVolume;
        }
        set
        {
            // Assigning the current value returns early, so re-applying unchanged globals neither
            // recomputes the scaled form nor raises the event; the same guard sits in every
            // notifying setter below.
            if (_fullScaleVolume == value)
                return;

            _fullScaleVolume = value;

            // Uses whatever _stepSize holds at this moment, which is 0 until UpdateLongValue has
            // run.
            FullScaleVolumeLong = Symbol.GetLong(value, _stepSize); //Updated in UpdateLongValue()

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Scaled lot form of FullScaleVolume, written only by its setter and UpdateLongValue.
    /// </summary>
    public long FullScaleVolumeLong { get; private set; }

    private decimal _fullScaleVolumeInUSD;
    public decimal FullScaleVolumeInUSD
    {
        get
        {
            // Same negative-to-1 substitution as FullScaleVolume, also without recomputing the
            // scaled forms.
            if (_fullScaleVolumeInUSD < 0)
                _fullScaleVolumeInUSD = 1m;

            return _fullScaleVolumeInUSD;
        }
        set
        {
            if (_fullScaleVolumeInUSD == value)
                return;

            _fullScaleVolumeInUSD = value;

            // Both scaled dollar forms are rebuilt together from the same value and precision, so
            // the long and Int128 copies always match the last assignment.
            FullScaleVolumeInUSDLong = Symbol.GetLong(value, _dollarsAccuracy); //Updated in UpdateLongValue()
            FullScaleVolumeInUSD128 = Symbol.GetInt128(value, _dollarsAccuracy); //Updated in UpdateLongValue()

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Long form of the dollar full-scale value; the Int128 counterpart is FullScaleVolumeInUSD128
    /// further down.
    /// </summary>
    public long FullScaleVolumeInUSDLong { get; private set; }

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsFullScaleVolumeSetLocally
    {
        get;
        set
        {
            // field refers to this property's own backing storage; the compare, store and notify
            // steps match the decimal setters above.
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The non-crypto conversion path checks this flag to decide that dollars drive lots; in
    /// ApplyGlobalSettings either full-scale flag keeps both full-scale values.
    /// </summary>
    public bool IsFullScaleVolumeInUSDSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion FULL SCALE

    #region BIG VOLUME 1    
    private decimal _bigVolume1;
    /// <summary>
    /// Unlike the full-scale getters, no clamp is applied here, so negative values are returned as
    /// stored.
    /// </summary>
    public decimal BigVolume1
    {
        get { return _bigVolume1; }
        set
        {
            if (_bigVolume1 == value)
                return;

            _bigVolume1 = value;

            BigVolume1Long = Symbol.GetLong(value, _stepSize); //Updated in UpdateLongValue()

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private decimal? _bigVolume1Multiplier;
    /// <summary>
    /// Nullable, so null is a value of its own: null compared with null counts as unchanged, while
    /// switching between null and a number raises the event. It has no scaled form.
    /// </summary>
    public decimal? BigVolume1Multiplier
    {
        get { return _bigVolume1Multiplier; }
        set
        {
            if (_bigVolume1Multiplier == value)
                return;

            _bigVolume1Multiplier = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Scaled lot form of BigVolume1, written only by its setter and UpdateLongValue.
    /// </summary>
    public long BigVolume1Long
    {
        get;
        private set;
    }

    private decimal _bigVolume1InUSD;
    public decimal BigVolume1InUSD
    {
        get { return _bigVolume1InUSD; }
        set
        {
            if (_bigVolume1InUSD == value)
                return;

            _bigVolume1InUSD = value;

            BigVolume1InUSDLong = Symbol.GetLong(value, _dollarsAccuracy); //Updated in UpdateLongValue()
            BigVolume1InUSD128 = Symbol.GetInt128(value, _dollarsAccuracy); //Updated in UpdateLongValue()

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long BigVolume1InUSDLong { get; private set; }

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsBigVolume1SetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    		
    /// <summary>
    /// Decides the conversion direction for big volume 1 on non-crypto products; on crypto
    /// IsBigVolume1SetLocally decides instead.
    /// </summary>
    public bool IsBigVolume1InUSDSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion BIG VOLUME 1

    #region BIG VOLUME 2
    private decimal _bigVolume2;
    /// <summary>
    /// Behaves like BigVolume1: no clamp, scaled with _stepSize, event on change.
    /// </summary>
    public decimal BigVolume2
    {
        get { return _bigVolume2; }
        set
        {
            if (_bigVolume2 == value)
                return;

            _bigVolume2 = value;

            BigVolume2Long = Symbol.GetLong(value, _stepSize); //Updated in UpdateLongValue()

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private decimal? _bigVolume2Multiplier;
    public decimal? BigVolume2Multiplier
    {
        get { return _bigVolume2Multiplier; }
        set
        {
            if (_bigVolume2Multiplier == value)
                return;

            _bigVolume2Multiplier = value;
            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long BigVolume2Long
    {
        get;
        private set;
    }

    private decimal _bigVolume2InUSD;
    public decimal BigVolume2InUSD
    {
        get { return _bigVolume2InUSD; }
        set
        {
            if (_bigVolume2InUSD == value)
                return;

            _bigVolume2InUSD = value;

            BigVolume2InUSDLong = Symbol.GetLong(value, _dollarsAccuracy); //Updated in UpdateLongValue()
            BigVolume2InUSD128 = Symbol.GetInt128(value, _dollarsAccuracy); //Updated in UpdateLongValue()

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public long BigVolume2InUSDLong { get; private set; }

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsBigVolume2SetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    		
    public bool IsBigVolume2InUSDSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion BIG VOLUME 2

    /// <summary>
    /// Raw stored toggle; ApplyGlobalSettings overwrites it from the program-wide DOM config,
    /// together with OrdersInDollars, whenever IsVolumeInDollarsSetLocally is false.
    /// </summary>
    public bool VolumeInDollars
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Effective value: crypto respects the Dollars/Contracts toggle,
    /// non-crypto is always in contracts. Use this in DOM pipeline code
    /// so volume types line up with the current product.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [JsonIgnore]
    public bool EffectiveVolumeInDollars => ProductContext.IsInitialized && !ProductContext.Current.IsCrypto
        ? false
        : VolumeInDollars;

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsVolumeInDollarsSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Has no local flag of its own; it is protected from global overwrite only through
    /// IsVolumeInDollarsSetLocally.
    /// </summary>
    public bool OrdersInDollars
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Taken from the globalSettings argument of ApplyGlobalSettings, not from the program-wide
    /// config.
    /// </summary>
    public bool MinimizeVolume
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsMinimizeVolumeSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Used by GetAccuracy only when values are not shown in dollars.
    /// </summary>
    public byte Accuracy
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsAccuracySetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Starts true through the constructor and is later taken from the program-wide DOM config
    /// unless flagged local.
    /// </summary>
    public bool ShowMarkPriceDelta
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// <para><see cref="true"/> - Local
    /// <see cref="false"/> - Global</para>
    /// </summary>
    public bool IsShowMarkPriceDeltaSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsAutoPopulateVolumesSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Starts true through the constructor. Because ApplyGlobalSettings updates it before the
    /// volume blocks, a global change takes effect on the thresholds in the same call.
    /// </summary>
    public bool AutoPopulateVolumes
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// ApplyGlobalSettings has no global source for the iceberg values and sets them from literals
    /// whenever their flags are clear.
    /// </summary>
    public bool IcebergDetection
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsIcebergDetectionSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Whole number with no scaled form; ApplyGlobalSettings sets it to 100 unless flagged local.
    /// </summary>
    public int IcebergMinVolume
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsIcebergMinVolumeSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int IcebergMultiplier
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsIcebergMultiplierSetLocally
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            OnGlobalSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// From here through ManualIsVolumeByVolumeSetLocally the Manual properties are plain
    /// auto-properties: setting them raises no event, they have no scaled forms, and neither
    /// ApplyGlobalSettings nor ResetLocalSetupState writes them, while Clone copies all 24.
    /// </summary>
    public decimal ManualBigVolume1InUSD
    {
        get;
        set;
    }
    public decimal ManualBigVolume2InUSD
    {
        get;
        set;
    }
    public decimal ManualBigVolume1
    {
        get;
        set;
    }
    public decimal ManualBigVolume2
    {
        get;
        set;
    }
    public decimal ManualFullScaleVolumeInUSD
    {
        get;
        set;
    }
    public decimal ManualFullScaleVolume
    {
        get;
        set;
    }
    public bool ManualIsBigVolume1InUSDSetLocally
    {
        get;
        set;
    }
    public bool ManualIsBigVolume1SetLocally
    {
        get;
        set;
    }
    public bool ManualIsBigVolume2InUSDSetLocally
    {
        get;
        set;
    }
    public bool ManualIsBigVolume2SetLocally
    {
        get;
        set;
    }
    public bool ManualIsFullScaleVolumeInUSDSetLocally
    {
        get;
        set;
    }
    public bool ManualIsFullScaleVolumeSetLocally
    {
        get;
        set;
    }
    public decimal ManualVolumeByBidAsk
    {
        get;
        set;
    }
    public decimal ManualVolumeInUSDByBidAsk
    {
        get;
        set;
    }
    public bool ManualIsVolumeInUSDByBidAskSetLocally
    {
        get;
        set;
    }
    public bool ManualIsVolumeByBidAskSetLocally
    {
        get;
        set;
    }
    public decimal ManualVolumeByDelta
    {
        get;
        set;
    }
    public decimal ManualVolumeInUSDByDelta
    {
        get;
        set;
    }
    public bool ManualIsVolumeInUSDByDeltaSetLocally
    {
        get;
        set;
    }
    public bool ManualIsVolumeByDeltaSetLocally
    {
        get;
        set;
    }
    public decimal ManualVolumeByVolume
    {
        get;
        set;
    }
    public decimal ManualVolumeInUSDByVolume
    {
        get;
        set;
    }
    public bool ManualIsVolumeInUSDByVolumeSetLocally
    {
        get;
        set;
    }
    public bool ManualIsVolumeByVolumeSetLocally
    {
        get;
        set;
    }
    /// <summary>
    /// True when any of the 12 Manual flags is set; this is kept apart from IsLocalChanged, which
    /// never reads the Manual flags.
    /// </summary>
    public bool IsManualSetLocally => ManualIsBigVolume1SetLocally || ManualIsBigVolume2SetLocally || ManualIsFullScaleVolumeSetLocally || ManualIsVolumeByBidAskSetLocally || ManualIsVolumeByDeltaSetLocally || ManualIsVolumeByVolumeSetLocally
        || ManualIsBigVolume1InUSDSetLocally || ManualIsBigVolume2InUSDSetLocally || ManualIsFullScaleVolumeInUSDSetLocally || ManualIsVolumeInUSDByBidAskSetLocally || ManualIsVolumeInUSDByDeltaSetLocally || ManualIsVolumeInUSDByVolumeSetLocally;

    /// <summary>
    /// The three Int128 values are written only by the dollar setters and UpdateLongValue, at the
    /// _dollarsAccuracy precision current at that moment.
    /// </summary>
    internal Int128 BigVolume2InUSD128
    {
        get;
        private set;
    }

    internal Int128 BigVolume1InUSD128
    {
        get;
        private set;
    }

    internal Int128 FullScaleVolumeInUSD128
    {
        get;
        private set;
    }

    /// <summary>
    /// Stores the precisions and then rebuilds all nine scaled values from the backing fields. It
    /// reads the fields directly, so no event is raised and the negative-to-1 getter substitution
    /// is not applied. Call it whenever the symbol's step or tick size becomes known or changes.
    /// </summary>
    public void UpdateLongValue(byte stepSize, byte tickSize)
    {
        _stepSize = stepSize;
        // Dollar values use step plus tick digits; for example stepSize 3 and tickSize 2 give 5.
        // The sum is cast to byte, so a total above 255 wraps around.
        _dollarsAccuracy = (byte)(stepSize + tickSize);

        // Lot values use the step size alone, so with stepSize 3 these three use 3 while the
        // dollar values below use 5.
        FullScaleVolumeLong = Symbol.GetLong(_fullScaleVolume, _stepSize);
        BigVolume1Long = Symbol.GetLong(_bigVolume1, _stepSize);
        BigVolume2Long = Symbol.GetLong(_bigVolume2, _stepSize);

        //Dollars
        FullScaleVolumeInUSDLong = Symbol.GetLong(_fullScaleVolumeInUSD, _dollarsAccuracy);
        FullScaleVolumeInUSD128 = Symbol.GetInt128(_fullScaleVolumeInUSD, _dollarsAccuracy);

        BigVolume1InUSDLong = Symbol.GetLong(_bigVolume1InUSD, _dollarsAccuracy);
        BigVolume1InUSD128 = Symbol.GetInt128(_bigVolume1InUSD, _dollarsAccuracy);

        BigVolume2InUSDLong = Symbol.GetLong(_bigVolume2InUSD, _dollarsAccuracy);
        BigVolume2InUSD128 = Symbol.GetInt128(_bigVolume2InUSD, _dollarsAccuracy);
    }

    /// <summary>
    /// The new instance runs the constructor first, then assigns in listed order through the
    /// setters. The precision fields come first so the setters compute scaled forms with the copied
    /// precisions. Subscribers of OnGlobalSettingsChanged are not carried over, so the copy's
    /// assignments notify nobody.
    /// </summary>
    internal GeneralConfig Clone()
    {
        // The full-scale values are read through their getters, so a negative value in the source
        // arrives in the copy as 1.
        return new GeneralConfig
        {
            //Service fields
            _stepSize = _stepSize,
            _dollarsAccuracy = _dollarsAccuracy,

            FullScaleVolume = FullScaleVolume,
            FullScaleVolumeInUSD = FullScaleVolumeInUSD,

            BigVolume1 = BigVolume1,
            BigVolume1Multiplier = BigVolume1Multiplier,
            BigVolume1InUSD = BigVolume1InUSD,

            BigVolume2 = BigVolume2,
            BigVolume2Multiplier = BigVolume2Multiplier,
            BigVolume2InUSD = BigVolume2InUSD,

            VolumeInDollars = VolumeInDollars,
            OrdersInDollars = OrdersInDollars,
            MinimizeVolume = MinimizeVolume,
            Accuracy = Accuracy,
            ShowMarkPriceDelta = ShowMarkPriceDelta,

            IsFullScaleVolumeSetLocally = IsFullScaleVolumeSetLocally,
            IsBigVolume1SetLocally = IsBigVolume1SetLocally,
            IsBigVolume2SetLocally = IsBigVolume2SetLocally,
            IsFullScaleVolumeInUSDSetLocally = IsFullScaleVolumeInUSDSetLocally,
            IsBigVolume1InUSDSetLocally = IsBigVolume1InUSDSetLocally,
            IsBigVolume2InUSDSetLocally = IsBigVolume2InUSDSetLocally,

            IsAccuracySetLocally = IsAccuracySetLocally,
            IsShowMarkPriceDeltaSetLocally = IsShowMarkPriceDeltaSetLocally,
            IsMinimizeVolumeSetLocally = IsMinimizeVolumeSetLocally,
            IsVolumeInDollarsSetLocally = IsVolumeInDollarsSetLocally,
            IsAutoPopulateVolumesSetLocally = IsAutoPopulateVolumesSetLocally,
            AutoPopulateVolumes = AutoPopulateVolumes,

            ManualBigVolume1InUSD = ManualBigVolume1InUSD,
            ManualBigVolume2InUSD = ManualBigVolume2InUSD,
            ManualFullScaleVolumeInUSD = ManualFullScaleVolumeInUSD,

            ManualBigVolume1 = ManualBigVolume1,
            ManualBigVolume2 = ManualBigVolume2,
            ManualFullScaleVolume = ManualFullScaleVolume,

            ManualIsBigVolume1InUSDSetLocally = ManualIsBigVolume1InUSDSetLocally,
            ManualIsBigVolume1SetLocally = ManualIsBigVolume1SetLocally,
            ManualIsBigVolume2InUSDSetLocally = ManualIsBigVolume2InUSDSetLocally,
            ManualIsBigVolume2SetLocally = ManualIsBigVolume2SetLocally,
            ManualIsFullScaleVolumeInUSDSetLocally = ManualIsFullScaleVolumeInUSDSetLocally,
            ManualIsFullScaleVolumeSetLocally = ManualIsFullScaleVolumeSetLocally,

            ManualVolumeByBidAsk = ManualVolumeByBidAsk,
            ManualVolumeInUSDByBidAsk = ManualVolumeInUSDByBidAsk,
            ManualIsVolumeInUSDByBidAskSetLocally = ManualIsVolumeInUSDByBidAskSetLocally,
            ManualIsVolumeByBidAskSetLocally = ManualIsVolumeByBidAskSetLocally,

            ManualVolumeByDelta = ManualVolumeByDelta,
            ManualVolumeInUSDByDelta = ManualVolumeInUSDByDelta,
            ManualIsVolumeInUSDByDeltaSetLocally = ManualIsVolumeInUSDByDeltaSetLocally,
            ManualIsVolumeByDeltaSetLocally = ManualIsVolumeByDeltaSetLocally,

            ManualVolumeByVolume = ManualVolumeByVolume,
            ManualVolumeInUSDByVolume = ManualVolumeInUSDByVolume,
            ManualIsVolumeInUSDByVolumeSetLocally = ManualIsVolumeInUSDByVolumeSetLocally,
            ManualIsVolumeByVolumeSetLocally = ManualIsVolumeByVolumeSetLocally,

            IcebergDetection = IcebergDetection,
            IsIcebergDetectionSetLocally = IsIcebergDetectionSetLocally,
            IcebergMinVolume = IcebergMinVolume,
            IcebergMultiplier = IcebergMultiplier,
            IsIcebergMinVolumeSetLocally = IsIcebergMinVolumeSetLocally,
            IsIcebergMultiplierSetLocally = IsIcebergMultiplierSetLocally
        };
    }

    /// <summary>
    /// Lots and dollars are derived in opposite directions for the two product kinds. The setters
    /// rescale with the current precisions, so UpdateLongValue should already have run for this
    /// symbol.
    /// </summary>
    internal void UpdateLotsAndUSDValues(Symbol symbol)
    {
        if (ProductContext.Current.IsCrypto)
            UpdateCryptoValues(symbol);
        else
            UpdateNonCryptoValues(symbol);
    }

    /// <summary>
    /// Checks the same 14 flags that ResetLocalSetupState clears, so it returns false right after a
    /// reset. OrdersInDollars and the Manual flags play no part here.
    /// </summary>
    internal bool IsLocalChanged() => IsFullScaleVolumeSetLocally || IsFullScaleVolumeInUSDSetLocally ||
        IsBigVolume1SetLocally || IsBigVolume1InUSDSetLocally ||
        IsBigVolume2SetLocally || IsBigVolume2InUSDSetLocally || IsVolumeInDollarsSetLocally ||
        IsMinimizeVolumeSetLocally || IsAccuracySetLocally || IsShowMarkPriceDeltaSetLocally || IsAutoPopulateVolumesSetLocally
        || IsIcebergDetectionSetLocally || IsIcebergMinVolumeSetLocally || IsIcebergMultiplierSetLocally;

    /// <summary>
    /// Each flag goes through its setter, so every flag that changes raises its own event, giving
    /// up to 14 notifications in one call. The chained assignments run from right to left.
    /// </summary>
    internal void ResetLocalSetupState()
    {
        IsFullScaleVolumeSetLocally = IsFullScaleVolumeInUSDSetLocally = false;
        IsBigVolume1SetLocally = IsBigVolume1InUSDSetLocally = IsBigVolume2SetLocally =
            IsBigVolume2InUSDSetLocally = false;
        IsAccuracySetLocally = false;
        IsShowMarkPriceDeltaSetLocally = false;
        IsVolumeInDollarsSetLocally = false;
        IsMinimizeVolumeSetLocally = false;
        IsAutoPopulateVolumesSetLocally = false;
        IsIcebergDetectionSetLocally = false;
        IsIcebergMinVolumeSetLocally = false;
        IsIcebergMultiplierSetLocally = false;
    }

    /// <summary>
    /// Each value is taken from global settings only while its local flag is false, so local
    /// overrides survive. Full-scale and big volumes stay untouched while auto-populate is on (they
    /// are its own) or if either the lots flag or the USD flag is set. Otherwise only one unit gets the global value and the other is zeroed,
    /// based on ValuesInLots.
    /// </summary>
    internal void ApplyGlobalSettings(BaseDOMExchangeConfig globalSettings, BaseDOMExchangeBySymbolTypeConfig configBySymbolType)
    {
        // One local flag guards both toggles, and both come from the program-wide DOM config
        // rather than from the arguments.
        if (!IsVolumeInDollarsSetLocally)
        {
            VolumeInDollars = ProgramCore.ConfigManager.DOM.VolumeInDollars; // Crypto priority toggle
            OrdersInDollars = ProgramCore.ConfigManager.DOM.OrdersInDollars; // Non-Crypto priority toggle
        }

        // MinimizeVolume and Accuracy come from the globalSettings argument, unlike the toggles
        // above and below, which read ProgramCore.ConfigManager.DOM.
        if (!IsMinimizeVolumeSetLocally)
            MinimizeVolume = globalSettings.MinimizeVolume;

        if (!IsAccuracySetLocally)
            Accuracy = globalSettings.Accuracy;

        if (!IsShowMarkPriceDeltaSetLocally)
            ShowMarkPriceDelta = ProgramCore.ConfigManager.DOM.ShowMarkPriceDelta;

        // Must run before the volume blocks, which test the value it may just have changed.
        if (!IsAutoPopulateVolumesSetLocally)
            AutoPopulateVolumes = ProgramCore.ConfigManager.DOM.AutoPopulateVolumes;

        // Example: auto-populate off, neither full-scale flag set, ValuesInLots true and
        // EffectiveFullScaleVolume 50 give FullScaleVolume 50 and FullScaleVolumeInUSD 0, each
        // raising the event if it changed.
        if (!AutoPopulateVolumes && !IsFullScaleVolumeSetLocally &&
            !IsFullScaleVolumeInUSDSetLocally)
        {
            if (configBySymbolType.ValuesInLots)
            {
                FullScaleVolume = configBySymbolType.EffectiveFullScaleVolume;
                FullScaleVolumeInUSD = 0m;
            }
            else
            {
                FullScaleVolume = 0m;
                FullScaleVolumeInUSD = configBySymbolType.EffectiveFullScaleVolume;
            }
        }

        if (!AutoPopulateVolumes && !IsBigVolume1SetLocally && !IsBigVolume1InUSDSetLocally)
        {
            // The multiplier is refreshed only inside this block, so a local flag on either big
            // volume 1 value, or auto-populate, also keeps the multiplier as it is.
            BigVolume1Multiplier = globalSettings.BigVolume1Multiplier;

            if (configBySymbolType.ValuesInLots)
            {
                BigVolume1 = configBySymbolType.EffectiveBigVolume1;
                BigVolume1InUSD = 0m;
            }
            else
            {
                BigVolume1 = 0m;
                BigVolume1InUSD = configBySymbolType.EffectiveBigVolume1;
            }
        }

        // Same rules as big volume 1, with BigVolume2Multiplier refreshed only when the block
        // runs.
        if (!AutoPopulateVolumes && !IsBigVolume2SetLocally && !IsBigVolume2InUSDSetLocally)
        {
            BigVolume2Multiplier = globalSettings.BigVolume2Multiplier;

            if (configBySymbolType.ValuesInLots)
            {
                BigVolume2 = configBySymbolType.EffectiveBigVolume2;
                BigVolume2InUSD = 0m;
            }
            else
            {
                BigVolume2 = 0m;
                BigVolume2InUSD = configBySymbolType.EffectiveBigVolume2;
            }
        }

        // Unflagged iceberg settings go back to the literals true, 100 and 2 on every call.
        if (!IsIcebergDetectionSetLocally)
            IcebergDetection = true;

        if (!IsIcebergMinVolumeSetLocally)
            IcebergMinVolume = 100;

        if (!IsIcebergMultiplierSetLocally)
            IcebergMultiplier = 2;
    }

    /// <summary>
    /// Dollar values are shown with no decimals; lots use Accuracy, so with Accuracy 2 a lot value
    /// shows two places and a dollar value none.
    /// </summary>
    internal byte GetAccuracy(bool inDollars) => inDollars ? (byte)0 : Accuracy;

    /// <summary>
    /// Builds "GeneralConfig.&lt;first&gt;.&lt;second&gt;" from the first two arguments; any
    /// further arguments are ignored, and fewer than two throw IndexOutOfRangeException.
    /// </summary>
    private string GetPropertyPath(params object[] properties) => $"{"GeneralConfig"}.{properties[0]}.{properties[1]}";

    /// <summary>
    /// On non-crypto products the dollar flag decides the direction: dollars set locally drive
    /// lots, otherwise lots drive dollars, with both results rounded up to whole numbers.
    /// </summary>
    private void UpdateNonCryptoValues(Symbol symbol)
    {
        // Example: FullScaleVolume 3 with a real best-ask price of 101.25 gives 303.75, stored as
        // 304 dollars; if GetLotsFromUSD returns 2.4, the other branch stores 3 lots.
        if(IsFullScaleVolumeInUSDSetLocally)
            FullScaleVolume = Math.Ceiling(symbol.GetLotsFromUSD(FullScaleVolumeInUSD));
        else
            FullScaleVolumeInUSD = Math.Ceiling(FullScaleVolume * symbol.GetRealPrice(symbol.OrderBook.BestAsk));

        // Every assignment goes through a setter, so each converted value that differs raises the
        // event and rescales its long form.
        if (IsBigVolume1InUSDSetLocally)
            BigVolume1 = Math.Ceiling(symbol.GetLotsFromUSD(BigVolume1InUSD));
        else
            BigVolume1InUSD = Math.Ceiling(BigVolume1 * symbol.GetRealPrice(symbol.OrderBook.BestAsk));

        if (IsBigVolume2InUSDSetLocally)
            BigVolume2 = Math.Ceiling(symbol.GetLotsFromUSD(BigVolume2InUSD));
        else
            BigVolume2InUSD = Math.Ceiling(BigVolume2 * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
    }

    /// <summary>
    /// This path is for crypto products, and the priority is the reverse of the non-crypto one.
    /// Lots set locally drive dollars, and otherwise dollars drive lots. Dollars are rounded up to
    /// whole dollars and lots to the symbol's step, and each assignment raises
    /// OnGlobalSettingsChanged if the value changed.
    /// </summary>
    private void UpdateCryptoValues(Symbol symbol)
    {
        // Example: BigVolume 0.5 at a real best-ask price of 60000.40 gives 30000.2, stored as
        // 30001 dollars; the lots branch stores the GetLotsFromUSD result with no rounding applied
        // in this method.
        if (IsFullScaleVolumeSetLocally)
            FullScaleVolumeInUSD = Math.Ceiling(FullScaleVolume * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        else
            FullScaleVolume = symbol.GetLotsFromUSD(FullScaleVolumeInUSD);

        // Lot flags drive these branches, so a dollar flag set on its own does not keep lots from
        // being recomputed from dollars here.
        if (IsBigVolume1SetLocally)
            BigVolume1InUSD = Math.Ceiling(BigVolume1 * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        else
            BigVolume1 = symbol.GetLotsFromUSD(BigVolume1InUSD);

        if (IsBigVolume2SetLocally)
            BigVolume2InUSD = Math.Ceiling(BigVolume2 * symbol.GetRealPrice(symbol.OrderBook.BestAsk));
        else
            BigVolume2 = symbol.GetLotsFromUSD(BigVolume2InUSD);
    }
}
