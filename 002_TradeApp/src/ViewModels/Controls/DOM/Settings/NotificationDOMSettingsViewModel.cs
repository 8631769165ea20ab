/*
 * Lets the user edit one DOM's sound and notification settings for three alert groups: large
 * volume, volume removed and large print. Each group's properties read and write the DOM's own
 * NotificationConfig object directly. A threshold edit marks the group as set locally and, in most
 * setters, switches it off. Each committed edit then saves the DOM's whole user settings under the
 * symbol's hash and refreshes the dialog's Reset to Defaults button. Selected sounds are kept as
 * names in the config and are matched back to items of the Sounds list each time that list is
 * rebuilt or a group is reset to the exchange-level values.
 */
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.DOM;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using TradeApp.Windows.DOM;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

///<summary>
///Represents a view model for the Notification DOM settings window.
///</summary>
internal sealed class NotificationDOMSettingsViewModel : ViewModelBase
{
    ///<summary>
    ///Gets a value indicating whether the program data store is crypto-related.
    ///</summary>
    public static bool IsCryptoMode => !ProductContext.IsInitialized || ProductContext.Current.IsCrypto;
    /// <summary>
    /// The DOM's own NotificationConfig instance, not a copy, so each edit here changes the live
    /// settings that SaveSettingPerSymbol then stores.
    /// </summary>
    private readonly DOMNotificationConfig _notificationConfig;
    private readonly DOMSettingsWindow _parentWindow;
    private readonly DomViewModel _parentViewModel;
    /// <summary>
    /// These hold items of the current Sounds list. Because LoadSounds builds new item objects on
    /// each reload, they are found again by internal name after every rebuild.
    /// </summary>
    private SoundInfoViewModel? _largeVolumeSelectedSound, _lastSelectedPreviewSound, _volumeRemovedSelectedSound, _largePrintSelectedSound;
    /// <summary>
    /// Matched against the nameof values of the three sound selectors. The starting empty string
    /// matches none of them, so voice text lookups give null or false until a field is chosen.
    /// </summary>
    private string? _activeField = string.Empty;
    /// <summary>
    /// While set, the three sound selector setters return at once, so a selection a bound control
    /// pushes back while Sounds is swapped or selections are re-resolved is not written to the
    /// config.
    /// </summary>
    private volatile bool _isUpdatingColl;
    /// <summary>
    /// The smallest interval accepted from the input, 0.1 s, which is 100 ms once converted.
    /// </summary>
    private const decimal _minLargePrintIntervalSec = 0.1m;
    // Print-interval input as of seconds
    private decimal? _largePrintIntervalSec;
    #region ctors
    ///<summary>
    ///Initializes a new instance of the <see cref="NotificationDOMSettingsViewModel"/> class.
    ///</summary>
    ///<param name="vm">The view model associated with the DOM document.</param>
    ///<param name="domSettingsWindow">The parent window for the context menu settings.</param>
    public NotificationDOMSettingsViewModel(DomViewModel vm, DOMSettingsWindow domSettingsWindow)
    {
        // _parentWindow must be assigned before LoadSounds runs, because LoadSounds ends by
        // calling UpdateResetToDefaultsButtonState, which reads the window's DataContext.
        _parentViewModel = vm;
        _notificationConfig = vm.UserSettings.NotificationConfig;
        _parentWindow = domSettingsWindow;
        ResetLargeVolumeToGlobalCommand = ReactiveCommand.Create(ResetLargeVolumeToGlobal);
        ResetVolumeRemovedToGlobalCommand = ReactiveCommand.Create(ResetVolumeRemovedToGlobal);
        ResetLargePrintToGlobalCommand = ReactiveCommand.Create(ResetLargePrintToGlobal);
        // The seconds input is seeded from the stored milliseconds, for example 1500 ms gives 1.5
        // s.
        _largePrintIntervalSec = (decimal)_notificationConfig.LargePrintIntervalMs / 1000m;
        // Runs last because it needs the config to resolve the saved sound names into list items.
        LoadSounds();
    }
    #endregion

