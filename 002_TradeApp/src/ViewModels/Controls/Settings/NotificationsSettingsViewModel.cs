/*
 * Binds the notification settings page to the shared notification configuration. Most properties
 * read and write that config object directly. Each per-event sound choice is held in a field that
 * points to an entry of the Sounds list, and is written back to config as that entry's internal
 * name. The constructor loads installed voices first, then the sound list (which depends on the
 * voice count), then the exchange list, whose selected entry gets its own per-exchange settings
 * view model. Custom voice text, previews and uploads act on whichever sound property ActiveField
 * names, so the view must set ActiveField before invoking them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using DynamicData;
using EnumsNET;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using TradeApp.Windows;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.Settings;

/// <summary>
/// Acts as the parent of NotificationExchangeSettingsViewModel: it passes itself to that view model
/// and to every exchange item, and it tells the child when the sound list changes through
/// RaiseSoundsChanged.
/// </summary>
internal sealed class NotificationsSettingsViewModel : ViewModelBase
{
	/// <summary>
	/// The application-wide notification settings, taken from the config manager in the
	/// constructor. Every setter below writes straight into this object, so a change applies as
	/// soon as the control changes and no save step exists here.
	/// </summary>
	private readonly NotificationConfig _config;

	private VoiceInfoViewModel? _selectedVoice;

	/// <summary>
	/// The "CustomVoice" entry of Sounds. It stays null when LoadSounds did not add that entry,
	/// which happens when no voice is installed and the platform is not macOS. Code that uses it
	/// therefore checks for null first.
	/// </summary>
	private SoundInfoViewModel? _customVoiceSound;

	private SoundInfoViewModel? _chartSignalLevelsSelectedSound;

	private NotificationExchangeSettingsViewModel? _exchangeSettings;

	private SoundInfoViewModel? _alertSelectedSound;

	private SoundInfoViewModel? _breakingAlertSelectedSound;

	private SoundInfoViewModel? _orderBookSignalLevelsSelectedSound;

	private SoundInfoViewModel? _orderExecutionSelectedSound;

	private SoundInfoViewModel? _orderPlacementSelectedSound;

	private SoundInfoViewModel? _orderRemovalSelectedSound;

	private SoundInfoViewModel? _sLTPExecutionSelectedSound;

	private SoundInfoViewModel? _diagonalTrendlineIntersectionSelectedSound;

	private SoundInfoViewModel? _listingSelectedSound;

	private SoundInfoViewModel? _newChartKlineSelectedSound;

	/// <summary>
	/// Holds the name of a sound property, for example "AlertSelectedSound". It is matched by exact
	/// string in HasCustomVoiceText, GetCustomVoiceText, SetCustomVoiceText and UploadNewSound, so
	/// a new sound property must be added to all four switches. It starts as an empty string, and
	/// then every switch takes its default branch.
	/// </summary>
	private string _activeField;

	/// <summary>
	/// This flag is true only while LoadSounds swaps in a new Sounds list and notifies observers.
	/// All sound setters ignore calls made in that window, so any value pushed in during the swap
	/// cannot overwrite the names stored in config.
	/// </summary>
	private bool _isSoundsLoaded;

	private bool _isTeamAlertsItemsVisible;

	/// <summary>
	/// This is static and reads the current product context on each access, so it can be bound
	/// without an instance value.
	/// </summary>
	public static bool IsCryptoMode => ProductContext.Current.IsCrypto;

	public bool IsTeamAlertsItemsVisible
	{
		get
		{
			return _isTeamAlertsItemsVisible;
		}
		set
		{
			if (_isTeamAlertsItemsVisible != value)
			{
				_isTeamAlertsItemsVisible = value;
				RaisePropertyChanged("IsTeamAlertsItemsVisible");
			}
		}
	}

	/// <summary>
	/// Setting this raises no change notification. Its one side effect is to refresh the custom
	/// voice entry's HasVoiceText for the newly active field. That way the single shared
	/// "CustomVoice" item shows whether the field being edited has its own text.
	/// </summary>
	public string ActiveField
	{
		get
		{
			return _activeField;
		}
		set
		{
			_activeField = value;
			if (_customVoiceSound != null)
			{
				_customVoiceSound.HasVoiceText = HasCustomVoiceText();
			}
		}
	}

	/// <summary>
	/// Replaced as a whole by LoadVoices, with a manual notification, rather than changed in place.
	/// The last item is always the add-voice trigger, not a real voice.
	/// </summary>
	public ObservableCollection<VoiceInfoViewModel> Voices { get; private set; } = null;

	/// <summary>
	/// Voice selection is hidden on macOS. On that platform LoadSounds still adds the custom voice
	/// entry, regardless of how many voices are installed.
	/// </summary>
	public bool IsVoiceSelectionVisible => !ProgramCore.IsMacOS;

	public ObservableCollection<SoundInfoViewModel> Sounds { get; private set; } = null;

	public ObservableCollection<NotificationConfigExchangeItem> Exchanges { get; private set; } = null;

	public VoiceInfoViewModel? SelectedVoice
	{
		get
		{
			return _selectedVoice;
		}
		set
		{
			// The change is handled only when the reference actually changes. The config keeps
			// only the voice name, which GetVoiceByName matches again on the next load. A null
			// selection stores null, and the next load then falls back to the first voice.
			if (RaiseAndSetIfChanged(ref _selectedVoice, value, "SelectedVoice"))
			{
				_config.SelectedVoice = value?.Name;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? ChartSignalLevelsSelectedSound
	{
		get
		{
			return _chartSignalLevelsSelectedSound;
		}
		set
		{
			// This pattern repeats for every sound property below. The value is rejected while
			// _isSoundsLoaded is set. Otherwise the config keeps the entry's InternalName rather
			// than the displayed Name, because the custom voice and upload entries have a
			// localized Name but a fixed InternalName.
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _chartSignalLevelsSelectedSound, value, "ChartSignalLevelsSelectedSound"))
			{
				_config.ChartSignalLevelsSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	/// <summary>
	/// This is a pass-through to config with no backing field. Unlike most boolean toggles here, it
	/// does not stop a running preview.
	/// </summary>
	public bool ChartSignalLevelsShowNotification
	{
		get
		{
			return _config.ChartSignalLevelsShowNotification;
		}
		set
		{
			if (value != _config.ChartSignalLevelsShowNotification)
			{
				_config.ChartSignalLevelsShowNotification = value;
				RaisePropertyChanged("ChartSignalLevelsShowNotification");
			}
		}
	}

	public SoundInfoViewModel? OrderBookSignalLevelsSelectedSound
	{
		get
		{
			return _orderBookSignalLevelsSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _orderBookSignalLevelsSelectedSound, value, "OrderBookSignalLevelsSelectedSound"))
			{
				_config.OrderBookSignalLevelsSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool OrderBookSignalLevelsShowNotification
	{
		get
		{
			return _config.OrderBookSignalLevelsShowNotification;
		}
		set
		{
			if (_config.OrderBookSignalLevelsShowNotification != value)
			{
				_config.OrderBookSignalLevelsShowNotification = value;
				RaisePropertyChanged("OrderBookSignalLevelsShowNotification");
			}
		}
	}

	public SoundInfoViewModel? AlertSelectedSound
	{
		get
		{
			return _alertSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _alertSelectedSound, value, "AlertSelectedSound"))
			{
				_config.AlertSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	/// <summary>
	/// This pattern repeats for the enable flags below. It writes config, notifies, and stops any
	/// preview that was started under the old setting.
	/// </summary>
	public bool IsAlertNotificationEnabled
	{
		get
		{
			return _config.IsAlertNotificationEnabled;
		}
		set
		{
			if (_config.IsAlertNotificationEnabled != value)
			{
				_config.IsAlertNotificationEnabled = value;
				RaisePropertyChanged("IsAlertNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? BreakingAlertSelectedSound
	{
		get
		{
			return _breakingAlertSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _breakingAlertSelectedSound, value, "BreakingAlertSelectedSound"))
			{
				_config.BreakingAlertSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsBreakingAlertNotificationEnabled
	{
		get
		{
			return _config.IsBreakingAlertNotificationEnabled;
		}
		set
		{
			if (_config.IsBreakingAlertNotificationEnabled != value)
			{
				_config.IsBreakingAlertNotificationEnabled = value;
				RaisePropertyChanged("IsBreakingAlertNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? OrderExecutionSelectedSound
	{
		get
		{
			return _orderExecutionSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _orderExecutionSelectedSound, value, "OrderExecutionSelectedSound"))
			{
				_config.OrderExecutionSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsOrderPartialExecutionNotificationEnabled
	{
		get
		{
			return _config.IsOrderPartialExecutionNotificationEnabled;
		}
		set
		{
			if (_config.IsOrderPartialExecutionNotificationEnabled != value)
			{
				_config.IsOrderPartialExecutionNotificationEnabled = value;
				RaisePropertyChanged("IsOrderPartialExecutionNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsOrderExecutionNotificationEnabled
	{
		get
		{
			return _config.IsOrderExecutionNotificationEnabled;
		}
		set
		{
			if (_config.IsOrderExecutionNotificationEnabled != value)
			{
				_config.IsOrderExecutionNotificationEnabled = value;
				RaisePropertyChanged("IsOrderExecutionNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? OrderPlacementSelectedSound
	{
		get
		{
			return _orderPlacementSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _orderPlacementSelectedSound, value, "OrderPlacementSelectedSound"))
			{
				_config.OrderPlacementSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsOrderPlacementNotificationEnabled
	{
		get
		{
			return _config.IsOrderPlacementNotificationEnabled;
		}
		set
		{
			if (_config.IsOrderPlacementNotificationEnabled != value)
			{
				_config.IsOrderPlacementNotificationEnabled = value;
				RaisePropertyChanged("IsOrderPlacementNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? OrderRemovalSelectedSound
	{
		get
		{
			return _orderRemovalSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _orderRemovalSelectedSound, value, "OrderRemovalSelectedSound"))
			{
				_config.OrderRemovalSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsOrderRemovalNotificationEnabled
	{
		get
		{
			return _config.IsOrderRemovalNotificationEnabled;
		}
		set
		{
			if (_config.IsOrderRemovalNotificationEnabled != value)
			{
				_config.IsOrderRemovalNotificationEnabled = value;
				RaisePropertyChanged("IsOrderRemovalNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? SLTPExecutionSelectedSound
	{
		get
		{
			return _sLTPExecutionSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _sLTPExecutionSelectedSound, value, "SLTPExecutionSelectedSound"))
			{
				_config.SLTPExecutionSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsSLTPExecutionNotificationEnabled
	{
		get
		{
			return _config.IsSLTPExecutionNotificationEnabled;
		}
		set
		{
			if (_config.IsSLTPExecutionNotificationEnabled != value)
			{
				_config.IsSLTPExecutionNotificationEnabled = value;
				RaisePropertyChanged("IsSLTPExecutionNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? DiagonalTrendlineIntersectionSelectedSound
	{
		get
		{
			return _diagonalTrendlineIntersectionSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _diagonalTrendlineIntersectionSelectedSound, value, "DiagonalTrendlineIntersectionSelectedSound"))
			{
				_config.DiagonalTrendlineIntersectionSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsDiagonalTrendlineIntersectionNotificationEnabled
	{
		get
		{
			return _config.IsDiagonalTrendlineIntersectionNotificationEnabled;
		}
		set
		{
			if (_config.IsDiagonalTrendlineIntersectionNotificationEnabled != value)
			{
				_config.IsDiagonalTrendlineIntersectionNotificationEnabled = value;
				RaisePropertyChanged("IsDiagonalTrendlineIntersectionNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? ListingSelectedSound
	{
		get
		{
			return _listingSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _listingSelectedSound, value, "ListingSelectedSound"))
			{
				_config.ListingSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	/// <summary>
	/// The config stores the listing time frames as a set that can only be toggled. The setter
	/// toggles only when the current state differs from the requested one, so the toggle behaves as
	/// a plain set. Example: the Hour frame is on and true is assigned, so nothing is toggled and
	/// no notification is raised.
	/// </summary>
	public bool HasSixtyMinutesListingNotificationTimeFrame
	{
		get
		{
			return _config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.Hour);
		}
		set
		{
			if (_config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.Hour) != value)
			{
				_config.ToggleListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.Hour);
				RaisePropertyChanged("HasSixtyMinutesListingNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasFifteenMinutesListingNotificationTimeFrame
	{
		get
		{
			return _config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.FifteenMinutes);
		}
		set
		{
			if (_config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.FifteenMinutes) != value)
			{
				_config.ToggleListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.FifteenMinutes);
				RaisePropertyChanged("HasFifteenMinutesListingNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasFiveMinutesListingNotificationTimeFrame
	{
		get
		{
			return _config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.FiveMinutes);
		}
		set
		{
			if (_config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.FiveMinutes) != value)
			{
				_config.ToggleListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.FiveMinutes);
				RaisePropertyChanged("HasFiveMinutesListingNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasOnListingNotificationTimeFrame
	{
		get
		{
			return _config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.Listing);
		}
		set
		{
			if (_config.HasListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.Listing) != value)
			{
				_config.ToggleListingNotificationTimeFrame(TimeToListingNotificationTimeFrame.Listing);
				RaisePropertyChanged("HasOnListingNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool ListingShowNotification
	{
		get
		{
			return _config.ShowListingNotification;
		}
		set
		{
			if (_config.ShowListingNotification != value)
			{
				_config.ShowListingNotification = value;
				// The same flag is copied into the tables configuration, so the two settings stay
				// in step whenever this one is changed here.
				ProgramCore.ConfigManager.Tables.IsNotifyAllListings = value;
				RaisePropertyChanged("ListingShowNotification");
			}
		}
	}

	public bool IsListingNotificationEnabled
	{
		get
		{
			return _config.IsListingNotificationEnabled;
		}
		set
		{
			if (_config.IsListingNotificationEnabled != value)
			{
				_config.IsListingNotificationEnabled = value;
				RaisePropertyChanged("IsListingNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public SoundInfoViewModel? NewChartKlineSelectedSound
	{
		get
		{
			return _newChartKlineSelectedSound;
		}
		set
		{
			if (!_isSoundsLoaded && RaiseAndSetIfChanged(ref _newChartKlineSelectedSound, value, "NewChartKlineSelectedSound"))
			{
				_config.NewChartKlineSelectedSound = value?.InternalName;
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool IsNewChartKlineNotificationEnabled
	{
		get
		{
			return _config.IsNewChartKlineNotificationEnabled;
		}
		set
		{
			if (_config.IsNewChartKlineNotificationEnabled != value)
			{
				_config.IsNewChartKlineNotificationEnabled = value;
				RaisePropertyChanged("IsNewChartKlineNotificationEnabled");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	/// <summary>
	/// The config field is a plain int, so the nullable type exists for the bound input. A cleared
	/// input arrives as null and is stored as 0.
	/// </summary>
	public int? NewChartKlineNotificationTimeout
	{
		get
		{
			return _config.NewChartKlineNotificationTimeout;
		}
		set
		{
			int newChartKlineNotificationTimeout = _config.NewChartKlineNotificationTimeout;
			int? num = value;
			// A null value always passes this test, even when the config already holds 0. Example:
			// config is 10 and null arrives, so 0 is written and a notification is raised. Config
			// is 10 and 10 arrives, so nothing happens.
			if ((newChartKlineNotificationTimeout != num.GetValueOrDefault()) || !num.HasValue)
			{
				_config.NewChartKlineNotificationTimeout = value ?? 0;
				RaisePropertyChanged("NewChartKlineNotificationTimeout");
			}
		}
	}

	/// <summary>
	/// The new-kline time frames use the same toggle-as-set pattern as the listing frames, but with
	/// their own NotificationTimeFrame enum and config set.
	/// </summary>
	public bool HasFiveMinutesNewChartKlineNotificationTimeFrame
	{
		get
		{
			return _config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FiveMinutes);
		}
		set
		{
			if (_config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FiveMinutes) != value)
			{
				_config.ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FiveMinutes);
				RaisePropertyChanged("HasFiveMinutesNewChartKlineNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasFifteenMinutesNewChartKlineNotificationTimeFrame
	{
		get
		{
			return _config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FifteenMinutes);
		}
		set
		{
			if (_config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FifteenMinutes) != value)
			{
				_config.ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FifteenMinutes);
				RaisePropertyChanged("HasFifteenMinutesNewChartKlineNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasThirtyMinutesNewChartKlineNotificationTimeFrame
	{
		get
		{
			return _config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.ThirtyMinutes);
		}
		set
		{
			if (_config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.ThirtyMinutes) != value)
			{
				_config.ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame.ThirtyMinutes);
				RaisePropertyChanged("HasThirtyMinutesNewChartKlineNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasOneHourNewChartKlineNotificationTimeFrame
	{
		get
		{
			return _config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.Hour);
		}
		set
		{
			if (_config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.Hour) != value)
			{
				_config.ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame.Hour);
				RaisePropertyChanged("HasOneHourNewChartKlineNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasFourHoursNewChartKlineNotificationTimeFrame
	{
		get
		{
			return _config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FourHours);
		}
		set
		{
			if (_config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FourHours) != value)
			{
				_config.ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame.FourHours);
				RaisePropertyChanged("HasFourHoursNewChartKlineNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	public bool HasOneDayNewChartKlineNotificationTimeFrame
	{
		get
		{
			return _config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.Day);
		}
		set
		{
			if (_config.HasNewChartKlineNotificationTimeFrame(NotificationTimeFrame.Day) != value)
			{
				_config.ToggleNewChartKlineNotificationTimeFrame(NotificationTimeFrame.Day);
				RaisePropertyChanged("HasOneDayNewChartKlineNotificationTimeFrame");
				ProgramCore.NotificationProvider.StopPreview();
			}
		}
	}

	/// <summary>
	/// Assigning here always raises a notification, even when the same instance is assigned again.
	/// SelectExchange assigns a fresh instance each time.
	/// </summary>
	public NotificationExchangeSettingsViewModel? ExchangeSettings
	{
		get
		{
			return _exchangeSettings;
		}
		set
		{
			_exchangeSettings = value;
			RaisePropertyChanged("ExchangeSettings");
		}
	}

	/// <summary>
	/// Despite the name, this runs synchronously. It skips rebuilding the settings only when the
	/// clicked item is already checked and its exchange is already the one shown. In every other
	/// case the panel is rebuilt.
	/// </summary>
	public void SelectExchangeAsync(NotificationConfigExchangeItem selectedExchange)
	{
		if (!selectedExchange.IsChecked || ExchangeSettings?.ExchangeType != selectedExchange.ExchangeType)
		{
			SelectExchange(selectedExchange);
		}
	}

	/// <summary>
	/// Every other item is unchecked. The selected item's own checked state is left as the caller
	/// set it. The exchange settings view model is then recreated, so any state it held for the
	/// previous exchange is dropped.
	/// </summary>
	public void SelectExchange(NotificationConfigExchangeItem selectedExchange)
	{
		foreach (NotificationConfigExchangeItem exchange in Exchanges)
		{
			if (exchange != selectedExchange)
			{
				exchange.IsChecked = false;
			}
		}
		ExchangeSettings = new NotificationExchangeSettingsViewModel(selectedExchange.ExchangeType, this);
	}

	/// <summary>
	/// Matching is ordinal and case-sensitive on InternalName. When nothing matches, including when
	/// the name is null and no entry's InternalName is null, the first entry is returned. After
	/// LoadSounds, Sounds always holds at least the upload trigger, so a stale or deleted sound
	/// name still resolves to some entry.
	/// </summary>
	public SoundInfoViewModel? GetSound(string name)
	{
		return Sounds.FirstOrDefault((SoundInfoViewModel s) => string.Equals(s.InternalName, name, StringComparison.Ordinal)) ?? Sounds.FirstOrDefault();
	}

	/// <summary>
	/// Clamps the timeout to the range 5 to 60. For example, 3 becomes 5, 90 becomes 60 and 30
	/// stays 30. A stored 0, which is what a cleared input leaves behind, becomes 5. The result
	/// goes back through the property setter, so config is written and a notification is raised.
	/// </summary>
	public void EnsureNewChartKlineNotificationTimeoutIsInRange()
	{
		int? newChartKlineNotificationTimeout = NewChartKlineNotificationTimeout;
		NewChartKlineNotificationTimeout = ((!newChartKlineNotificationTimeout.HasValue) ? NewChartKlineNotificationTimeout : Math.Min(Math.Max(newChartKlineNotificationTimeout.GetValueOrDefault(), 5), 60));
	}

	/// <summary>
	/// Rebuilds the voice list from the voice provider and selects the voice stored in config. The
	/// constructor refreshes the provider's installed voices cache before calling this.
	/// </summary>
	public void LoadVoices()
	{
		Voices = new ObservableCollection<VoiceInfoViewModel>();
		Voices.AddRange(from v in ProgramCore.VoiceProvider.GetVoices()
			select CreateVoiceViewModel(v));
		// The add-voice trigger is appended after the real voices, so Voices.Count > 1 means at
		// least one real voice is installed. LoadSounds relies on that test.
		Voices.Add(new VoiceInfoViewModel
		{
			Name = ProgramCore.Localizer["AddVoice"],
			IsAddTrigger = true,
			AddTriggerCommand = ReactiveCommand.Create(delegate
			{
				// This opens the Windows language settings page through the shell, where the user
				// can install more voices.
				Process.Start(new ProcessStartInfo
				{
					FileName = "ms-settings:regionlanguage",
					UseShellExecute = true
				});
			})
		});
		RaisePropertyChanged("Voices");
		// The field is assigned directly, bypassing the setter, so loading neither writes back to
		// config nor stops a preview. When the stored name is not found, the first item is
		// selected. If no voice is installed, that first item is the add trigger.
		_selectedVoice = GetVoiceByName(_config.SelectedVoice);
		RaisePropertyChanged("SelectedVoice");
	}

	/// <summary>
	/// Rebuilds Sounds in this order: user sounds, an optional custom voice entry, then the upload
	/// trigger. It then re-resolves every per-event selection from the names in config. The
	/// per-exchange view model is told to refresh as well, so its own selections follow the new
	/// list.
	/// </summary>
	public void LoadSounds()
	{
		SoundInfo[] sounds = ProgramCore.SoundsProvider.GetSounds();
		ObservableCollection<SoundInfoViewModel> sounds2 = new ObservableCollection<SoundInfoViewModel>();
		// System sounds are filtered out, so every entry created here has IsSystem false. Sorting
		// is by name length, then by name ignoring case. Example: "b", "A", "ab" sort to "A", "b",
		// "ab", because both one-letter names come before the two-letter one.
		foreach (SoundInfo s2 in sounds.Where((SoundInfo s) => !s.IsSystem).OrderBy((SoundInfo s) => s.Name.Length).ThenBy((SoundInfo s) => s.Name, StringComparer.InvariantCultureIgnoreCase))
		{
			SoundInfoViewModel soundInfoViewModel = new SoundInfoViewModel
			{
				InternalName = s2.Name,
				Name = s2.Name,
				IsSystem = s2.IsSystem
			};
			soundInfoViewModel.PlayCommand = ReactiveCommand.Create(delegate
			{
				SoundClicked(soundInfoViewModel);
			});
			soundInfoViewModel.DeleteCommand = ReactiveCommand.CreateFromTask(() => DeleteSoundDialog(soundInfoViewModel));
			sounds2.Add(soundInfoViewModel);
		}
		// The custom voice entry appears only when LoadVoices found a real voice, or on macOS.
		// This is why LoadVoices must run first.
		if (Voices.Count > 1 || ProgramCore.IsMacOS)
		{
			SoundInfoViewModel soundInfoViewModel2 = new SoundInfoViewModel
			{
				InternalName = "CustomVoice",
				Name = ProgramCore.NotificationProvider.CustomVoiceName,
				IsVoice = true,
				DeleteCommand = ReactiveCommand.Create(CustomVoiceDelete),
				EditCommand = ReactiveCommand.Create(CustomVoiceEdit)
			};
			soundInfoViewModel2.PlayCommand = ReactiveCommand.Create(delegate
			{
				SoundClicked(soundInfoViewModel2);
			});
			sounds2.Add(soundInfoViewModel2);
			_customVoiceSound = soundInfoViewModel2;
		}
		// The upload trigger is always the last entry. Because it is always present, GetSound can
		// always fall back to some entry.
		SoundInfoViewModel item = new SoundInfoViewModel
		{
			InternalName = "UploadTriggerName",
			Name = ProgramCore.Localizer["UploadSound"],
			IsUploadTrigger = true,
			UploadSoundCommand = ReactiveCommand.Create(UploadNewSound)
		};
		sounds2.Add(item);
		// The guard is raised around the list swap and the child refresh, then cleared before the
		// selections are restored below. Clearing it is required, otherwise every later user
		// selection would be ignored.
		_isSoundsLoaded = true;
		Sounds = sounds2;
		RaisePropertyChanged("Sounds");
		ExchangeSettings?.RaiseSoundsChanged();
		_isSoundsLoaded = false;
		// The private fields are assigned directly and the notifications are raised afterwards.
		// This shows the stored choice, or the first entry when that name no longer exists,
		// without writing the fallback back to config.
		_chartSignalLevelsSelectedSound = GetSound(_config.ChartSignalLevelsSelectedSound);
		_orderBookSignalLevelsSelectedSound = GetSound(_config.OrderBookSignalLevelsSelectedSound);
		_alertSelectedSound = GetSound(_config.AlertSelectedSound);
		_breakingAlertSelectedSound = GetSound(_config.BreakingAlertSelectedSound);
		_orderExecutionSelectedSound = GetSound(_config.OrderExecutionSelectedSound);
		_orderPlacementSelectedSound = GetSound(_config.OrderPlacementSelectedSound);
		_orderRemovalSelectedSound = GetSound(_config.OrderRemovalSelectedSound);
		_sLTPExecutionSelectedSound = GetSound(_config.SLTPExecutionSelectedSound);
		_listingSelectedSound = GetSound(_config.ListingSelectedSound);
		_diagonalTrendlineIntersectionSelectedSound = GetSound(_config.DiagonalTrendlineIntersectionSelectedSound);
		_newChartKlineSelectedSound = GetSound(_config.NewChartKlineSelectedSound);
		RaisePropertyChanged("ChartSignalLevelsSelectedSound");
		RaisePropertyChanged("OrderBookSignalLevelsSelectedSound");
		RaisePropertyChanged("AlertSelectedSound");
		RaisePropertyChanged("BreakingAlertSelectedSound");
		RaisePropertyChanged("OrderExecutionSelectedSound");
		RaisePropertyChanged("OrderPlacementSelectedSound");
		RaisePropertyChanged("OrderRemovalSelectedSound");
		RaisePropertyChanged("SLTPExecutionSelectedSound");
		RaisePropertyChanged("ListingSelectedSound");
		RaisePropertyChanged("DiagonalTrendlineIntersectionSelectedSound");
		RaisePropertyChanged("NewChartKlineSelectedSound");
	}

	/// <summary>
	/// Previews a voice with fixed localized text. The add-trigger item is skipped. ActiveField and
	/// the shown exchange, if any, are passed along, together with the voice name to speak with.
	/// </summary>
	private void VoiceClicked(VoiceInfoViewModel? voice)
	{
		if (voice != null && !voice.IsAddTrigger)
		{
			string text = ProgramCore.Localizer["VoicePreviewText"];
			ProgramCore.NotificationProvider.TriggerPreviewVoiceNotification(ActiveField, text, ExchangeSettings?.ExchangeType, null, voice.Name);
		}
	}

	/// <summary>
	/// Only registered exchanges that are not Braroro are listed, and only the first of them starts
	/// checked. In prop mode the loop stops after the first match, so a single exchange is listed.
	/// </summary>
	private void InitializeExchanges()
	{
		// Every ExchangeType member is examined in enum order. Only types present in
		// ExchangeStorage are looked up, so the indexer is never asked for a missing type.
		IReadOnlyList<ExchangeType> values = Enums.GetValues<ExchangeType>(EnumsNET.EnumMemberSelection.All);
		List<NotificationConfigExchangeItem> exchangeItems = new List<NotificationConfigExchangeItem>(16);
		// Only the first qualifying exchange is created checked. The flag is cleared after each
		// added item.
		bool isChecked = true;
		foreach (ExchangeType exchangeType in values.Cast<ExchangeType>())
		{
			if (ExchangeStorage.Contains(exchangeType))
			{
				TradingSystem.Interfaces.IExchange exchange = ExchangeStorage[exchangeType];
				if (!exchange.IsBraroro)
				{
					exchangeItems.Add(new NotificationConfigExchangeItem(exchange, this, isChecked));
					isChecked = false;
					if (ProductContext.Current.IsProp)
					{
						break;
					}
				}
			}
		}
		// SelectExchange needs at least one listed exchange. With none, indexing the empty
		// collection throws.
		Exchanges = new ObservableCollection<NotificationConfigExchangeItem>(exchangeItems);
		SelectExchange(Exchanges[0]);
	}

	/// <summary>
	/// Stops any running preview first, so previews never overlap. The custom voice entry speaks
	/// the text for ActiveField (custom or default). Any other entry plays the sound file by its
	/// Name.
	/// </summary>
	private void SoundClicked(SoundInfoViewModel? sound)
	{
		if (sound != null)
		{
			ProgramCore.NotificationProvider.StopPreview();
			if (sound.IsVoice)
			{
				string nl = GetCustomVoiceText();
				ProgramCore.NotificationProvider.TriggerPreviewVoiceNotification(ActiveField, nl, ExchangeSettings?.ExchangeType, null, null);
			}
			else
			{
				ProgramCore.NotificationProvider.TriggerPreviewSoundNotification(sound.Name);
			}
		}
	}

	/// <summary>
	/// Deletion needs the settings window to be open and the user to confirm with Yes. Continuing
	/// on the captured context keeps the later list rebuild on the UI thread.
	/// </summary>
	private async Task DeleteSoundDialog(SoundInfoViewModel? sound)
	{
		SettingsWindow? instance = SettingsWindow.Instance;
		if (instance != null && await new MessageBox(ProgramCore.Localizer["DeleteSoundConfirmation"], ProgramCore.Localizer["Deletion"], MessageBox.ButtonsType.YesNo, MessageBox.ConfirmationType.Removing).ShowDialog<bool>(instance).ConfigureAwait(continueOnCapturedContext: true) && sound != null)
		{
			// The preview is stopped before the file is deleted, so a sound that is still playing
			// is not removed while in use.
			ProgramCore.NotificationProvider.StopPreview();
			ProgramCore.SoundsProvider.Delete(sound.Name);
			// Settings that still reference the deleted name are repaired before the reload, so
			// the GetSound calls in LoadSounds see the repaired names.
			NotificationSoundDeletionRepair.Apply(sound.Name);
			LoadSounds();
		}
	}

	/// <summary>
	/// Opens a modal editor seeded with the current text for ActiveField, or the localized default
	/// when none is set. The text is stored only if the editor reports that the changes were
	/// applied.
	/// </summary>
	private async Task CustomVoiceEdit()
	{
		VoiceTextEditWindow voiceTextEditWindow = new VoiceTextEditWindow();
		VoiceTextEditViewModel voiceTextEditViewModel2 = new VoiceTextEditViewModel
		{
			Text = GetCustomVoiceText()
		};
		voiceTextEditWindow.DataContext = voiceTextEditViewModel2;
		await voiceTextEditWindow.ShowDialog(SettingsWindow.Instance).ConfigureAwait(continueOnCapturedContext: true);
		if (voiceTextEditViewModel2.AreChangeApplied)
		{
			SetCustomVoiceText(voiceTextEditViewModel2.Text);
			// The Sounds notification is raised again, without replacing the list, so both this
			// view and the per-exchange view re-read entries that depend on the voice text.
			RaisePropertyChanged("Sounds");
			ExchangeSettings?.RaiseSoundsChanged();
		}
	}

	/// <summary>
	/// Setting the text to null makes HasCustomVoiceText report false for the active field.
	/// GetCustomVoiceText then returns the localized default. The shared entry's flag is cleared
	/// right away to match.
	/// </summary>
	private void CustomVoiceDelete()
	{
		SetCustomVoiceText(null);
		if (_customVoiceSound != null)
		{
			_customVoiceSound.HasVoiceText = false;
		}
		RaisePropertyChanged("Sounds");
		ExchangeSettings?.RaiseSoundsChanged();
	}

	/// <summary>
	/// This is an async void command body, so the caller cannot await it and any exception raised
	/// here escapes to the synchronization context. A cancelled or failed upload returns before the
	/// list is reloaded.
	/// </summary>
	private async void UploadNewSound()
	{
		(bool ok, string name) = await ProgramCore.SoundsProvider.UploadNewSoundAsync().ConfigureAwait(continueOnCapturedContext: true);
		if (!ok)
		{
			return;
		}
		// The reload resets the load guard, so the setter calls in the switch below are accepted
		// and the new sound is written to config.
		LoadSounds();
		// The uploaded entry is found by the name the provider returned. If it is not in the
		// rebuilt list, no selection changes.
		SoundInfoViewModel soundInfoViewModel = Sounds.FirstOrDefault((SoundInfoViewModel s) => string.Equals(s.InternalName, name, StringComparison.Ordinal));
		if (soundInfoViewModel != null)
		{
			switch (ActiveField)
			{
			case "AlertSelectedSound":
				AlertSelectedSound = soundInfoViewModel;
				break;
			case "BreakingAlertSelectedSound":
				BreakingAlertSelectedSound = soundInfoViewModel;
				break;
			case "ChartSignalLevelsSelectedSound":
				ChartSignalLevelsSelectedSound = soundInfoViewModel;
				break;
			case "OrderBookSignalLevelsSelectedSound":
				OrderBookSignalLevelsSelectedSound = soundInfoViewModel;
				break;
			case "OrderExecutionSelectedSound":
				OrderExecutionSelectedSound = soundInfoViewModel;
				break;
			case "OrderPlacementSelectedSound":
				OrderPlacementSelectedSound = soundInfoViewModel;
				break;
			case "OrderRemovalSelectedSound":
				OrderRemovalSelectedSound = soundInfoViewModel;
				break;
			case "SLTPExecutionSelectedSound":
				SLTPExecutionSelectedSound = soundInfoViewModel;
				break;
			case "ListingSelectedSound":
				ListingSelectedSound = soundInfoViewModel;
				break;
			case "DiagonalTrendlineIntersectionSelectedSound":
				DiagonalTrendlineIntersectionSelectedSound = soundInfoViewModel;
				break;
			case "NewChartKlineSelectedSound":
				NewChartKlineSelectedSound = soundInfoViewModel;
				break;
			// Per-exchange sound fields are set on the current exchange settings. If none exists,
			// the upload is kept but nothing is selected.
			case "LargeVolumeSelectedSound":
				if (ExchangeSettings != null)
				{
					ExchangeSettings.LargeVolumeSelectedSound = soundInfoViewModel;
				}
				break;
			case "VolumeRemovedSelectedSound":
				if (ExchangeSettings != null)
				{
					ExchangeSettings.VolumeRemovedSelectedSound = soundInfoViewModel;
				}
				break;
			case "LargePrintSelectedSound":
				if (ExchangeSettings != null)
				{
					ExchangeSettings.LargePrintSelectedSound = soundInfoViewModel;
				}
				break;
			case "ExchangeConnectionSelectedSound":
				if (ExchangeSettings != null)
				{
					ExchangeSettings.ExchangeConnectionSelectedSound = soundInfoViewModel;
				}
				break;
			case "ExchangeLostConnectionSelectedSound":
				if (ExchangeSettings != null)
				{
					ExchangeSettings.ExchangeLostConnectionSelectedSound = soundInfoViewModel;
				}
				break;
			// Any ActiveField value not listed above, including the initial empty string, ends in
			// a NotSupportedException after the sound has already been uploaded and the list
			// reloaded.
			default:
				throw new NotSupportedException("Вжух. Обработка звука '" + ActiveField + "' не учтена при подгрузке нового файла. Нужно добавить обработчик.");
			}
		}
	}

	/// <summary>
	/// Same lookup rule as GetSound: ordinal name match, falling back to the first item. After
	/// LoadVoices that first item always exists.
	/// </summary>
	private VoiceInfoViewModel? GetVoiceByName(string? name)
	{
		return Voices.FirstOrDefault((VoiceInfoViewModel v) => string.Equals(v.Name, name, StringComparison.Ordinal)) ?? Voices.FirstOrDefault();
	}

	/// <summary>
	/// Presence is tested only against null, so an empty string counts as having text here, while
	/// GetCustomVoiceText treats an empty string as absent. For an exchange field with no exchange
	/// settings loaded, the null-conditional yields null and the result is false.
	/// </summary>
	private bool HasCustomVoiceText()
	{
		string activeField = ActiveField;
		return activeField switch
		{
			"ChartSignalLevelsSelectedSound" => _config.ChartSignalLevelsCustomVoiceText != null, 
			"OrderBookSignalLevelsSelectedSound" => _config.OrderBookSignalLevelsCustomVoiceText != null, 
			"AlertSelectedSound" => _config.AlertCustomVoiceText != null, 
			"BreakingAlertSelectedSound" => _config.BreakingAlertCustomVoiceText != null, 
			"OrderExecutionSelectedSound" => _config.OrderExecutionCustomVoiceText != null, 
			"OrderPlacementSelectedSound" => _config.OrderPlacementCustomVoiceText != null, 
			"OrderRemovalSelectedSound" => _config.OrderRemovalCustomVoiceText != null, 
			"SLTPExecutionSelectedSound" => _config.SLTPExecutionCustomVoiceText != null, 
			"ListingSelectedSound" => _config.ListingCustomVoiceText != null, 
			"DiagonalTrendlineIntersectionSelectedSound" => _config.DiagonalTrendlineIntersectionCustomVoiceText != null, 
			"NewChartKlineSelectedSound" => _config.NewChartKlineCustomVoiceText != null, 
			"LargeVolumeSelectedSound" => ExchangeSettings?.LargeVolumeCustomVoiceText != null, 
			"VolumeRemovedSelectedSound" => ExchangeSettings?.VolumeRemovedCustomVoiceText != null, 
			"LargePrintSelectedSound" => ExchangeSettings?.LargePrintCustomVoiceText != null, 
			"ExchangeConnectionSelectedSound" => ExchangeSettings?.ExchangeConnectionCustomVoiceText != null, 
			"ExchangeLostConnectionSelectedSound" => ExchangeSettings?.ExchangeLostConnectionCustomVoiceText != null, 
			_ => false, 
		};
	}

	/// <summary>
	/// Returns the custom text for the active field when it is non-empty, otherwise a localized
	/// default. An unknown field yields null. When ExchangeSettings is null, the exchange cases
	/// pick the default, because string.IsNullOrEmpty treats the null result as empty.
	/// </summary>
	private string? GetCustomVoiceText()
	{
		string activeField = ActiveField;
		return activeField switch
		{
			"ChartSignalLevelsSelectedSound" => string.IsNullOrEmpty(_config.ChartSignalLevelsCustomVoiceText) ? ProgramCore.Localizer["ChartSignalLevelsDefaultVoiceNotification"] : _config.ChartSignalLevelsCustomVoiceText, 
			"OrderBookSignalLevelsSelectedSound" => string.IsNullOrEmpty(_config.OrderBookSignalLevelsCustomVoiceText) ? ProgramCore.Localizer["OrderBookSignalLevelsDefaultVoiceNotification"] : _config.OrderBookSignalLevelsCustomVoiceText, 
			"AlertSelectedSound" => string.IsNullOrEmpty(_config.AlertCustomVoiceText) ? ProgramCore.Localizer["AlertDefaultVoiceNotification"] : _config.AlertCustomVoiceText, 
			"BreakingAlertSelectedSound" => string.IsNullOrEmpty(_config.BreakingAlertCustomVoiceText) ? ProgramCore.Localizer["BreakingAlertDefaultVoiceNotification"] : _config.BreakingAlertCustomVoiceText, 
			"OrderExecutionSelectedSound" => string.IsNullOrEmpty(_config.OrderExecutionCustomVoiceText) ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"] : _config.OrderExecutionCustomVoiceText, 
			"OrderPlacementSelectedSound" => string.IsNullOrEmpty(_config.OrderPlacementCustomVoiceText) ? ProgramCore.Localizer["OrderPlacementDefaultVoiceNotification"] : _config.OrderPlacementCustomVoiceText, 
			"OrderRemovalSelectedSound" => string.IsNullOrEmpty(_config.OrderRemovalCustomVoiceText) ? ProgramCore.Localizer["OrderRemovalDefaultVoiceNotification"] : _config.OrderRemovalCustomVoiceText, 
			"SLTPExecutionSelectedSound" => string.IsNullOrEmpty(_config.SLTPExecutionCustomVoiceText) ? ProgramCore.Localizer["OrderExecutionDefaultVoiceNotification"] : _config.SLTPExecutionCustomVoiceText, 
			"ListingSelectedSound" => string.IsNullOrEmpty(_config.ListingCustomVoiceText) ? ProgramCore.Localizer["ListingDefaultVoiceNotification"] : _config.ListingCustomVoiceText, 
			"DiagonalTrendlineIntersectionSelectedSound" => string.IsNullOrEmpty(_config.DiagonalTrendlineIntersectionCustomVoiceText) ? ProgramCore.Localizer["DiagonalTrendlineIntersectionDefaultVoiceNotification"] : _config.DiagonalTrendlineIntersectionCustomVoiceText, 
			"NewChartKlineSelectedSound" => string.IsNullOrEmpty(_config.NewChartKlineCustomVoiceText) ? ProgramCore.Localizer["NewKlineMinuteDefaultVoiceNotification"] : _config.NewChartKlineCustomVoiceText, 
			"LargeVolumeSelectedSound" => string.IsNullOrEmpty(ExchangeSettings?.LargeVolumeCustomVoiceText) ? ProgramCore.Localizer["LargeVolumeDefaultVoiceNotification"] : ExchangeSettings.LargeVolumeCustomVoiceText, 
			"VolumeRemovedSelectedSound" => string.IsNullOrEmpty(ExchangeSettings?.VolumeRemovedCustomVoiceText) ? ProgramCore.Localizer["VolumeRemovedDefaultVoiceNotification"] : ExchangeSettings.VolumeRemovedCustomVoiceText, 
			"LargePrintSelectedSound" => string.IsNullOrEmpty(ExchangeSettings?.LargePrintCustomVoiceText) ? ProgramCore.Localizer["LargePrintDefaultVoiceNotification"] : ExchangeSettings.LargePrintCustomVoiceText, 
			"ExchangeConnectionSelectedSound" => string.IsNullOrEmpty(ExchangeSettings?.ExchangeConnectionCustomVoiceText) ? ProgramCore.Localizer["ExchangeConnectionDefaultVoiceNotification"] : ExchangeSettings.ExchangeConnectionCustomVoiceText, 
			"ExchangeLostConnectionSelectedSound" => string.IsNullOrEmpty(ExchangeSettings?.ExchangeLostConnectionCustomVoiceText) ? ProgramCore.Localizer["ExchangeLostConnectionDefaultVoiceNotification"] : ExchangeSettings.ExchangeLostConnectionCustomVoiceText, 
			_ => null, 
		};
	}

	/// <summary>
	/// Writes to the config field, or the exchange settings property, that matches ActiveField.
	/// Unknown fields are ignored, and so are exchange fields when no exchange settings are loaded.
	/// </summary>
	private void SetCustomVoiceText(string? voiceText)
	{
		// Only surrounding whitespace is trimmed. Input made only of spaces becomes an empty
		// string, which is stored as is rather than as null.
		voiceText = voiceText?.Trim();
		switch (ActiveField)
		{
		case "ChartSignalLevelsSelectedSound":
			_config.ChartSignalLevelsCustomVoiceText = voiceText;
			break;
		case "OrderBookSignalLevelsSelectedSound":
			_config.OrderBookSignalLevelsCustomVoiceText = voiceText;
			break;
		case "AlertSelectedSound":
			_config.AlertCustomVoiceText = voiceText;
			break;
		case "BreakingAlertSelectedSound":
			_config.BreakingAlertCustomVoiceText = voiceText;
			break;
		case "OrderExecutionSelectedSound":
			_config.OrderExecutionCustomVoiceText = voiceText;
			break;
		case "OrderPlacementSelectedSound":
			_config.OrderPlacementCustomVoiceText = voiceText;
			break;
		case "OrderRemovalSelectedSound":
			_config.OrderRemovalCustomVoiceText = voiceText;
			break;
		case "SLTPExecutionSelectedSound":
			_config.SLTPExecutionCustomVoiceText = voiceText;
			break;
		case "ListingSelectedSound":
			_config.ListingCustomVoiceText = voiceText;
			break;
		case "DiagonalTrendlineIntersectionSelectedSound":
			_config.DiagonalTrendlineIntersectionCustomVoiceText = voiceText;
			break;
		case "NewChartKlineSelectedSound":
			_config.NewChartKlineCustomVoiceText = voiceText;
			break;
		case "LargeVolumeSelectedSound":
			if (ExchangeSettings != null)
			{
				ExchangeSettings.LargeVolumeCustomVoiceText = voiceText;
			}
			break;
		case "VolumeRemovedSelectedSound":
			if (ExchangeSettings != null)
			{
				ExchangeSettings.VolumeRemovedCustomVoiceText = voiceText;
			}
			break;
		case "LargePrintSelectedSound":
			if (ExchangeSettings != null)
			{
				ExchangeSettings.LargePrintCustomVoiceText = voiceText;
			}
			break;
		case "ExchangeConnectionSelectedSound":
			if (ExchangeSettings != null)
			{
				ExchangeSettings.ExchangeConnectionCustomVoiceText = voiceText;
			}
			break;
		case "ExchangeLostConnectionSelectedSound":
			if (ExchangeSettings != null)
			{
				ExchangeSettings.ExchangeLostConnectionCustomVoiceText = voiceText;
			}
			break;
		}
	}

	/// <summary>
	/// Each voice item gets its own play command. The command captures that item, so VoiceClicked
	/// always previews the voice it belongs to.
	/// </summary>
	private VoiceInfoViewModel CreateVoiceViewModel(VoiceInfo voiceInfo)
	{
		VoiceInfoViewModel voiceInfoViewModel = new VoiceInfoViewModel
		{
			Name = voiceInfo.Name
		};
		voiceInfoViewModel.PlayCommand = ReactiveCommand.Create(delegate
		{
			VoiceClicked(voiceInfoViewModel);
		});
		return voiceInfoViewModel;
	}

	/// <summary>
	/// The order of these steps matters. _config must be set before any load reads it. The voice
	/// cache must be refreshed before LoadVoices. Voices must exist before LoadSounds checks their
	/// count. Sounds are loaded before InitializeExchanges creates the first exchange settings view
	/// model.
	/// </summary>
	public NotificationsSettingsViewModel()
	{
		// An empty ActiveField makes every string switch take its default branch until the view
		// assigns a real field name.
		_activeField = string.Empty;
		_config = ProgramCore.ConfigManager.Notifications;
		ProgramCore.VoiceProvider.RefreshInstalledVoicesCache();
		LoadVoices();
		LoadSounds();
		InitializeExchanges();
		// Assigning through the property raises a notification only if the value differs from the
		// default false.
		IsTeamAlertsItemsVisible = ProductContext.Current.IsCrypto && TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.BraroroTeamsAvailable;
	}
}
