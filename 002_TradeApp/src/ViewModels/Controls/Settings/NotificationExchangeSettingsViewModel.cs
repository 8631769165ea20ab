/*
 * Exposes one exchange's notification settings to the settings UI by reading and writing that
 * exchange's notification config object directly. The sound list and the active preview field come
 * from the shared NotificationsSettingsViewModel. Each selected sound is held here and mapped to
 * the config through its InternalName. Most setters store the new value, switch that notification
 * group off, raise change events and then call ApplyConfigToExchange. That method copies this view
 * model into the exchange's global config, pushes it into the exchange's open DOMs and queues a
 * save of those DOMs' settings, and the apply-to-all command repeats the same path for every
 * stored exchange except Braroro ones.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ReactiveUI;
using TradeApp.Core.Product;
using EnumsNET;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Models.Configuration.App;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.DOM;

namespace TradeApp.ViewModels.Controls.Settings
{
    /// <summary>
    /// ViewModel для настроек звуков бирж. Текст звука фиксированный, голос из настроек.
    /// </summary>
    sealed class NotificationExchangeSettingsViewModel : ViewModelBase
    {
        #region Defaults

        /// <summary>
        /// Lower bound, in seconds, for the large-print interval, which is 100 ms once converted.
        /// An entry below it stays in the text box and is not written to the config.
        /// </summary>
        private const decimal LargePrintIntervalSecMin = 0.1m;

        #endregion

        #region Static fields

        /// <summary>
        /// The executor is static, so every instance of this view model, for every exchange, queues
        /// its DOM-settings saves through this one executor.
        /// </summary>
        private static readonly DeferredExecutor persistSaveWatchlistCustomExecutor = new DeferredExecutor(200);

        #endregion

        #region Private fields

        private readonly ExchangeType _exchangeType;
        private readonly NotificationsSettingsViewModel _globalSettings;
        /// <summary>
        /// Config object that ExchangeStorage returns for this exchange in the constructor. The
        /// setters change it in place, so its current values are what ApplyConfigToExchange passes
        /// on.
        /// </summary>
        private readonly NotificationExchangeConfig _notificationConfig;

        private SoundInfoViewModel _largeVolumeSelectedSound;
        private SoundInfoViewModel _volumeRemovedSelectedSound;
        private SoundInfoViewModel _largePrintSelectedSound;
        /// <summary>
        /// Text-box value of the large-print interval in seconds. It may be null or below the
        /// minimum while the user types, whereas the config keeps the last accepted value in whole
        /// milliseconds.
        /// </summary>
        private decimal? _largePrintIntervalSecondsUi;
        /// <summary>
        /// Set only while the Sounds change event is raised. Any selection pushed by bound controls
        /// in that moment is ignored by the selected-sound setters, so it cannot overwrite the
        /// stored sound names.
        /// </summary>
        private bool _isUpdatingSoundList;
        private SoundInfoViewModel _exchangeConnectionSelectedSound;
        private SoundInfoViewModel _exchangeLostConnectionSelectedSound;

        #endregion

        #region Constructors

        /// <param name="exchangeType">Тип биржи.</param>
        /// <param name="globalSettings">Настройки звуков; список из них заполняется при привязке звука к бирже.</param>
        public NotificationExchangeSettingsViewModel(ExchangeType exchangeType, NotificationsSettingsViewModel globalSettings)
        {
            // Must be assigned before RaiseSoundsChanged at the end of the constructor, because
            // that method resolves the stored sound names through the global settings.
            _globalSettings = globalSettings;
            _notificationConfig = ExchangeStorage.GetNotificationConfig(exchangeType);
            _exchangeType = exchangeType;
            // The command runs ApplyToAllExchanges, while whether its button is shown is decided
            // separately by IsApplyToAllVisible.
            ApplyToAllCommand = ReactiveCommand.Create(ApplyToAllExchanges);
            // Converts the stored milliseconds to seconds for display, so 1500 ms becomes 1.5 and
            // 100 ms becomes 0.1.
            _largePrintIntervalSecondsUi = (decimal?)_notificationConfig.LargePrintIntervalMs / 1000m;
            // Resolves the initial selections from the config's stored names without going through
            // the setters. Constructing the view model therefore neither disables any notification
            // nor applies or saves anything.
            RaiseSoundsChanged();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Показывать ли блок выбора типа объёма.
        /// Только для crypto-продуктов.
        /// </summary>
        public static bool IsVolumeTypeSelectorVisible => ProductContext.Current.IsCrypto;

        /// <summary>
        /// Показывать ли кнопку «Применить для всех бирж».
        /// Только для crypto-продуктов.
        /// </summary>
        public static bool IsApplyToAllVisible => ProductContext.Current.IsCrypto;


        #region NotificationExchangeSettingsViewModel

        /// <summary>
        /// Тип биржи трейдинг-системы.
        /// </summary>
        public ExchangeType ExchangeType => _exchangeType;

        /// <summary>
        /// Команда применения глобальных настроек ко всем биржам.
        /// </summary>
        public ICommand ApplyToAllCommand { get; }

        /// <summary>
        /// Список доступных звуков.
        /// </summary>
        public ObservableCollection<SoundInfoViewModel> Sounds => _globalSettings.Sounds;

        /// <summary>
        /// Активное поле воспроизведения.
        /// </summary>
        public string ActiveField
        {
            // Kept in the shared global settings, so every exchange panel reads and writes the
            // same active field.
            get => _globalSettings.ActiveField;
            set => _globalSettings.ActiveField = value;
        }

        #endregion

        #region LargeVolume

        /// <summary>
        /// Выбранный звук для объёма.
        /// </summary>
        public SoundInfoViewModel LargeVolumeSelectedSound
        {
            get => _largeVolumeSelectedSound;
            set
            {
                // Ignores selections pushed while the sound list is being refreshed by
                // RaiseSoundsChanged.
                if (_isUpdatingSoundList) return;
                // Stops here when the same sound is set again, so a repeated selection neither
                // disables the notification nor stops the preview.
                if (!RaiseAndSetIfChanged(ref _largeVolumeSelectedSound, value)) return;
                // Only the sound's InternalName is kept in the config, and clearing the selection
                // stores null.
                _notificationConfig.LargeVolumeSelectedSound = value?.InternalName;
                // Changing any parameter of a group switches that group's notification off, and
                // the user has to enable it again. The flag's change event is raised next so the
                // bound check box shows the reset.
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                // Stops any sound preview that is playing once the selection changes.
                ProgramCore.NotificationProvider.StopPreview();

                // Sends the change on to the exchange's global config and its open DOMs, and
                // queues a save.
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Индивидуальный текст для голосового уведомления объёма.
        /// </summary>
        public string LargeVolumeCustomVoiceText
        {
            get => _notificationConfig.LargeVolumeCustomVoiceText;
            set
            {
                // Uses ordinal comparison, so a change of letter case alone counts as new text and
                // disables the notification.
                if (string.Equals(_notificationConfig.LargeVolumeCustomVoiceText, value, StringComparison.Ordinal))
                    return;

                _notificationConfig.LargeVolumeCustomVoiceText = value;
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;
                RaisePropertyChanged(nameof(LargeVolumeCustomVoiceText));
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Включены ли уведомления по объёму для биржи.
        /// </summary>
        public bool IsLargeVolumeNotificationEnabled
        {
            get => _notificationConfig.IsLargeVolumeNotificationEnabled;
            set
            {
                // Toggling the flag itself resets nothing else; the value is only stored,
                // announced and applied.
                if (_notificationConfig.IsLargeVolumeNotificationEnabled == value)
                    return;

                _notificationConfig.IsLargeVolumeNotificationEnabled = value;
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Минимальный объём для уведомления о достижении.
        /// </summary>
        public decimal? LargeVolumeMinValue
        {
            get => _notificationConfig.LargeVolumeMinValue;
            set
            {
                if (_notificationConfig.LargeVolumeMinValue == value)
                    return;

                // Clearing the field stores 0, not null. For example, setting null while the
                // stored minimum is 500 writes 0 and disables the notification.
                _notificationConfig.LargeVolumeMinValue = value ?? 0;
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;

                // Both events are raised so that the edited field and the enabled check box update
                // together.
                RaisePropertyChanged(nameof(LargeVolumeMinValue));
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Максимальный объём для исключения.
        /// </summary>
        public decimal? LargeVolumeMaxValue
        {
            get => _notificationConfig.LargeVolumeMaxValue;
            set
            {
                if (_notificationConfig.LargeVolumeMaxValue == value)
                    return;

                // As with the minimum, a cleared field is stored as 0.
                _notificationConfig.LargeVolumeMaxValue = value ?? 0;
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;

                RaisePropertyChanged(nameof(LargeVolumeMaxValue));
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Отклонение в процентах, на которое должен увеличиться объём,
        /// чтобы повторно запустить уведомление. Используется для биржевых настроек.
        /// </summary>
        public decimal? LargeVolumeOffsetPct
        {
            get => _notificationConfig.LargeVolumeOffsetPct;
            set
            {
                if (_notificationConfig.LargeVolumeOffsetPct == value)
                    return;

                // A cleared field is stored as 0 here as well.
                _notificationConfig.LargeVolumeOffsetPct = value ?? 0;
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;

                RaisePropertyChanged(nameof(LargeVolumeOffsetPct));
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Тип измерения объёма.
        /// </summary>
        public NotificationVolumeType LargeVolumeSelectedRangeMode
        {
            get => _notificationConfig.LargeVolumeSelectedRangeMode;
            set
            {
                if (_notificationConfig.LargeVolumeSelectedRangeMode == value)
                    return;

                // Switching the volume measurement type also counts as a parameter change and
                // disables the notification.
                _notificationConfig.LargeVolumeSelectedRangeMode = value;
                _notificationConfig.IsLargeVolumeNotificationEnabled = false;
                RaisePropertyChanged(nameof(LargeVolumeSelectedRangeMode));
                RaisePropertyChanged(nameof(IsLargeVolumeNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Показывать ли системное уведомление
        /// при срабатывании звука по объёму.
        /// </summary>
        public bool LargeVolumeShowNotification
        {
            get => _notificationConfig.LargeVolumeShowNotification;
            set
            {
                if (_notificationConfig.LargeVolumeShowNotification == value)
                    return;

                // Turning the system notification on or off leaves the enabled flag as it is.
                _notificationConfig.LargeVolumeShowNotification = value;
                RaisePropertyChanged(nameof(LargeVolumeShowNotification));
                ApplyConfigToExchange();
            }
        }

        #endregion

        #region VolumeRemoved

        /// <summary>
        /// Выбранный звук для уменьшения объёма.
        /// </summary>
        public SoundInfoViewModel VolumeRemovedSelectedSound
        {
            get => _volumeRemovedSelectedSound;
            set
            {
                // Uses the same guard, reset and preview stop as LargeVolumeSelectedSound, applied
                // to the volume-removed group.
                if (_isUpdatingSoundList) return;
                if (!RaiseAndSetIfChanged(ref _volumeRemovedSelectedSound, value)) return;
                _notificationConfig.VolumeRemovedSelectedSound = value?.InternalName;
                _notificationConfig.IsVolumeRemovedNotificationEnabled = false;
                RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
                ProgramCore.NotificationProvider.StopPreview();

                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Индивидуальный текст для голосового уведомления об уменьшении объёма.
        /// </summary>
        public string VolumeRemovedCustomVoiceText
        {
            get => _notificationConfig.VolumeRemovedCustomVoiceText;
            set
            {
                if (string.Equals(_notificationConfig.VolumeRemovedCustomVoiceText, value, StringComparison.Ordinal))
                    return;

                _notificationConfig.VolumeRemovedCustomVoiceText = value;
                _notificationConfig.IsVolumeRemovedNotificationEnabled = false;
                RaisePropertyChanged(nameof(VolumeRemovedCustomVoiceText));
                RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Включены ли уведомления об уменьшении объёма для биржи.
        /// </summary>
        public bool IsVolumeRemovedNotificationEnabled
        {
            get => _notificationConfig.IsVolumeRemovedNotificationEnabled;
            set
            {
                if (_notificationConfig.IsVolumeRemovedNotificationEnabled == value)
                    return;

                _notificationConfig.IsVolumeRemovedNotificationEnabled = value;
                RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Показывать ли системное уведомление
        /// при срабатывании звука по объёму.
        /// </summary>
        public bool VolumeRemovedShowNotification
        {
            get => _notificationConfig.VolumeRemovedShowNotification;
            set
            {
                if (_notificationConfig.VolumeRemovedShowNotification == value)
                    return;

                _notificationConfig.VolumeRemovedShowNotification = value;
                RaisePropertyChanged(nameof(VolumeRemovedShowNotification));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Процент уменьшения объёма для срабатывания уведомления (1–100, на сколько % объём ниже последнего срабатывания).
        /// </summary>
        public decimal? VolumeDecreasePercentage
        {
            get => _notificationConfig.VolumeDecreasePercentage;
            set
            {
                // The input is forced into 1–100 before the comparison, with null read as 1. For
                // example, 0 becomes 1, 150 becomes 100 and 37.5 stays 37.5.
                var clamped = Math.Clamp(value ?? decimal.One, decimal.One, 100m);
                if (_notificationConfig.VolumeDecreasePercentage == clamped)
                    return;

                _notificationConfig.VolumeDecreasePercentage = clamped;
                _notificationConfig.IsVolumeRemovedNotificationEnabled = false;
                // Raised after clamping so the bound field can show the corrected number.
                RaisePropertyChanged(nameof(VolumeDecreasePercentage));
                RaisePropertyChanged(nameof(IsVolumeRemovedNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        #endregion

        #region LargePrint

        /// <summary>
        /// Выбранный звук для принта.
        /// </summary>
        public SoundInfoViewModel LargePrintSelectedSound
        {
            get => _largePrintSelectedSound;
            set
            {
                // Uses the same guard, reset and preview stop as the other selected-sound setters,
                // applied to the print group.
                if (_isUpdatingSoundList) return;
                if (!RaiseAndSetIfChanged(ref _largePrintSelectedSound, value)) return;
                _notificationConfig.LargePrintSelectedSound = value?.InternalName;
                _notificationConfig.IsLargePrintNotificationEnabled = false;
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                ProgramCore.NotificationProvider.StopPreview();

                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Индивидуальный текст для голосового уведомления принта.
        /// </summary>
        public string LargePrintCustomVoiceText
        {
            get => _notificationConfig.LargePrintCustomVoiceText;
            set
            {
                if (string.Equals(_notificationConfig.LargePrintCustomVoiceText, value, StringComparison.Ordinal))
                    return;

                _notificationConfig.LargePrintCustomVoiceText = value;
                _notificationConfig.IsLargePrintNotificationEnabled = false;
                RaisePropertyChanged(nameof(LargePrintCustomVoiceText));
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Включены ли уведомления о принтах для биржи.
        /// </summary>
        public bool IsLargePrintNotificationEnabled
        {
            get => _notificationConfig.IsLargePrintNotificationEnabled;
            set
            {
                if (_notificationConfig.IsLargePrintNotificationEnabled == value)
                    return;

                _notificationConfig.IsLargePrintNotificationEnabled = value;
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Минимальный объём для уведомления о принте.
        /// </summary>
        public decimal? LargePrintMinValue
        {
            get => _notificationConfig.LargePrintMinValue;
            set
            {
                if (_notificationConfig.LargePrintMinValue == value)
                    return;

                // A cleared print minimum is stored as 0.
                _notificationConfig.LargePrintMinValue = value ?? 0;
                _notificationConfig.IsLargePrintNotificationEnabled = false;

                RaisePropertyChanged(nameof(LargePrintMinValue));
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Максимальный объём для исключения.
        /// </summary>
        public decimal? LargePrintMaxValue
        {
            get => _notificationConfig.LargePrintMaxValue;
            set
            {
                if (_notificationConfig.LargePrintMaxValue == value)
                    return;

                _notificationConfig.LargePrintMaxValue = value ?? 0;
                _notificationConfig.IsLargePrintNotificationEnabled = false;

                RaisePropertyChanged(nameof(LargePrintMaxValue));
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Тип измерения объёма.
        /// </summary>
        public NotificationVolumeType LargePrintSelectedRangeMode
        {
            get => _notificationConfig.LargePrintSelectedRangeMode;
            set
            {
                if (_notificationConfig.LargePrintSelectedRangeMode == value)
                    return;

                _notificationConfig.LargePrintSelectedRangeMode = value;
                _notificationConfig.IsLargePrintNotificationEnabled = false;
                RaisePropertyChanged(nameof(LargePrintSelectedRangeMode));
                RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Интервал между уведомлениями о принте (в секундах).
        /// </summary>
        public decimal? LargePrintIntervalSec
        {
            // Returns the text-box value rather than the config value, so an entry below the
            // minimum stays visible until CommitLargePrintInterval corrects it.
            get => _largePrintIntervalSecondsUi;
            set
            {
                // Compares only against the text-box value; the config is checked later, in
                // milliseconds.
                if (_largePrintIntervalSecondsUi == value)
                    return;

                // The text-box value is stored and announced even when it will not reach the
                // config.
                _largePrintIntervalSecondsUi = value;
                RaisePropertyChanged(nameof(LargePrintIntervalSec));
                // Only non-null values of at least 0.1 s are written. An entry of 0.05, or an
                // empty field, leaves the config at its previous milliseconds.
                if (value.HasValue && value.Value >= LargePrintIntervalSecMin)
                {
                    // Converts seconds to whole milliseconds with banker's rounding: 2.5 s gives
                    // 2500, 0.1234 s gives 123.4 and so 123, and 0.1225 s gives 122.5 and so 122.
                    // A value whose milliseconds fall outside the Int32 range makes the explicit
                    // decimal-to-int conversion throw an OverflowException.
                    var ms = (int)Math.Round(value.Value * 1000m, MidpointRounding.ToEven);
                    // An entry that rounds to the stored milliseconds, such as 0.1231 after
                    // 0.1234, leaves the config, the enabled flag and the DOMs untouched.
                    if (_notificationConfig.LargePrintIntervalMs != ms)
                    {
                        _notificationConfig.LargePrintIntervalMs = ms;
                        _notificationConfig.IsLargePrintNotificationEnabled = false;
                        RaisePropertyChanged(nameof(IsLargePrintNotificationEnabled));
                        ApplyConfigToExchange();
                    }
                }
            }
        }

        /// <summary>
        /// Показывать ли системное уведомление
        /// при срабатывании звука по объёму.
        /// </summary>
        public bool LargePrintShowNotification
        {
            get => _notificationConfig.LargePrintShowNotification;
            set
            {
                if (_notificationConfig.LargePrintShowNotification == value)
                    return;

                _notificationConfig.LargePrintShowNotification = value;
                RaisePropertyChanged(nameof(LargePrintShowNotification));
                ApplyConfigToExchange();
            }
        }
        #endregion

        #region ExchangeСonnection

        /// <summary>
        /// Выбранный звук успешного подключения биржи.
        /// </summary>
        public SoundInfoViewModel ExchangeConnectionSelectedSound
        {
            get => _exchangeConnectionSelectedSound;
            set
            {
                // Guarded like the other selected-sound setters. Here only the sound name is
                // written to the config and the preview is stopped, while the enabled flag keeps
                // its value.
                if (_isUpdatingSoundList) return;
                if (!RaiseAndSetIfChanged(ref _exchangeConnectionSelectedSound, value)) return;
                _notificationConfig.ExchangeConnectionSelectedSound = value?.InternalName;
                ProgramCore.NotificationProvider.StopPreview();
            }
        }

        /// <summary>
        /// Включены ли уведомления успешного подключения для биржи.
        /// </summary>
        public bool IsExchangeConnectionNotificationEnabled
        {
            get => _notificationConfig.IsExchangeСonnectionNotificationEnabled;
            set
            {
                if (_notificationConfig.IsExchangeСonnectionNotificationEnabled == value)
                    return;

                _notificationConfig.IsExchangeСonnectionNotificationEnabled = value;
                RaisePropertyChanged(nameof(IsExchangeConnectionNotificationEnabled));
                ProgramCore.NotificationProvider.StopPreview();
            }
        }

        /// <summary>
        /// Индивидуальный текст для голосового уведомления успешного подключения.
        /// </summary>
        public string ExchangeConnectionCustomVoiceText
        {
            get => _notificationConfig.ExchangeСonnectionCustomVoiceText;
            set
            {
                if (string.Equals(_notificationConfig.ExchangeСonnectionCustomVoiceText, value, StringComparison.Ordinal))
                    return;

                _notificationConfig.ExchangeСonnectionCustomVoiceText = value;
                // Editing the connection text switches the connection notification off, as
                // parameter edits do in the volume and print groups.
                _notificationConfig.IsExchangeСonnectionNotificationEnabled = false;
                RaisePropertyChanged(nameof(ExchangeConnectionCustomVoiceText));
                RaisePropertyChanged(nameof(IsExchangeConnectionNotificationEnabled));
                ApplyConfigToExchange();
            }
        }
        #endregion

        #region ExchangeLostСonnection

        /// <summary>
        /// Выбранный звук потери соединения биржи.
        /// </summary>
        public SoundInfoViewModel ExchangeLostConnectionSelectedSound
        {
            get => _exchangeLostConnectionSelectedSound;
            set
            {
                // Guarded like the other selected-sound setters. It writes the lost-connection
                // sound name and stops the preview.
                if (_isUpdatingSoundList) return;
                if (!RaiseAndSetIfChanged(ref _exchangeLostConnectionSelectedSound, value)) return;
                _notificationConfig.ExchangeLostСonnectionSelectedSound = value?.InternalName;
                ProgramCore.NotificationProvider.StopPreview();
            }
        }

        /// <summary>
        /// Включены ли уведомления потери соединения для биржи.
        /// </summary>
        public bool IsExchangeLostConnectionNotificationEnabled
        {
            get => _notificationConfig.IsExchangeLostСonnectionNotificationEnabled;
            set
            {
                if (_notificationConfig.IsExchangeLostСonnectionNotificationEnabled == value)
                    return;

                _notificationConfig.IsExchangeLostСonnectionNotificationEnabled = value;
                RaisePropertyChanged(nameof(IsExchangeLostConnectionNotificationEnabled));
                ProgramCore.NotificationProvider.StopPreview();
            }
        }

        /// <summary>
        /// Индивидуальный текст для голосового уведомления потери соединения.
        /// </summary>
        public string ExchangeLostConnectionCustomVoiceText
        {
            get => _notificationConfig.ExchangeLostСonnectionCustomVoiceText;
            set
            {
                if (string.Equals(_notificationConfig.ExchangeLostСonnectionCustomVoiceText, value, StringComparison.Ordinal))
                    return;

                // Editing the text disables the lost-connection notification before the change is
                // applied.
                _notificationConfig.ExchangeLostСonnectionCustomVoiceText = value;
                _notificationConfig.IsExchangeLostСonnectionNotificationEnabled = false;
                RaisePropertyChanged(nameof(ExchangeLostConnectionCustomVoiceText));
                RaisePropertyChanged(nameof(IsExchangeLostConnectionNotificationEnabled));
                ApplyConfigToExchange();
            }
        }

        /// <summary>
        /// Показывать ли системное уведомление при потере соединения.
        /// </summary>
        public bool ExchangeLostСonnectionShowNotification
        {
            get => _notificationConfig.ExchangeLostСonnectionShowNotification;
            set
            {
                if (_notificationConfig.ExchangeLostСonnectionShowNotification == value)
                    return;

                // Toggling the system notification keeps the lost-connection enabled flag as it
                // is.
                _notificationConfig.ExchangeLostСonnectionShowNotification = value;
                RaisePropertyChanged(nameof(ExchangeLostСonnectionShowNotification));
                ApplyConfigToExchange();
            }
        }

        #endregion

        #endregion

        #region Public methods

        /// <summary>
        /// Вызывается при изменении списка звуков (например, после выбора файла через Browse).
        /// </summary>
        public void RaiseSoundsChanged()
        {
            // Raising Sounds can make bound selectors push a selection back. The flag makes the
            // setters ignore those pushes, so the config keeps its stored names.
            _isUpdatingSoundList = true;
            RaisePropertyChanged(nameof(Sounds));
            // The guard covers only the synchronous change notification; the selections are
            // restored right after it.
            _isUpdatingSoundList = false;

            // Assigns the fields directly and bypasses the setters, so restoring a selection
            // neither disables a notification nor applies or saves anything. GetSound maps each
            // stored InternalName to an entry of the shared list.
            _largeVolumeSelectedSound = _globalSettings.GetSound(_notificationConfig.LargeVolumeSelectedSound);
            _volumeRemovedSelectedSound = _globalSettings.GetSound(_notificationConfig.VolumeRemovedSelectedSound);
            _largePrintSelectedSound = _globalSettings.GetSound(_notificationConfig.LargePrintSelectedSound);
            _exchangeConnectionSelectedSound = _globalSettings.GetSound(_notificationConfig.ExchangeConnectionSelectedSound);
            _exchangeLostConnectionSelectedSound = _globalSettings.GetSound(_notificationConfig.ExchangeLostСonnectionSelectedSound);

            // Raised only after all five fields are set, so each selector shows its restored
            // entry.
            RaisePropertyChanged(nameof(LargeVolumeSelectedSound));
            RaisePropertyChanged(nameof(VolumeRemovedSelectedSound));
            RaisePropertyChanged(nameof(LargePrintSelectedSound));
            RaisePropertyChanged(nameof(ExchangeConnectionSelectedSound));
            RaisePropertyChanged(nameof(ExchangeLostConnectionSelectedSound));
        }

        /// <summary>
        /// Применяет значение интервала принтов из UI в config после выхода из поля TextBox.
        /// </summary>
        public void CommitLargePrintInterval()
        {
            // Called when the text box loses focus. An empty entry or one below 0.1 s is replaced
            // by 0.1 through the setter, which writes 100 ms unless that is already stored. A
            // valid entry needs nothing here, because the setter has already written it.
            if (_largePrintIntervalSecondsUi is null or < LargePrintIntervalSecMin)
                LargePrintIntervalSec = LargePrintIntervalSecMin;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Применяет конфигурацию к текущей бирже и к уже открытым DOM этой биржи,
        /// затем сохраняет настройки открытых DOM.
        /// </summary>
        private void ApplyConfigToExchange()
        {
            // 1) глобальные настройки биржи
            var exchangeConfig = ExchangeStorage[_notificationConfig.ExchangeType].GlobalNotificationConfig;
            // Copies the values of this view model into the exchange's global notification config.
            // This must happen first because the DOM loop below reads that config, and the
            // exchange is taken from the config's own ExchangeType.
            exchangeConfig.Apply(this);

            // 2) обновить открытые DOM
            var doms = ProgramCore.DockingManager.GetDOMsForExchange(_notificationConfig.ExchangeType);
            // Each open DOM of the exchange takes the updated global settings into its own
            // notification config, so the change reaches DOMs that are already on screen.
            foreach (var dom in doms)
            {
                dom.UserSettings.NotificationConfig.ApplyGlobalSettings(exchangeConfig);
            }

            // 3) синхронизировать текущие значения в сохранённых конфигурациях
            SaveChangesInDOM(_notificationConfig.ExchangeType);
        }

        /// <summary>
        /// Copies this panel's settings to every stored exchange except Braroro ones, updates their
        /// open DOMs and queues their saves.
        /// </summary>
        private void ApplyToAllExchanges()
        {
            // Walks every value of the enum; values that have no entry in ExchangeStorage are
            // skipped.
            var exchangeTypes = EnumsNET.Enums.GetValues<ExchangeType>();
            foreach (var exchangeType in exchangeTypes)
            {
                if (!ExchangeStorage.Contains(exchangeType)) continue;

                var exchange = ExchangeStorage[exchangeType];
                // Braroro exchanges are left unchanged.
                if (exchange.IsBraroro) continue;

                var exchangeConfig = exchange.GlobalNotificationConfig;
                // Every target exchange receives this panel's values in full, replacing whatever
                // it had before.
                exchangeConfig.Apply(this);

                // Follows the same order as ApplyConfigToExchange: update the config first, then
                // the open DOMs, then queue the save.
                var doms = ProgramCore.DockingManager.GetDOMsForExchange(exchangeType);
                foreach (var dom in doms)
                    dom.UserSettings.NotificationConfig.ApplyGlobalSettings(exchangeConfig);

                // Queues one save per exchange through the shared static executor.
                SaveChangesInDOM(exchangeType);
            }
        }

        /// <summary>
        /// Queues the storing of the user settings of every DOM of the given exchange into
        /// DOMUserConfig.
        /// </summary>
        private void SaveChangesInDOM(ExchangeType exchangeType)
        {
            // The DOM list is read inside the queued action, so it covers the DOMs open when the
            // action runs, not when it was queued.
            persistSaveWatchlistCustomExecutor.Execute(() =>
            {
                foreach (var dom in ProgramCore.DockingManager.GetDOMsForExchange(exchangeType))
                {
                    // The key is the symbol's hash code, or -1 for a DOM without a symbol. For
                    // example, a hash of 12345 is stored under 12345.
                    var hash = dom.Symbol?.GetHashCode() ?? -1;
                    // The hash is formatted with the invariant culture, so the string passed to
                    // Clone, such as "12345" or "-1", does not depend on the user's locale.
                    // needSave is passed as true for each entry.
                    DOMUserConfig.AddOrUpdateSettings(hash, dom.UserSettings.Clone(hash.ToString(CultureInfo.InvariantCulture)), needSave: true);
                }
            });
        }

        #endregion
    }
}