    #region Commands
    /// <summary>
    /// Each reset command copies the exchange-level values for one group back into this DOM's
    /// config.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetLargeVolumeToGlobalCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetVolumeRemovedToGlobalCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetLargePrintToGlobalCommand { get; }
    #endregion
    #region Components
    /// <summary>
    /// Setting a sound stores only its InternalName in the config. The setter also marks the group
    /// local and switches it off, so the user must enable it again after choosing a sound.
    /// </summary>
    public SoundInfoViewModel? LargeVolumeSelectedSound
    {
        get => _largeVolumeSelectedSound;
        set
        {
            if (_isUpdatingColl) return;
            // Stops here when the value did not change, so re-selecting the same item neither
            // saves nor disables the alert.
            if (!this.RaiseAndSetIfChanged(ref _largeVolumeSelectedSound, value)) return;
            _notificationConfig.LargeVolumeSelectedSound = value?.InternalName;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            _notificationConfig.IsLargeVolumeNotificationEnabled = false;
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
            // Stops any preview still playing for the previous choice before the setting is saved.
            CleanUpPreviewSoundIfAny();
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// Toggling the switch marks the group local but leaves the other large volume values as they
    /// are.
    /// </summary>
    public bool IsLargeVolumeNotificationEnabled
    {
        get => _notificationConfig.IsLargeVolumeNotificationEnabled;
        set
        {
            if (_notificationConfig.IsLargeVolumeNotificationEnabled == value) return;
            _notificationConfig.IsLargeVolumeNotificationEnabled = value;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// A cleared input (null) is stored as 0. Any change switches the alert off until the user
    /// enables it again.
    /// </summary>
    public decimal? LargeVolumeMinValue
    {
        get => _notificationConfig.LargeVolumeMinValue;
        set
        {
            if (_notificationConfig.LargeVolumeMinValue == value) return;
            // The comparison above uses the raw nullable value, so a null input moves on to this
            // line and is written as 0.
            _notificationConfig.LargeVolumeMinValue = value ?? 0;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            _notificationConfig.IsLargeVolumeNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargeVolumeMinValue));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    public decimal? LargeVolumeMaxValue
    {
        get => _notificationConfig.LargeVolumeMaxValue;
        set
        {
            if (_notificationConfig.LargeVolumeMaxValue == value) return;

            _notificationConfig.LargeVolumeMaxValue = value ?? 0;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            _notificationConfig.IsLargeVolumeNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargeVolumeMaxValue));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    public decimal? LargeVolumeOffsetPct
    {
        get => _notificationConfig.LargeVolumeOffsetPct;
        set
        {
            if (_notificationConfig.LargeVolumeOffsetPct == value) return;
            _notificationConfig.LargeVolumeOffsetPct = value ?? 0;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            _notificationConfig.IsLargeVolumeNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargeVolumeOffsetPct));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// A range mode change follows the same rule as the thresholds: local, disabled, saved.
    /// </summary>
    public NotificationVolumeType LargeVolumeSelectedRangeMode
    {
        get => _notificationConfig.LargeVolumeSelectedRangeMode;
        set
        {
            if (_notificationConfig.LargeVolumeSelectedRangeMode == value) return;

            _notificationConfig.LargeVolumeSelectedRangeMode = value;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            _notificationConfig.IsLargeVolumeNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargeVolumeSelectedRangeMode));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// Unlike the threshold setters, showing or hiding the popup does not switch the alert off.
    /// </summary>
    public bool LargeVolumeShowNotification
    {
        get => _notificationConfig.LargeVolumeShowNotification;
        set
        {
            if (_notificationConfig.LargeVolumeShowNotification == value) return;
            _notificationConfig.LargeVolumeShowNotification = value;
            _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
            RaisePropertyChanged(nameof(LargeVolumeShowNotification));
            RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// Read-only here. Edits set this flag to true and ResetLargeVolumeToGlobal sets it back to
    /// false.
    /// </summary>
    public bool IsLargeVolumeNotificationSetLocally
    {
        get => _notificationConfig.IsLargeVolumeNotificationSetLocally;
    }


    /// <summary>
    /// Same flow as the large volume selector: store the name, mark the group local, disable it,
    /// stop any preview and save.
    /// </summary>
    public SoundInfoViewModel? VolumeRemovedSelectedSound
    {
        get => _volumeRemovedSelectedSound;
        set
        {
            if (_isUpdatingColl) return;

            if (!this.RaiseAndSetIfChanged(ref _volumeRemovedSelectedSound, value)) return;

            _notificationConfig.VolumeRemovedSelectedSound = value?.InternalName;
            _notificationConfig.IsVolumeRemovedNotificationSetLocally = true;
            _notificationConfig.IsVolumeRemovedNotificationEnabled = false;
            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationSetLocally));
            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
            CleanUpPreviewSoundIfAny();
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// Only marks the group local; the other volume removed values stay as they are.
    /// </summary>
    public bool IsVolumeRemovedNotificationEnabled
    {
        get => _notificationConfig.IsVolumeRemovedNotificationEnabled;
        set
        {
            if (_notificationConfig.IsVolumeRemovedNotificationEnabled == value) return;
            _notificationConfig.IsVolumeRemovedNotificationEnabled = value;
            _notificationConfig.IsVolumeRemovedNotificationSetLocally = true;

            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationSetLocally));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    public bool VolumeRemovedShowNotification
    {
        get => _notificationConfig.VolumeRemovedShowNotification;
        set
        {
            if (_notificationConfig.VolumeRemovedShowNotification == value) return;
            _notificationConfig.VolumeRemovedShowNotification = value;
            _notificationConfig.IsVolumeRemovedNotificationSetLocally = true;
            RaisePropertyChanged(nameof(VolumeRemovedShowNotification));
            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationSetLocally));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// The value is clamped to 1..100 before comparing. For example 150 gives 100, 0 gives 1, and a
    /// cleared field (null) gives 1.
    /// </summary>
    public decimal? VolumeDecreasePercentage
    {
        get => _notificationConfig.VolumeDecreasePercentage;
        set
        {
            var newVal = Math.Clamp(value ?? 1m, 1m, 100m);
            // Compared after clamping, so typing 150 when 100 is stored changes nothing and saves
            // nothing.
            if (_notificationConfig.VolumeDecreasePercentage == newVal) return;
            _notificationConfig.VolumeDecreasePercentage = newVal;
            _notificationConfig.IsVolumeRemovedNotificationSetLocally = true;
            _notificationConfig.IsVolumeRemovedNotificationEnabled = false;
            RaisePropertyChanged(nameof(VolumeDecreasePercentage));
            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationSetLocally));
            RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }
    public bool IsVolumeRemovedNotificationSetLocally
    {
        get => _notificationConfig.IsVolumeRemovedNotificationSetLocally;
    }
    /// <summary>
    /// Same flow as the other two selectors, applied to the large print group's fields.
    /// </summary>
    public SoundInfoViewModel? LargePrintSelectedSound
    {
        get => _largePrintSelectedSound;
        set
        {
            if (_isUpdatingColl) return;
            if (!this.RaiseAndSetIfChanged(ref _largePrintSelectedSound, value)) return;
            _notificationConfig.LargePrintSelectedSound = value?.InternalName;
            _notificationConfig.IsLargePrintNotificationSetLocally = true;
            _notificationConfig.IsLargePrintNotificationEnabled = false;
            RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
            CleanUpPreviewSoundIfAny();
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }
    /// <summary>
    /// Only marks the large print group local; its thresholds and interval are left alone.
    /// </summary>
    public bool IsLargePrintNotificationEnabled
    {
        get => _notificationConfig.IsLargePrintNotificationEnabled;
        set
        {
            if (_notificationConfig.IsLargePrintNotificationEnabled == value) return;
            _notificationConfig.IsLargePrintNotificationEnabled = value;
            _notificationConfig.IsLargePrintNotificationSetLocally = true;

            RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
            RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }
    /// <summary>
    /// A null input is stored as 0, and any change disables the large print alert.
    /// </summary>
    public decimal? LargePrintMinValue
    {
        get => _notificationConfig.LargePrintMinValue;
        set
        {
            if (_notificationConfig.LargePrintMinValue == value) return;
            _notificationConfig.LargePrintMinValue = value ?? 0;
            _notificationConfig.IsLargePrintNotificationSetLocally = true;
            _notificationConfig.IsLargePrintNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargePrintMinValue));
            RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }
    public decimal? LargePrintMaxValue
    {
        get => _notificationConfig.LargePrintMaxValue;
        set
        {
            if (_notificationConfig.LargePrintMaxValue == value) return;
            _notificationConfig.LargePrintMaxValue = value ?? 0;
            _notificationConfig.IsLargePrintNotificationSetLocally = true;
            _notificationConfig.IsLargePrintNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargePrintMaxValue));
            RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }
    /// <summary>
    /// Follows the threshold rule: local, disabled, saved.
    /// </summary>
    public NotificationVolumeType LargePrintSelectedRangeMode
    {
        get => _notificationConfig.LargePrintSelectedRangeMode;
        set
        {
            if (_notificationConfig.LargePrintSelectedRangeMode == value) return;
            _notificationConfig.LargePrintSelectedRangeMode = value;
            _notificationConfig.IsLargePrintNotificationSetLocally = true;
            _notificationConfig.IsLargePrintNotificationEnabled = false;
            RaisePropertyChanged(nameof(LargePrintSelectedRangeMode));
            RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
            RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }

    /// <summary>
    /// Interval between Large Print notifications as of seconds.
    /// Minimum = <see cref="_minLargePrintIntervalSec"/> seconds (100 ms, 0.1 sec).
    /// </summary>
    public decimal? LargePrintIntervalSec
    {
        // The getter reports the committed millisecond value in seconds, not the raw input held in
        // _largePrintIntervalSec. For example 250 ms reads as 0.25.
        get => (decimal)_notificationConfig.LargePrintIntervalMs / 1000m;
        set
        {
            // The raw input is tracked even when invalid, so CommitLargePrintInterval can later
            // tell that the field was left empty or too small.
            if (_largePrintIntervalSec == value) return;
            _largePrintIntervalSec = value;
            RaisePropertyChanged(nameof(LargePrintIntervalSec));

            // Commit only when the value is valid (>= 0.1 sec)
            if (value >= _minLargePrintIntervalSec)
            {
                // Seconds become milliseconds with banker's rounding, for example 1.2345 s gives
                // 1234.5, which rounds to 1234, and 0.1005 s gives 100. A null value fails the
                // comparison above, so nothing is committed for it.
                var newMs = (int)Math.Round(value.Value * 1000m, MidpointRounding.ToEven);
                // Inputs that round to the stored milliseconds, such as 1.2341 when 1234 is
                // stored, commit nothing further.
                if (_notificationConfig.LargePrintIntervalMs == newMs) return;

                _notificationConfig.LargePrintIntervalMs = newMs;
                _notificationConfig.IsLargePrintNotificationSetLocally = true;
                _notificationConfig.IsLargePrintNotificationEnabled = false;
                RaisePropertyChanged(nameof(LargePrintIntervalSec));
                RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                SaveSettingPerSymbol();
                UpdateResetToDefaultsButtonState();
            }
        }
    }

    /// <summary>
    /// Falls back to the minimum of 0.1 sec when the value in the input field
    /// is empty or below the minimum (&lt; 0.1).
    /// </summary>
    public void CommitLargePrintInterval()
    {
        // Meant to run when editing ends. A null or too-small input, such as 0.05, is replaced by
        // 0.1 through the setter, which then stores 100 ms if that differs from the stored value.
        if (_largePrintIntervalSec == null || _largePrintIntervalSec < _minLargePrintIntervalSec)
            LargePrintIntervalSec = _minLargePrintIntervalSec;
    }
    /// <summary>
    /// Toggles the large print popup and marks the group local without disabling the alert.
    /// </summary>
    public bool LargePrintShowNotification
    {
        get => _notificationConfig.LargePrintShowNotification;
        set
        {
            if (_notificationConfig.LargePrintShowNotification == value) return;
            _notificationConfig.LargePrintShowNotification = value;
            _notificationConfig.IsLargePrintNotificationSetLocally = true;
            RaisePropertyChanged(nameof(LargePrintShowNotification));
            RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
            SaveSettingPerSymbol();
            UpdateResetToDefaultsButtonState();
        }
    }
    /// <summary>
    /// Cleared only by ResetLargePrintToGlobal; every large print edit shown sets it.
    /// </summary>
    public bool IsLargePrintNotificationSetLocally
    {
        get => _notificationConfig.IsLargePrintNotificationSetLocally;
    }
    #endregion
    #region Options
    /// <summary>
    /// Null only until the constructor's LoadSounds call. Each reload replaces the whole collection
    /// rather than editing it, so a property change is raised for Sounds. The upload option is
    /// always added, so the list is never empty after loading.
    /// </summary>
    public ObservableCollection<SoundInfoViewModel> Sounds { get; private set; } = null!;

    ///<summary>
    ///The <see cref="SoundInfoViewModel.HasVoiceText"/> of the custom voice gets automatically/dynamically updating
    ///based on the <see cref="ActiveField"/> value.
    ///</summary>
    public string? ActiveField
    {
        // The backing field is updated before HasVoiceText is recomputed, because IsCustomVoice
        // reads ActiveField.
        get => _activeField;
        set
        {
            // No equality check: the custom voice item's HasVoiceText is recomputed even when the
            // same field is set again.
            _activeField = value;
            if (_customVoiceSoundOption is not null)
                _customVoiceSoundOption.HasVoiceText = IsCustomVoice();
        }
    }
    #endregion
    #region Initializers
    /// <summary>
    /// Resets all three groups in turn. Each reset saves on its own, so the settings are stored
    /// three times.
    /// </summary>
    internal void InitializeDefault()
    {
        ResetLargeVolumeToGlobal();
        ResetVolumeRemovedToGlobal();
        ResetLargePrintToGlobal();
    }
    ///<summary>
    ///Reset the Exchange notification settings to their default/global configuration values.
    /// </summary>
    private void ResetLargeVolumeToGlobal()
    {
        // Values come from the notification config stored for the symbol's exchange.
        var exchangeNotifyConfig = ExchangeStorage.GetNotificationConfig(_parentViewModel.Symbol.Exchange);
        _notificationConfig.LargeVolumeSelectedSound = exchangeNotifyConfig.LargeVolumeSelectedSound;
        _notificationConfig.LargeVolumeCustomVoiceText = exchangeNotifyConfig.LargeVolumeCustomVoiceText;
        _notificationConfig.LargeVolumeShowNotification = exchangeNotifyConfig.LargeVolumeShowNotification;
        _notificationConfig.LargeVolumeSelectedRangeMode = exchangeNotifyConfig.LargeVolumeSelectedRangeMode;
        _notificationConfig.LargeVolumeMinValue = exchangeNotifyConfig.LargeVolumeMinValue;
        _notificationConfig.LargeVolumeMaxValue = exchangeNotifyConfig.LargeVolumeMaxValue;
        _notificationConfig.IsLargeVolumeNotificationEnabled = exchangeNotifyConfig.IsLargeVolumeNotificationEnabled;
        // Marks the group as following the exchange values again, which is what the Reset to
        // Defaults button state is built from.
        _notificationConfig.IsLargeVolumeNotificationSetLocally = false;
        _notificationConfig.LargeVolumeOffsetPct = exchangeNotifyConfig.LargeVolumeOffsetPct;
        RaisePropertyChanged(nameof(LargeVolumeSelectedSound));
        RaisePropertyChanged(nameof(LargeVolumeShowNotification));
        RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
        RaisePropertyChanged(nameof(LargeVolumeSelectedRangeMode));
        RaisePropertyChanged(nameof(LargeVolumeMinValue));
        RaisePropertyChanged(nameof(LargeVolumeMaxValue));
        RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
        RaisePropertyChanged(nameof(LargeVolumeOffsetPct));
        // The config now holds the exchange's sound name, so the selector item is found again. A
        // name missing from Sounds falls back to the first item.
        ReEvaluateSelectSounds();
        SaveSettingPerSymbol();
        UpdateResetToDefaultsButtonState();
    }

    ///<summary>
    ///Reset the Volume Removed notification settings to their default/global configuration values.
    /// </summary>
    private void ResetVolumeRemovedToGlobal()
    {
        // Only the volume removed fields are copied. The other two groups keep their local values.
        var exchangeNotifyConfig = ExchangeStorage.GetNotificationConfig(_parentViewModel.Symbol.Exchange);
        _notificationConfig.VolumeRemovedSelectedSound = exchangeNotifyConfig.VolumeRemovedSelectedSound;
        _notificationConfig.VolumeRemovedCustomVoiceText = exchangeNotifyConfig.VolumeRemovedCustomVoiceText;
        _notificationConfig.VolumeRemovedShowNotification = exchangeNotifyConfig.VolumeRemovedShowNotification;
        _notificationConfig.IsVolumeRemovedNotificationEnabled = exchangeNotifyConfig.IsVolumeRemovedNotificationEnabled;
        _notificationConfig.VolumeDecreasePercentage = exchangeNotifyConfig.VolumeDecreasePercentage;
        _notificationConfig.IsVolumeRemovedNotificationSetLocally = false;
        RaisePropertyChanged(nameof(VolumeRemovedSelectedSound));
        RaisePropertyChanged(nameof(VolumeRemovedShowNotification));
        RaisePropertyChanged(nameof(IsVolumeRemovedNotificationSetLocally));
        RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
        RaisePropertyChanged(nameof(VolumeDecreasePercentage));
        ReEvaluateSelectSounds();
        SaveSettingPerSymbol();
        UpdateResetToDefaultsButtonState();
    }

    ///<summary>
    ///Reset the Large Print notification settings to their default/global configuration values.
    /// </summary>
    private void ResetLargePrintToGlobal()
    {
        // Copies the large print values, interval included, from the exchange-level config.
        var exchangeNotifyConfig = ExchangeStorage.GetNotificationConfig(_parentViewModel.Symbol.Exchange);
        _notificationConfig.LargePrintSelectedSound = exchangeNotifyConfig.LargePrintSelectedSound;
        _notificationConfig.LargePrintCustomVoiceText = exchangeNotifyConfig.LargePrintCustomVoiceText;
        _notificationConfig.LargePrintShowNotification = exchangeNotifyConfig.LargePrintShowNotification;
        _notificationConfig.LargePrintSelectedRangeMode = exchangeNotifyConfig.LargePrintSelectedRangeMode;
        _notificationConfig.LargePrintMinValue = exchangeNotifyConfig.LargePrintMinValue;
        _notificationConfig.LargePrintMaxValue = exchangeNotifyConfig.LargePrintMaxValue;
        // The interval is copied in milliseconds, and LargePrintIntervalSec is raised below so the
        // view reads the new value. The _largePrintIntervalSec input field is not changed here.
        _notificationConfig.LargePrintIntervalMs = exchangeNotifyConfig.LargePrintIntervalMs;
        _notificationConfig.IsLargePrintNotificationEnabled = exchangeNotifyConfig.IsLargePrintNotificationEnabled;
        _notificationConfig.IsLargePrintNotificationSetLocally = false;
        RaisePropertyChanged(nameof(LargePrintSelectedSound));
        RaisePropertyChanged(nameof(LargePrintShowNotification));
        RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
        RaisePropertyChanged(nameof(LargePrintSelectedRangeMode));
        RaisePropertyChanged(nameof(LargePrintMinValue));
        RaisePropertyChanged(nameof(LargePrintMaxValue));
        RaisePropertyChanged(nameof(LargePrintIntervalSec));
        RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
        ReEvaluateSelectSounds();
        SaveSettingPerSymbol();
        UpdateResetToDefaultsButtonState();
    }
    ///<summary>
    ///Re-evaluate selected sounds.
    ///</summary>
    private void ReEvaluateSelectSounds()
    {
        // The guard stays on while the backing fields are set directly, so the selector setters
        // cannot mark anything local or disabled during the re-resolve.
        _isUpdatingColl = true;
        _largeVolumeSelectedSound = GetSoundByInternalName(_notificationConfig.LargeVolumeSelectedSound);
        _volumeRemovedSelectedSound = GetSoundByInternalName(_notificationConfig.VolumeRemovedSelectedSound);
        _largePrintSelectedSound = GetSoundByInternalName(_notificationConfig.LargePrintSelectedSound);
        _isUpdatingColl = false;
        // The notifications are raised after the guard is cleared, so a control that writes the
        // item back afterwards reaches the setter, where RaiseAndSetIfChanged sees no change and
        // returns.
        RaisePropertyChanged(nameof(LargeVolumeSelectedSound));
        RaisePropertyChanged(nameof(VolumeRemovedSelectedSound));
        RaisePropertyChanged(nameof(LargePrintSelectedSound));
        if (_customVoiceSoundOption is not null)
            _customVoiceSoundOption.HasVoiceText = IsCustomVoice();
        // Raising Sounds lets item templates pick up the changed HasVoiceText.
        RaisePropertyChanged(nameof(Sounds));
    }
    ///<summary>
    ///Saves the updated settings for the DOM, ensuring any changes are properly applied and persisted.
    ///</summary>
    private void SaveSettingPerSymbol()
    {
        // The instrument's hash code is the storage key, and -1 is used when no symbol is set.
        var symbolHash = _parentViewModel.Symbol?.GetHashCode() ?? -1;
        // The DOM's whole user settings are stored, not just the notification part, and not a
        // copy, so the DOM keeps the settings the dialog's other pages edit.
        DOMUserConfig.AddOrUpdateSettings(symbolHash, _parentViewModel.UserSettings, true);
    }
    #endregion
    #region Sound operations
    ///<summary>
    ///Loads and configures sound options for notifications, including sound names and voice options.
    ///<para>Sets up sound playback commands, deletion commands, and manages the sound collection.</para>
    ///<para>Only adds voice options if voices are available on the platform.</para>
    /// </summary>
    private void LoadSounds()
    {
        // Provider sounds marked as system are skipped. Only the remaining ones become selectable
        // entries.
        var sounds = ProgramCore.SoundsProvider.GetSounds();
        // The capacity leaves room for the voice option and the upload option appended below.
        var builtInSounds = new System.Collections.Generic.List<SoundInfoViewModel>(sounds.Length + 2);
        // Sorted by name length, then by name ignoring case. For example "Alarm", "Bell" and
        // "beep" end up as "beep", "Bell", "Alarm".
        foreach (var sound in sounds.Where(s => !s.IsSystem).OrderBy(s => s.Name.Length).ThenBy(s => s.Name, StringComparer.InvariantCultureIgnoreCase))
        {
            var soundOption = new SoundInfoViewModel
            {
                InternalName = sound.Name,
                Name = sound.Name,
                IsSystem = sound.IsSystem
            };

            // Each lambda captures its own soundOption, so play and delete act on the item they
            // are attached to.
            soundOption.PlayCommand = ReactiveCommand.Create(() => PlayPreview(soundOption));
            soundOption.DeleteCommand = ReactiveCommand.CreateFromTask(() => DeleteAsync(soundOption));
            builtInSounds.Add(soundOption);
        }

        // The voice entry is offered when the platform reports any voice, and on macOS even when
        // none are reported.
        if (ProgramCore.VoiceProvider.GetVoices().Length != 0 || ProgramCore.IsMacOS)
        {
            var voiceOption = new SoundInfoViewModel
            {
                InternalName = "CustomVoice",
                Name = ProgramCore.NotificationProvider.CustomVoiceName,
                IsVoice = true,
                DeleteCommand = ReactiveCommand.Create(DeleteVoicePreview),
                EditCommand = ReactiveCommand.Create<Task>(EditVoiceAsync)
            };
            voiceOption.PlayCommand = ReactiveCommand.Create(() => PlayPreview(voiceOption));
            builtInSounds.Add(voiceOption);
            _customVoiceSoundOption = voiceOption;
        }

        // Always added last, so an upload action sits at the end of the list and the list has at
        // least one item.
        var uploadSoundOption = new SoundInfoViewModel
        {
            InternalName = "UploadTriggerName",
            Name = ProgramCore.Localizer["UploadSound"],
            IsUploadTrigger = true,
            UploadSoundCommand = ReactiveCommand.Create(UploadNewSoundAsync)
        };
        builtInSounds.Add(uploadSoundOption);

        // The collection swap runs under the guard because bound selectors may push a selection
        // while their items change.
        _isUpdatingColl = true;
        Sounds = new ObservableCollection<SoundInfoViewModel>(builtInSounds);
        RaisePropertyChanged(nameof(Sounds));
        _isUpdatingColl = false;

        // Saved names that no longer match an item, for example a sound deleted on disk, are
        // cleared in the config. The comparisons are ordinal, so names differing only in case do
        // not match.
        if (_notificationConfig.LargeVolumeSelectedSound is not null && Sounds.All(s => !string.Equals(s.InternalName, _notificationConfig.LargeVolumeSelectedSound, StringComparison.Ordinal)))
            _notificationConfig.LargeVolumeSelectedSound = null;
        if (_notificationConfig.VolumeRemovedSelectedSound is not null && Sounds.All(s => !string.Equals(s.InternalName, _notificationConfig.VolumeRemovedSelectedSound, StringComparison.Ordinal)))
            _notificationConfig.VolumeRemovedSelectedSound = null;
        if (_notificationConfig.LargePrintSelectedSound is not null && Sounds.All(s => !string.Equals(s.InternalName, _notificationConfig.LargePrintSelectedSound, StringComparison.Ordinal)))
            _notificationConfig.LargePrintSelectedSound = null;

        // The selectors are then re-resolved. A null name falls back to the first item, which can
        // be the upload option when no sounds and no voice exist.
        _largeVolumeSelectedSound = GetSoundByInternalName(_notificationConfig.LargeVolumeSelectedSound);
        _volumeRemovedSelectedSound = GetSoundByInternalName(_notificationConfig.VolumeRemovedSelectedSound);
        _largePrintSelectedSound = GetSoundByInternalName(_notificationConfig.LargePrintSelectedSound);
        RaisePropertyChanged(nameof(LargePrintSelectedSound));
        RaisePropertyChanged(nameof(VolumeRemovedSelectedSound));
        RaisePropertyChanged(nameof(LargeVolumeSelectedSound));
        UpdateResetToDefaultsButtonState();
    }
    ///<summary>
    ///Updates the state of the Reset to Defaults button on the DOM window.
    ///</summary>
    private void UpdateResetToDefaultsButtonState()
    {
        // Callers may be running off the UI thread, such as code after ConfigureAwait(false) in
        // DeleteAsync or EditVoiceAsync. In that case the method re-posts itself to the UI thread,
        // where the check then passes.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(UpdateResetToDefaultsButtonState);
            return;
        }
        // Does nothing if the window's DataContext is not the settings window view model.
        if (_parentWindow?.DataContext is DOMSettingsWindowViewModel viewModel)
            viewModel.UpdateResetToDefaultsButtonState();
    }
    ///<summary>
    ///Triggers a preview notification for a sound option.
    ///<para>Used to preview custom sound and voice notifications when the user selects a sound in context menu settings.</para>
    ///</summary>
    ///<param name="viewModel">The sound option containing notification configurations.</param>
    private void PlayPreview(SoundInfoViewModel viewModel)
    {
        // Voice previews speak the text chosen for the active field, so the same voice item can
        // sound different depending on which selector is active.
        if (viewModel is null) return;
        if (viewModel.IsVoice)
        {
            var customVoiceText = GetCustomVoice();
            // When ActiveField matches no selector, customVoiceText is null.
            ProgramCore.NotificationProvider.TriggerPreviewVoiceNotification(ActiveField, customVoiceText, _parentViewModel.Symbol.Exchange, null);
        }
        else
        {
            // A file sound is previewed by its internal name, the same value the config stores.
            ProgramCore.NotificationProvider.TriggerPreviewSoundNotification(viewModel.InternalName);
        }
    }
    ///<summary>
    ///Stops any currently active preview sound playback and resets the preview state.
    ///</summary>
    private void CleanUpPreviewSoundIfAny()
    {
        // Returns at once when no preview item is tracked. Otherwise the item's playing flag is
        // cleared before playback is stopped.
        if (_lastSelectedPreviewSound is null) return;
        _lastSelectedPreviewSound.IsPlaying = false;
        _lastSelectedPreviewSound = null;
        ProgramCore.NotificationProvider.StopPreview();
    }
    ///<summary>
    ///Deletes the specified sound option.
    ///</summary>
    ///<param name="soundOption">The sound option to delete.</param>
    private async Task DeleteAsync(SoundInfoViewModel soundOption)
    {
        // Nothing changes unless the user confirms with Yes.
        var message = new MessageBox(ProgramCore.Localizer["DeleteSoundConfirmation"], ProgramCore.Localizer["Deletion"], MessageBox.ButtonsType.YesNo, MessageBox.ConfirmationType.Removing);
        var messageResult = await message.ShowDialog<bool>(_parentWindow).ConfigureAwait(false);
        if (messageResult)
        {
            // Any preview is stopped before the sound is removed through the provider.
            CleanUpPreviewSoundIfAny();
            ProgramCore.SoundsProvider.Delete(soundOption.InternalName);
            // The deleted name is passed to NotificationSoundDeletionRepair.Apply before the list
            // is rebuilt.
            NotificationSoundDeletionRepair.Apply(soundOption.InternalName);
            // Reloading drops the deleted item and clears any selector config that still named it,
            // so those selectors fall back to the first item.
            LoadSounds();
        }
    }
    ///<summary>
    ///Opens a dialog for editing a custom text for voice notification.
    ///</summary>
    private async Task EditVoiceAsync()
    {
        var window = new VoiceTextEditWindow();
        // The editor is prefilled with the active field's custom text, or its localized default
        // when none is set.
        var vm = new VoiceTextEditViewModel { Text = GetCustomVoice() };
        window.DataContext = vm;
        await window.ShowDialog(_parentWindow).ConfigureAwait(false);
        // Cancelling the dialog leaves the config untouched.
        if (vm.AreChangeApplied)
        {
            SetCustomVoice(vm.Text);
            RaisePropertyChanged(nameof(Sounds));
        }
    }
    ///<summary>
    ///Sets up a custom voice text for notifications based on the active field.
    ///</summary>
    ///<param name="voiceText">The changed custom voice text to be set for notifications.</param>
    private void SetCustomVoice(string? voiceText)
    {
        // Trimming turns "  Hello " into "Hello", but whitespace-only text becomes an empty string
        // rather than null. It then counts as custom text in IsCustomVoice and is returned instead
        // of the default by GetCustomVoice.
        voiceText = voiceText?.Trim();
        // Only the group of the active field is changed, and that group is marked local and
        // switched off.
        switch (ActiveField)
        {
            case nameof(LargeVolumeSelectedSound):
                _notificationConfig.LargeVolumeCustomVoiceText = voiceText;
                _notificationConfig.IsLargeVolumeNotificationSetLocally = true;
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationSetLocally));
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                break;
            case nameof(VolumeRemovedSelectedSound):
                _notificationConfig.VolumeRemovedCustomVoiceText = voiceText;
                _notificationConfig.IsVolumeRemovedNotificationSetLocally = true;
                _notificationConfig.IsVolumeRemovedNotificationEnabled = false;
                RaisePropertyChanged(nameof(IsVolumeRemovedNotificationSetLocally));
                RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
                break;
            case nameof(LargePrintSelectedSound):
                _notificationConfig.LargePrintCustomVoiceText = voiceText;
                _notificationConfig.IsLargePrintNotificationSetLocally = true;
                _notificationConfig.IsLargePrintNotificationEnabled = false;
                RaisePropertyChanged(nameof(IsLargePrintNotificationSetLocally));
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                break;
        }
        // Runs even when ActiveField matches no case, in which case the unchanged settings are
        // stored again.
        SaveSettingPerSymbol();
        UpdateResetToDefaultsButtonState();
    }
    ///<summary>
    ///Retrieves the custom voice text string for notifications based on the active field.
    ///</summary>
    string? GetCustomVoice()
    {
        // A null custom text falls back to the group's localized default phrase. An unmatched
        // ActiveField gives null.
        return ActiveField switch
        {
            nameof(LargeVolumeSelectedSound) => _notificationConfig.LargeVolumeCustomVoiceText ?? ProgramCore.Localizer["LargeVolumeDefaultVoiceNotification"],
            nameof(VolumeRemovedSelectedSound) => _notificationConfig.VolumeRemovedCustomVoiceText ?? ProgramCore.Localizer["VolumeRemovedDefaultVoiceNotification"],
            nameof(LargePrintSelectedSound) => _notificationConfig.LargePrintCustomVoiceText ?? ProgramCore.Localizer["LargePrintDefaultVoiceNotification"],
            _ => null,
        };
    }
    ///<summary>
    ///Deletes (resets) the currently active custom voice text used for notifications.
    ///</summary>
    private void DeleteVoicePreview()
    {
        // Passing null makes GetCustomVoice return the default phrase again for the active field.
        SetCustomVoice(null);
        if (_customVoiceSoundOption is not null)
            _customVoiceSoundOption.HasVoiceText = false;
        RaisePropertyChanged(nameof(Sounds));
    }

    /// <summary>
    /// The single voice entry created by LoadSounds. It stays null when no voice option was added.
    /// </summary>
    private SoundInfoViewModel? _customVoiceSoundOption;

    ///<summary>
    ///Gets whether or not the custom voice text is set for the active field.
    ///</summary>
    private bool IsCustomVoice()
    {
        // True only when the active group holds its own text, even an empty one. The localized
        // default does not count.
        return ActiveField switch
        {
            nameof(LargeVolumeSelectedSound) => _notificationConfig.LargeVolumeCustomVoiceText is not null,
            nameof(VolumeRemovedSelectedSound) => _notificationConfig.VolumeRemovedCustomVoiceText is not null,
            nameof(LargePrintSelectedSound) => _notificationConfig.LargePrintCustomVoiceText is not null,
            _ => false,
        };
    }
    ///<summary>
    ///A wrapper for uploading new notification sound.
    ///</summary>
    private async void UploadNewSoundAsync()
    {
        // The continuation resumes on the captured UI context, so the list and selectors are updated on the UI thread.
        var (isUploaded, soundName) = await ProgramCore.SoundsProvider.UploadNewSoundAsync().ConfigureAwait(true);
        // A cancelled or failed upload leaves the list and the selections unchanged.
        if (!isUploaded) return;
        // The list is rebuilt so the uploaded file appears as a new item with its own commands.
        LoadSounds();
        // Select an appropriate sound for this widget
        var newSoundVm = Sounds.FirstOrDefault(s => s.InternalName == soundName);
        // Stops when no item carries the returned name, for example when the provider filtered it
        // out as a system sound.
        if (newSoundVm is null) return;
        // The new sound is assigned through the public setter of the active group. That saves it
        // and switches the group off like a manual pick. With no matching ActiveField, the sound
        // is only added to the list.
        switch (ActiveField)
        {
            case nameof(LargeVolumeSelectedSound):
                LargeVolumeSelectedSound = newSoundVm;
                break;
            case nameof(VolumeRemovedSelectedSound):
                VolumeRemovedSelectedSound = newSoundVm;
                break;
            case nameof(LargePrintSelectedSound):
                LargePrintSelectedSound = newSoundVm;
                break;
        }
    }
    ///<summary>
    ///Retrieves a soundVM by matching its internal name. Returns the first sound if no match is found.
    ///</summary>
    ///<param name="internalName">The internal name of the sound to find.</param>
    private SoundInfoViewModel? GetSoundByInternalName(string? internalName)
    {
        // Ordinal matching, with the first list item as the fallback for null or unknown names. It
        // returns null only if Sounds is empty.
        return Sounds.FirstOrDefault(s => string.Equals(s.InternalName, internalName, StringComparison.Ordinal)) ?? Sounds.FirstOrDefault();
    }
    #endregion
}
