/*
 * Backs the general settings panel of one DOM window by reading and writing the per-window
 * GeneralConfig taken from the DOM's user settings. Each setting has a SetLocally flag: user edits
 * raise it, and the reset commands copy the exchange-wide or app-wide value back and clear it.
 * Volumes come in lots and USD pairs, and the two big volumes can be tied to the full scale volume
 * through multipliers, so setters call one another to keep each pair and the derived values in
 * step. The _isDuringUpdate flag separates a user edit from such a nested write. Each volume
 * setter ends in UpdateLotsAndUSDValues, which lets the config convert between lots and USD and
 * then notifies the view.
 */
using System;
using System.Globalization;
using ReactiveUI;
using Avalonia.Controls;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.DOM;
using GeneralConfig = TradeApp.Models.Configuration.DOM.GeneralConfig;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.AutoPopulate;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

internal sealed class GeneralDOMSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Bounds used by EnsureMultiplier1IsInRange and EnsureMultiplier2IsInRange. When the
    /// multiplier setters derive a big volume, they apply only the upper bound, through Math.Min.
    /// </summary>
    private const decimal BigVolumeMultiplierMin = 0.1m;
    private const decimal BigVolumeMultiplierMax = 50m;

    /// <summary>
    /// Per-window store behind every property here. Writes go straight into it, and its SetLocally
    /// flags record which values were set in this window rather than taken from the global
    /// settings.
    /// </summary>
    private readonly GeneralConfig _generalConfig;
    private readonly Symbol _symbol;
    private readonly DomViewModel _dom;
    /// <summary>
    /// Read once at construction from the symbol-type settings of the exchange's DOM config. It
    /// decides whether multiplier edits and the full scale and big volume resets write the lots
    /// side or the USD side of each pair.
    /// </summary>
    private readonly bool _valuesInLots;
    /// <summary>
    /// True while one setter writes another property on purpose, or while notifications are raised.
    /// A setter that sees it stores the value but skips the user-edit steps: disabling
    /// auto-populate, setting SetLocally flags, and clearing or deriving from multipliers. A
    /// derived write is therefore never treated as a user edit.
    /// </summary>
    private bool _isDuringUpdate;

    public GeneralDOMSettingsViewModel(DomViewModel dom)
    {
        _symbol = dom.Symbol;
        _generalConfig = dom.UserSettings.GeneralConfig;
        _dom = dom;
        _valuesInLots = ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol).ValuesInLots;

        // Each reset command wraps one of the private reset methods below and has no can-execute
        // condition.
        ResetFullScaleToGlobalCommand = ReactiveCommand.Create(ResetFullScaleToGlobal);
        ResetBigVolume1ToGlobalCommand = ReactiveCommand.Create(ResetBigVolume1ToGlobal);
        ResetBigVolume2ToGlobalCommand = ReactiveCommand.Create(ResetBigVolume2ToGlobal);
        ResetMinimizeVolumeToGlobalCommand = ReactiveCommand.Create(ResetMinimizeVolumeToGlobal);
        ResetVolumeInDollarsToGlobalCommand = ReactiveCommand.Create(ResetVolumeInDollarsToGlobal);
        ResetAccuracyToGlobalCommand = ReactiveCommand.Create(ResetAccuracyToGlobal);
        ResetAutoPopulateVolumesToGlobalCommand = ReactiveCommand.Create(ResetAutoPopulateVolumesToGlobal);

        var domConfig = dom.UserSettings;
        // One handler serves the general config and all three cluster configs. It copies no values
        // and only makes the view re-read the volume properties.
        domConfig.GeneralConfig.OnGlobalSettingsChanged += OnGlobalGeneralSettingsChanged;
        domConfig.ClustersByBidAskConfig.OnGlobalSettingsChanged += OnGlobalGeneralSettingsChanged;
        domConfig.ClustersByDeltaConfig.OnGlobalSettingsChanged += OnGlobalGeneralSettingsChanged;
        domConfig.ClustersByVolumeConfig.OnGlobalSettingsChanged += OnGlobalGeneralSettingsChanged;
    }

    /// <summary>
    /// Indicates whether crypto product mode is active.
    /// </summary>
    public bool IsCryptoMode => !ProductContext.IsInitialized || ProductContext.Current.IsCrypto;

    /// <summary>
    /// Grid column index for lots/USD settings.
    /// </summary>
    public int LotsSettingsColumn => IsCryptoMode ? 3 : 4;

    /// <summary>
    /// Width of the right settings column (Lots/USD, Accuracy).
    /// </summary>
    public GridLength RightSettingsColumnWidth => new(IsCryptoMode ? 125 : 120);

    /// <summary>
    /// Grid column index for the Multiplier container.
    /// </summary>
    public int MultiplierSettingsColumn => IsCryptoMode ? 1 : 3;

    /// <summary>
    /// Grid column span for the Multiplier container.
    /// </summary>
    public int MultiplierSettingsColumnSpan => IsCryptoMode ? 2 : 1;

    /// <summary>
    /// Margin for the Multiplier container.
    /// </summary>
    public Avalonia.Thickness MultiplierSettingsMargin => IsCryptoMode
        ? default
        : new Avalonia.Thickness(0, 0, 4, 0);

    /// <summary>
    /// Gets or sets full scale volume.
    /// </summary>
    public decimal? FullScaleVolume
    {
        get => _generalConfig.FullScaleVolume;
        set
        {
            // Equal values return before anything is written, so a nested write of an unchanged
            // value stops here and triggers no conversion.
            if (FullScaleVolume == value)
            {
                return;
            }

            // A cleared field arrives as null and is stored as 0.
            value ??= 0;
            _generalConfig.FullScaleVolume = value.Value;

            // Only a user edit runs this block. It takes the window off auto-populate, makes the
            // lots value the local one with the USD value at 0, and then rederives both big
            // volumes from the new full scale.
            if (!_isDuringUpdate)
            {
                // Disable the override so the calculation below doesn't trigger it
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);

                // Set the expected value again since it doesn't go through the setter logic once AutoPopulateVolumes is set
                _generalConfig.FullScaleVolume = value.Value;

                // Update the dependent volumes
                _generalConfig.FullScaleVolumeInUSD = 0;
                _generalConfig.IsFullScaleVolumeSetLocally = true;
                _generalConfig.IsFullScaleVolumeInUSDSetLocally = false;

                // Nested from here on, so the BigVolume1 and BigVolume2 setters below keep their
                // multipliers instead of clearing them, and they do not disable auto-populate a
                // second time.
                _isDuringUpdate = true;

                if (BigVolume1Multiplier is not null)
                {
                    _generalConfig.IsBigVolume1InUSDSetLocally = false;
                    _generalConfig.IsBigVolume1SetLocally = true;
                    // Example: full scale 100 with multiplier 2.5 gives BigVolume1 250. The stored
                    // multiplier is used as it is; Math.Min capping happens only in the multiplier
                    // setter.
                    BigVolume1 = _generalConfig.FullScaleVolume * BigVolume1Multiplier.Value;
                }

                if (BigVolume2Multiplier is not null)
                {
                    _generalConfig.IsBigVolume2InUSDSetLocally = false;
                    _generalConfig.IsBigVolume2SetLocally = true;
                    BigVolume2 = _generalConfig.FullScaleVolume * BigVolume2Multiplier.Value;
                }
                // Cleared before the final conversion, so the UpdateLotsAndUSDValues call below
                // restores a false flag afterwards.
                _isDuringUpdate = false;
            }

            // Runs for both user and nested writes, so the config converts between lots and USD
            // after every stored change and the view is notified.
            UpdateLotsAndUSDValues();
        }
    }
 
    /// <summary>
    /// Gets or sets full scale volume in USD.
    /// </summary>
    public decimal? FullScaleVolumeInUSD
    {
        get => _generalConfig.FullScaleVolumeInUSD;
        set
        {
            if (FullScaleVolumeInUSD == value)
            {
                return;
            }

            value ??= 0;
            _generalConfig.FullScaleVolumeInUSD = value.Value;

            // Mirror of the lots path: the USD value becomes the local one, the lots value is set
            // to 0, and both big volumes are derived on the USD side.
            if (!_isDuringUpdate)
            {
                // Disable the override so the calculation below doesn't trigger it
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);

                // Set the expected value again since it doesn't go through the setter logic once AutoPopulateVolumes is set
                _generalConfig.FullScaleVolumeInUSD = value.Value;

                // Update the dependent volumes
                _generalConfig.FullScaleVolume = 0;
                _generalConfig.IsFullScaleVolumeSetLocally = false;
                _generalConfig.IsFullScaleVolumeInUSDSetLocally = true;

                _isDuringUpdate = true;

                if (BigVolume1Multiplier is not null)
                {
                    _generalConfig.IsBigVolume1InUSDSetLocally = true;
                    _generalConfig.IsBigVolume1SetLocally = false;
                    // Example: full scale 10,000 USD with multiplier 3 gives BigVolume1InUSD
                    // 30,000.
                    BigVolume1InUSD = _generalConfig.FullScaleVolumeInUSD * BigVolume1Multiplier.Value;
                }

                if (BigVolume2Multiplier is not null)
                {
                    _generalConfig.IsBigVolume2InUSDSetLocally = true;
                    _generalConfig.IsBigVolume2SetLocally = false;
                    BigVolume2InUSD = _generalConfig.FullScaleVolumeInUSD * BigVolume2Multiplier.Value;
                }
                _isDuringUpdate = false;
            }

            UpdateLotsAndUSDValues();
        }
    }

    /// <summary>
    /// Gets a value indicating whether full scale volume is overridden.
    /// </summary>
    public bool IsFullScaleSetLocally => _generalConfig.IsFullScaleVolumeSetLocally;
 
    /// <summary>
    /// Gets a value indicating whether full scale volume in USD is overridden.
    /// </summary>
    public bool IsFullScaleInUSDSetLocally => _generalConfig.IsFullScaleVolumeInUSDSetLocally;

    /// <summary>
    /// Gets or sets big volume 1.
    /// </summary>
    public decimal? BigVolume1
    {
        get => _generalConfig.BigVolume1;
        set
        {
            if (BigVolume1 == value)
            {
                return;
            }

            value ??= 0;
            _generalConfig.BigVolume1 = value.Value;

            // A user edit of big volume 1 also detaches it from full scale, because the multiplier
            // is cleared below. From then on, changing full scale no longer moves big volume 1.
            if (!_isDuringUpdate)
            {
                // Disable the override so the calculation below doesn't trigger it
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);

                // Set the expected value again since it doesn't go through the setter logic once AutoPopulateVolumes is set
                _generalConfig.BigVolume1 = value.Value;

                // Update the dependent volumes
                _generalConfig.BigVolume1InUSD = 0;
                _generalConfig.IsBigVolume1SetLocally = true;
                _generalConfig.IsBigVolume1InUSDSetLocally = false;

                _isDuringUpdate = true;
                // Set while nested so the multiplier setter stores null. A null typed by the user
                // is instead undone by that setter.
                BigVolume1Multiplier = null;
                _isDuringUpdate = false;
            }

            UpdateLotsAndUSDValues();
        }
    }

    /// <summary>
    /// Gets or sets big volume 1 multiplier.
    /// </summary>
    public decimal? BigVolume1Multiplier
    {
        get => _generalConfig.BigVolume1Multiplier;
        set
        {
            if (BigVolume1Multiplier == value)
            {
                return;
            }

            // Kept so that a user-entered null can be undone. An empty multiplier field therefore
            // never breaks the link to full scale; only a direct big volume edit does.
            var initialValue = _generalConfig.BigVolume1Multiplier;
            // The uncapped value is stored, and only the derived volume uses the capped one until
            // EnsureMultiplier1IsInRange runs. Example: 80 is stored, but with full scale 100, big
            // volume 1 becomes 100 × 50 = 5000.
            _generalConfig.BigVolume1Multiplier = value;

            if (!_isDuringUpdate)
            {
                if (value is not null)
                {
                    // Nested so the BigVolume1 or BigVolume1InUSD setter below keeps this
                    // multiplier instead of clearing it. Unlike a direct volume edit, this path
                    // requests no auto-populate disabling.
                    _isDuringUpdate = true;
                    var newValue = Math.Min(value.Value, BigVolumeMultiplierMax);

                    // The side is chosen from _valuesInLots, not from which full scale value is
                    // currently marked local.
                    if (_valuesInLots)
                    {
                        _generalConfig.IsBigVolume1InUSDSetLocally = false;
                        _generalConfig.IsBigVolume1SetLocally = true;
                        BigVolume1 = FullScaleVolume * newValue;
                    }
                    else
                    {
                        _generalConfig.IsBigVolume1InUSDSetLocally = true;
                        _generalConfig.IsBigVolume1SetLocally = false;
                        BigVolume1InUSD = FullScaleVolumeInUSD * newValue;
                    }

                    _isDuringUpdate = false;
                }
                else
                {
                    _generalConfig.BigVolume1Multiplier = initialValue;
                }
            }

            // Raised on every path, including the restore, so the view shows the multiplier the
            // config actually holds.
            RaisePropertyChanged(nameof(BigVolume1Multiplier));
        }
    }

    /// <summary>
    /// Gets or sets big volume 1 in USD.
    /// </summary>
    public decimal? BigVolume1InUSD
    {
        get => _generalConfig.BigVolume1InUSD;
        set
        {
            if (BigVolume1InUSD == value)
            {
                return;
            }

            value ??= 0;
            _generalConfig.BigVolume1InUSD = value.Value;

            // Same steps as BigVolume1, but on the USD side: the lots value becomes 0, the USD
            // flag is marked local, and the multiplier is cleared.
            if (!_isDuringUpdate)
            {
                // Disable the override so the calculation below doesn't trigger it
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);

                // Set the expected value again since it doesn't go through the setter logic once AutoPopulateVolumes is set
                _generalConfig.BigVolume1InUSD = value.Value;

                // Update the dependent volumes
                _generalConfig.BigVolume1 = 0;
                _generalConfig.IsBigVolume1SetLocally = false;
                _generalConfig.IsBigVolume1InUSDSetLocally = true;

                _isDuringUpdate = true;
                BigVolume1Multiplier = null;
                _isDuringUpdate = false;
            }

            UpdateLotsAndUSDValues();
        }
    }

    /// <summary>
    /// Gets a value indicating whether big volume 1 is overridden.
    /// </summary>
    public bool IsBigVolume1SetLocally => _generalConfig.IsBigVolume1SetLocally;

    /// <summary>
    /// Gets a value indicating whether big volume 1 in USD is overridden.
    /// </summary>
    public bool IsBigVolume1InUSDSetLocally => _generalConfig.IsBigVolume1InUSDSetLocally;

    /// <summary>
    /// Gets or sets big volume 2.
    /// </summary>
    public decimal? BigVolume2
    {
        get => _generalConfig.BigVolume2;
        set
        {
            if (BigVolume2 == value)
            {
                return;
            }

            value ??= 0;
            _generalConfig.BigVolume2 = value.Value;

            // Same steps as BigVolume1, applied to the second big volume and its multiplier.
            if (!_isDuringUpdate)
            {
                // Disable the override so the calculation below doesn't trigger it
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);

                // Set the expected value again since it doesn't go through the setter logic once AutoPopulateVolumes is set
                _generalConfig.BigVolume2 = value.Value;

                // Update the dependent volumes
                _generalConfig.BigVolume2InUSD = 0;
                _generalConfig.IsBigVolume2SetLocally = true;
                _generalConfig.IsBigVolume2InUSDSetLocally = false;

                _isDuringUpdate = true;
                BigVolume2Multiplier = null;
                _isDuringUpdate = false;
            }

            UpdateLotsAndUSDValues();
        }
    }

    /// <summary>
    /// Gets or sets big volume 2 multiplier.
    /// </summary>
    public decimal? BigVolume2Multiplier
    {
        get => _generalConfig.BigVolume2Multiplier;
        set
        {
            if (BigVolume2Multiplier == value)
            {
                return;
            }

            // Same rules as BigVolume1Multiplier: the uncapped value is stored, the derived volume
            // uses the value capped at 50, and a user-entered null is restored.
            var initialValue = _generalConfig.BigVolume2Multiplier;
            _generalConfig.BigVolume2Multiplier = value;

            if (!_isDuringUpdate)
            {
                if (value is not null)
                {
                    _isDuringUpdate = true;
                    var newValue = Math.Min(value.Value, BigVolumeMultiplierMax);

                    if (_valuesInLots)
                    {
                        _generalConfig.IsBigVolume2InUSDSetLocally = false;
                        _generalConfig.IsBigVolume2SetLocally = true;
                        BigVolume2 = FullScaleVolume * newValue;
                    }
                    else
                    {
                        _generalConfig.IsBigVolume2InUSDSetLocally = true;
                        _generalConfig.IsBigVolume2SetLocally = false;
                        BigVolume2InUSD = FullScaleVolumeInUSD * newValue;
                    }

                    _isDuringUpdate = false;
                }
                else
                {
                    _generalConfig.BigVolume2Multiplier = initialValue;
                }
            }

            RaisePropertyChanged(nameof(BigVolume2Multiplier));
        }
    }

    /// <summary>
    /// Gets or sets big volume 2 in USD.
    /// </summary>
    public decimal? BigVolume2InUSD
    {
        get => _generalConfig.BigVolume2InUSD;
        set
        {
            if (BigVolume2InUSD == value)
            {
                return;
            }

            value ??= 0;
            _generalConfig.BigVolume2InUSD = value.Value;

            // USD counterpart of BigVolume2, with the same zeroing of the lots value and clearing
            // of the multiplier.
            if (!_isDuringUpdate)
            {
                // Disable the override so the calculation below doesn't trigger it
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);

                // Set the expected value again since it doesn't go through the setter logic once AutoPopulateVolumes is set
                _generalConfig.BigVolume2InUSD = value.Value;

                // Update the dependent volumes
                _generalConfig.BigVolume2 = 0;
                _generalConfig.IsBigVolume2SetLocally = false;
                _generalConfig.IsBigVolume2InUSDSetLocally = true;

                _isDuringUpdate = true;
                BigVolume2Multiplier = null;
                _isDuringUpdate = false;
            }

            UpdateLotsAndUSDValues();
        }
    }

    /// <summary>
    /// Gets a value indicating whether big volume 2 is overridden.
    /// </summary>
    public bool IsBigVolume2SetLocally => _generalConfig.IsBigVolume2SetLocally;

    /// <summary>
    /// Gets a value indicating whether big volume 2 in USD is overridden.
    /// </summary>
    public bool IsBigVolume2InUSDSetLocally => _generalConfig.IsBigVolume2InUSDSetLocally;

    /// <summary>
    /// Gets or sets whether volume is displayed in USD.
    /// </summary>
    public bool VolumeInDollars
    {
        get => _generalConfig.VolumeInDollars;
        set
        {
            if (_generalConfig.VolumeInDollars == value)
            {
                return;
            }

            // Orders follow volumes: one chained assignment gives both settings the same value.
            _generalConfig.VolumeInDollars = _generalConfig.OrdersInDollars = value;

            // A nested write changes the value without marking it local.
            if (!_isDuringUpdate)
            {
                _generalConfig.IsVolumeInDollarsSetLocally = true;
            }

            // The SetLocally flag is raised too because it may have just changed.
            RaisePropertyChanged(nameof(VolumeInDollars));
            RaisePropertyChanged(nameof(IsVolumeInDollarsSetLocally));
        }
    }

    /// <summary>
    /// Gets a value indicating whether volume in dollars is overridden.
    /// </summary>
    public bool IsVolumeInDollarsSetLocally => _generalConfig.IsVolumeInDollarsSetLocally;

    /// <summary>
    /// Gets or sets whether volume is minimized.
    /// </summary>
    public bool MinimizeVolume
    {
        get => _generalConfig.MinimizeVolume;
        set
        {
            if (_generalConfig.MinimizeVolume == value)
            {
                return;
            }

            _generalConfig.MinimizeVolume = value;

            // As with VolumeInDollars, only a user edit marks the value as local.
            if (!_isDuringUpdate)
            {
                _generalConfig.IsMinimizeVolumeSetLocally = true;
            }

            RaisePropertyChanged(nameof(MinimizeVolume));
            RaisePropertyChanged(nameof(IsMinimizeVolumeSetLocally));
        }
    }

    /// <summary>
    /// Gets a value indicating whether minimize volume is overridden.
    /// </summary>
    public bool IsMinimizeVolumeSetLocally => _generalConfig.IsMinimizeVolumeSetLocally;

    /// <summary>
    /// Gets or sets price accuracy.
    /// </summary>
    public string Accuracy
    {
        // The view sees the stored byte as invariant-culture text.
        get => _generalConfig.Accuracy.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Compared as text, so "03" against a stored 3 is not equal. It still reaches the
            // parse, which stores 3 again and marks accuracy local.
            if (string.Equals(value, _generalConfig.Accuracy.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                return;
            }

            // Empty or whitespace gives 0, and any text byte.TryParse accepts gives that number.
            // Anything else, such as "abc", or "300", which overflows a byte, gives 6.
            _generalConfig.Accuracy =
                string.IsNullOrWhiteSpace(value)
                    ? (byte)0
                    : byte.TryParse(value, out var accuracy)
                        ? accuracy
                        : (byte)6;

            if (!_isDuringUpdate)
            {
                _generalConfig.IsAccuracySetLocally = true;
            }

            RaisePropertyChanged(nameof(Accuracy));
            RaisePropertyChanged(nameof(IsAccuracySetLocally));
        }
    }

    /// <summary>
    /// Gets a value indicating whether accuracy is overridden.
    /// </summary>
    public bool IsAccuracySetLocally => _generalConfig.IsAccuracySetLocally;

    /// <summary>
    /// Gets a value indicating whether auto populate volumes setting is overridden.
    /// </summary>
    public bool IsAutoPopulateVolumesSetLocally => _generalConfig.IsAutoPopulateVolumesSetLocally;

    /// <summary>
    /// Gets or sets a value indicating whether auto populate volumes is enabled.
    /// </summary>
    public bool AutoPopulateVolumes
    {
        get => _generalConfig.AutoPopulateVolumes;
        set
        {
            // Nothing is done when the requested state already holds, so the helper is never
            // called twice for the same state.
            if (value == _generalConfig.AutoPopulateVolumes)
            {
                return;
            }

            // The helper does all the work on the whole DOM view model; this setter never writes
            // AutoPopulateVolumes itself.
            if (value)
            {
                AutoPopulateSettingsHelper.EnableLocalAutoPopulateVolumes(_dom, isLocalCall: true);
            }
            else
            {
                AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_dom, isLocalCall: true);
            }

            // All volume properties and their flags are re-raised so the view re-reads whatever
            // the helper left in the config.
            RaiseAllVolumeProperties();
        }
    }

    /// <summary>
    /// Command to reset full scale volume to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetFullScaleToGlobalCommand { get; }

    /// <summary>
    /// Command to reset big volume 1 to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetBigVolume1ToGlobalCommand { get; }

    /// <summary>
    /// Command to reset big volume 2 to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetBigVolume2ToGlobalCommand { get; }

    /// <summary>
    /// Command to reset minimize volume to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetMinimizeVolumeToGlobalCommand { get; }

    /// <summary>
    /// Command to reset volume in dollars to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetVolumeInDollarsToGlobalCommand { get; }

    /// <summary>
    /// Command to reset accuracy to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetAccuracyToGlobalCommand { get; }

    /// <summary>
    /// Command to reset auto-populate volumes to global value.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetAutoPopulateVolumesToGlobalCommand { get; }

    /// <summary>
    /// Clamps the big volume 1 multiplier to 0.1–50 and otherwise rounds it to one decimal with
    /// banker's rounding. For example, 0.05 becomes 0.1, 75 becomes 50, 2.25 becomes 2.2 and 2.35
    /// becomes 2.4, while null stays null. The result goes through the setter, so a changed
    /// non-null value rederives big volume 1 when no nested update is running.
    /// </summary>
    public void EnsureMultiplier1IsInRange()
    {
        // Relational patterns match only non-null values, so a null multiplier reaches the last
        // arm.
        BigVolume1Multiplier = BigVolume1Multiplier switch
        {
            < BigVolumeMultiplierMin => BigVolumeMultiplierMin,
            > BigVolumeMultiplierMax => BigVolumeMultiplierMax,
            not null => Math.Round(BigVolume1Multiplier.Value, 1, MidpointRounding.ToEven),
            null => null
        };
    }

    /// <summary>
    /// Same clamping and rounding for the big volume 2 multiplier, with the same recalculation
    /// through its setter.
    /// </summary>
    public void EnsureMultiplier2IsInRange()
    {
        BigVolume2Multiplier = BigVolume2Multiplier switch
        {
            < BigVolumeMultiplierMin => BigVolumeMultiplierMin,
            > BigVolumeMultiplierMax => BigVolumeMultiplierMax,
            not null => Math.Round(BigVolume2Multiplier.Value, 1, MidpointRounding.ToEven),
            null => null
        };
    }

    /// <summary>
    /// Copies global values into the window config. The dollar flags come from the app-wide DOM
    /// config; minimize volume, accuracy and both multipliers come from the exchange's DOM config.
    /// The helper then applies the global auto-populate setting. Writes go to config fields rather
    /// than setters, so nothing is marked local and no multiplier recalculation runs.
    /// </summary>
    internal void InitializeDefault()
    {
        var domConfig = ExchangeStorage.GetDOMConfig(_symbol.Exchange);

        _generalConfig.VolumeInDollars = ConfigManager.DOM.VolumeInDollars;
        _generalConfig.OrdersInDollars = ConfigManager.DOM.OrdersInDollars;
        _generalConfig.MinimizeVolume = domConfig.MinimizeVolume;

        _generalConfig.Accuracy = domConfig.Accuracy;

        _generalConfig.IsVolumeInDollarsSetLocally = false;
        _generalConfig.IsMinimizeVolumeSetLocally = _generalConfig.IsAccuracySetLocally = false;
        _generalConfig.BigVolume1Multiplier = domConfig.BigVolume1Multiplier;
        _generalConfig.BigVolume2Multiplier = domConfig.BigVolume2Multiplier;
        AutoPopulateSettingsHelper.SetGlobalAutoPopulateVolumes(_dom);

        RaisePropertyChanged(nameof(Accuracy));
        RaisePropertyChanged(nameof(IsAccuracySetLocally));
        RaisePropertyChanged(nameof(MinimizeVolume));
        RaisePropertyChanged(nameof(IsMinimizeVolumeSetLocally));
        RaisePropertyChanged(nameof(VolumeInDollars));
        RaisePropertyChanged(nameof(IsVolumeInDollarsSetLocally));
        // Multipliers are raised here because RaiseAllVolumeProperties does not include them.
        RaisePropertyChanged(nameof(BigVolume1Multiplier));
        RaisePropertyChanged(nameof(BigVolume2Multiplier));
        // Last step, so the helper's changes are converted between lots and USD before the view
        // re-reads them.
        UpdateLotsAndUSDValues();
    }

    /// <summary>
    /// Lets the config recompute lots and USD for this symbol, then raises every volume property
    /// while nested. The previous flag is saved and restored rather than cleared, so a caller that
    /// is itself nested stays nested after this returns.
    /// </summary>
    private void UpdateLotsAndUSDValues()
    {
        _generalConfig.UpdateLotsAndUSDValues(_symbol);
        var isDuringUpdate = _isDuringUpdate;
        _isDuringUpdate = true;
        RaiseAllVolumeProperties();
        _isDuringUpdate = isDuringUpdate;
    }

    /// <summary>
    /// Copies the global effective full scale onto the side picked by _valuesInLots and sets the
    /// other side to 0. It then clears both full scale SetLocally flags and rederives both big
    /// volumes from that global value.
    /// </summary>
    private void ResetFullScaleToGlobal()
    {
        var globalDOM = ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol);

        _isDuringUpdate = true;
        if (_valuesInLots)
        {
            _generalConfig.FullScaleVolume = globalDOM.EffectiveFullScaleVolume;
            _generalConfig.FullScaleVolumeInUSD = 0;
        }
        else
        {
            _generalConfig.FullScaleVolume = 0;
            _generalConfig.FullScaleVolumeInUSD = globalDOM.EffectiveFullScaleVolume;
        }
        _isDuringUpdate = false;

        _generalConfig.IsFullScaleVolumeSetLocally = _generalConfig.IsFullScaleVolumeInUSDSetLocally = false;

        // Also recalculate the big volumes since the base volume changed
        _isDuringUpdate = true;
        // Uses the global value directly: with global full scale 200 and multiplier 3, big volume
        // 1 becomes 600. A null multiplier leaves that big volume as it was. The nested setters
        // keep the multipliers and leave the big volume SetLocally flags unchanged.
        if (BigVolume1Multiplier is not null)
        {
            if (_valuesInLots)
            {
                BigVolume1 = globalDOM.EffectiveFullScaleVolume * BigVolume1Multiplier.Value;
            }
            else
            {
                BigVolume1InUSD = globalDOM.EffectiveFullScaleVolume * BigVolume1Multiplier.Value;
            }
        }

        if (BigVolume2Multiplier is not null)
        {
            if (_valuesInLots)
            {
                BigVolume2 = globalDOM.EffectiveFullScaleVolume * BigVolume2Multiplier.Value;
            }
            else
            {
                BigVolume2InUSD = globalDOM.EffectiveFullScaleVolume * BigVolume2Multiplier.Value;
            }
        }
        _isDuringUpdate = false;

        // Final conversion and notification after both big volumes are written. Each nested setter
        // above has already run one as well.
        UpdateLotsAndUSDValues();
    }

    /// <summary>
    /// Restores big volume 1 from globals and clears both of its SetLocally flags. The multiplier
    /// comes from the exchange-level DOM config, and the fallback volume comes from that config's
    /// symbol-type settings.
    /// </summary>
    private void ResetBigVolume1ToGlobal()
    {
        var globalDOM = ExchangeStorage.GetDOMConfig(_symbol.Exchange);
        var globalSymbolDOM = globalDOM.GetSymbolTypeSettings(_symbol);

        // Zeroed first, so in USD mode the lots value is 0 when the conversion runs.
        _generalConfig.BigVolume1 = 0;
        _generalConfig.BigVolume1Multiplier = globalDOM.BigVolume1Multiplier;
        _generalConfig.IsBigVolume1SetLocally = _generalConfig.IsBigVolume1InUSDSetLocally = false;

        _isDuringUpdate = true;
        if (_valuesInLots)
        {
            // Written to the field, bypassing the setters. With auto-populate on, a missing
            // multiplier counts as 1; with it off, a multiplier scales full scale, and no
            // multiplier falls back to the global EffectiveBigVolume1. Example: full scale 100
            // with no multiplier gives 100 when auto-populate is on, and the global value when it
            // is off.
            _generalConfig.BigVolume1 =
                _generalConfig.AutoPopulateVolumes
                    ? _generalConfig.FullScaleVolume * _generalConfig.BigVolume1Multiplier.GetValueOrDefault(1)
                    : _generalConfig.BigVolume1Multiplier is not null
                        ? _generalConfig.FullScaleVolume * _generalConfig.BigVolume1Multiplier.Value
                        : globalSymbolDOM.EffectiveBigVolume1;
        }
        else
        {
            _generalConfig.BigVolume1InUSD =
                _generalConfig.AutoPopulateVolumes
                    ? _generalConfig.FullScaleVolumeInUSD * _generalConfig.BigVolume1Multiplier.GetValueOrDefault(1)
                    : _generalConfig.BigVolume1Multiplier is not null
                        ? _generalConfig.FullScaleVolumeInUSD * _generalConfig.BigVolume1Multiplier.Value
                        : globalSymbolDOM.EffectiveBigVolume1;
        }
        _isDuringUpdate = false;

        UpdateLotsAndUSDValues();
        // Raised here because RaiseAllVolumeProperties, run inside UpdateLotsAndUSDValues, does
        // not cover the multiplier.
        RaisePropertyChanged(nameof(BigVolume1Multiplier));
    }

    /// <summary>
    /// Same steps as ResetBigVolume1ToGlobal, applied to the second big volume.
    /// </summary>
    private void ResetBigVolume2ToGlobal()
    {
        var globalDOM = ExchangeStorage.GetDOMConfig(_symbol.Exchange);
        var globalSymbolDOM = globalDOM.GetSymbolTypeSettings(_symbol);

        _generalConfig.BigVolume2 = 0;
        _generalConfig.BigVolume2Multiplier = globalDOM.BigVolume2Multiplier;
        _generalConfig.IsBigVolume2SetLocally = _generalConfig.IsBigVolume2InUSDSetLocally = false;

        _isDuringUpdate = true;
        if (_valuesInLots)
        {
            // Here a missing multiplier counts as 2 under auto-populate, so full scale 100 gives
            // 200.
            _generalConfig.BigVolume2 =
                _generalConfig.AutoPopulateVolumes
                    ? _generalConfig.FullScaleVolume * _generalConfig.BigVolume2Multiplier.GetValueOrDefault(2)
                    : _generalConfig.BigVolume2Multiplier is not null
                        ? _generalConfig.FullScaleVolume * _generalConfig.BigVolume2Multiplier.Value
                        : globalSymbolDOM.EffectiveBigVolume2;
        }
        else
        {
            _generalConfig.BigVolume2InUSD =
                _generalConfig.AutoPopulateVolumes
                    ? _generalConfig.FullScaleVolumeInUSD * _generalConfig.BigVolume2Multiplier.GetValueOrDefault(2)
                    : _generalConfig.BigVolume2Multiplier is not null
                        ? _generalConfig.FullScaleVolumeInUSD * _generalConfig.BigVolume2Multiplier.Value
                        : globalSymbolDOM.EffectiveBigVolume2;
        }
        _isDuringUpdate = false;

        UpdateLotsAndUSDValues();
        RaisePropertyChanged(nameof(BigVolume2Multiplier));
    }

    /// <summary>
    /// Restores the app-wide value from ConfigManager.DOM and clears the local flag, then notifies
    /// both properties.
    /// </summary>
    private void ResetVolumeInDollarsToGlobal()
    {
        _generalConfig.VolumeInDollars = ConfigManager.DOM.VolumeInDollars;
        _generalConfig.IsVolumeInDollarsSetLocally = false;

        RaisePropertyChanged(nameof(VolumeInDollars));
        RaisePropertyChanged(nameof(IsVolumeInDollarsSetLocally));
    }

    /// <summary>
    /// Minimize volume comes from the exchange's DOM config, not the app-wide one, unlike volume in
    /// dollars.
    /// </summary>
    private void ResetMinimizeVolumeToGlobal()
    {
        var domConfig = ExchangeStorage.GetDOMConfig(_symbol.Exchange);
        _generalConfig.MinimizeVolume = domConfig.MinimizeVolume;
        _generalConfig.IsMinimizeVolumeSetLocally = false;

        RaisePropertyChanged(nameof(MinimizeVolume));
        RaisePropertyChanged(nameof(IsMinimizeVolumeSetLocally));
    }

    /// <summary>
    /// Accuracy also comes from the exchange's DOM config; the raised string is rebuilt from that
    /// byte.
    /// </summary>
    private void ResetAccuracyToGlobal()
    {
        var domConfig = ExchangeStorage.GetDOMConfig(_symbol.Exchange);
        _generalConfig.Accuracy = domConfig.Accuracy;
        _generalConfig.IsAccuracySetLocally = false;

        RaisePropertyChanged(nameof(Accuracy));
        RaisePropertyChanged(nameof(IsAccuracySetLocally));
    }

    /// <summary>
    /// The helper applies the global auto-populate setting, and then every volume property is
    /// re-raised so the view sees what it wrote.
    /// </summary>
    private void ResetAutoPopulateVolumesToGlobal()
    {
        AutoPopulateSettingsHelper.SetGlobalAutoPopulateVolumes(_dom);
        RaiseAllVolumeProperties();
    }

    /// <summary>
    /// Covers auto-populate, full scale and both big volumes in lots and USD, each with its
    /// SetLocally flag. The multipliers are not in this list, so callers that change them raise
    /// them separately.
    /// </summary>
    private void RaiseAllVolumeProperties()
    {
        RaisePropertyChanged(nameof(AutoPopulateVolumes));
        RaisePropertyChanged(nameof(IsAutoPopulateVolumesSetLocally));

        RaisePropertyChanged(nameof(FullScaleVolume));
        RaisePropertyChanged(nameof(FullScaleVolumeInUSD));
        RaisePropertyChanged(nameof(IsFullScaleSetLocally));
        RaisePropertyChanged(nameof(IsFullScaleInUSDSetLocally));

        RaisePropertyChanged(nameof(BigVolume1));
        RaisePropertyChanged(nameof(BigVolume1InUSD));
        RaisePropertyChanged(nameof(IsBigVolume1SetLocally));
        RaisePropertyChanged(nameof(IsBigVolume1InUSDSetLocally));

        RaisePropertyChanged(nameof(BigVolume2));
        RaisePropertyChanged(nameof(BigVolume2InUSD));
        RaisePropertyChanged(nameof(IsBigVolume2SetLocally));
        RaisePropertyChanged(nameof(IsBigVolume2InUSDSetLocally));
    }

    /// <summary>
    /// Copies nothing into this window's config; the view only re-reads each volume property from
    /// the config.
    /// </summary>
    private void OnGlobalGeneralSettingsChanged(object? sender, EventArgs e)
    {
        RaiseAllVolumeProperties();
    }
}
