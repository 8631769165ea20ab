/*
 * Loads the global auto take/stop settings of one exchange, wraps their spot and futures parts in
 * editable settings view models, and writes each AutoStop or AutoTake edit straight back into the
 * model. Each edit is then pushed to every open DOM whose symbol maps to this exchange. The two
 * property setters move the change subscription from the old settings object to the new one, so
 * only the current pair can trigger Apply. The _isInitializing flag keeps Initialize from causing
 * writes back to the model.
 */
namespace TradeApp.ViewModels.Controls.Settings;

using System.ComponentModel;
using Docking.Documents;
using Models.Configuration;
using Braroro.Enums;

/// <summary>
/// ViewModel настроек глобального автоТ/С для одного exchange.
/// </summary>
internal sealed class ExchangeGlobalAutoTakeStopControlViewModel : ViewModelBase
{
    /// <summary>
    /// Модель настроек.
    /// </summary>
    private readonly GlobalAutoTakeStop _model;
    /// <summary>
    /// Настройки для spot.
    /// </summary>
    private AutoTakeStopSettingsViewModel? _spotSettings;
    /// <summary>
    /// Настройки для фьючерсов.
    /// </summary>
    private AutoTakeStopSettingsViewModel? _futuresSettings;
    /// <summary>
    /// Флаг загрузки настроек.
    /// </summary>
    private bool _isInitializing;

    /// <summary>
    /// Конструктор.
    /// </summary>
    public ExchangeGlobalAutoTakeStopControlViewModel(ExchangeType exchangeType)
    {
        // SaveSettings later writes edits into this instance, and Apply compares symbols against
        // its ExchangeType.
        _model = TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetGlobalAutoTakeStop(exchangeType);
        // Must come after _model is assigned, because Initialize reads both parts of the model.
        Initialize();
    }

    /// <summary>
    /// Тип биржи.
    /// </summary>
    public ExchangeType ExchangeType => _model.ExchangeType;
    /// <summary>
    /// Настройки spot.
    /// </summary>
    public AutoTakeStopSettingsViewModel? SpotSettings
    {
        get => _spotSettings;
        set
        {
            // Assigning the current instance again does nothing, so the handler is never attached
            // twice to one object.
            if (_spotSettings == value)
                return;

            // Detaching first means a replaced settings object can no longer trigger Apply.
            if (_spotSettings is not null)
                _spotSettings.PropertyChanged -= Settings_PropertyChanged;

            _spotSettings = value;

            if (_spotSettings is not null)
                _spotSettings.PropertyChanged += Settings_PropertyChanged;

            RaisePropertyChanged(nameof(SpotSettings));
        }
    }
    /// <summary>
    /// Настройки фьючерсов.
    /// </summary>
    public AutoTakeStopSettingsViewModel? FuturesSettings
    {
        get => _futuresSettings;
        set
        {
            if (_futuresSettings == value)
                return;

            if (_futuresSettings is not null)
                _futuresSettings.PropertyChanged -= Settings_PropertyChanged;

            _futuresSettings = value;

            if (_futuresSettings is not null)
                _futuresSettings.PropertyChanged += Settings_PropertyChanged;

            RaisePropertyChanged(nameof(FuturesSettings));
        }
    }

    #region Settings

    /// <summary>
    /// Инициализация данных.
    /// </summary>
    internal void Initialize()
    {
        // While true, Settings_PropertyChanged ignores all events, so rebuilding the settings does
        // not save or reapply them.
        _isInitializing = true;

        try
        {
            SpotSettings = new AutoTakeStopSettingsViewModel(_model.SpotSettings.AutoStop, _model.SpotSettings.AutoTake);
            FuturesSettings = new AutoTakeStopSettingsViewModel(_model.FuturesSettings.AutoStop, _model.FuturesSettings.AutoTake);
        }
        finally
        {
            // Resetting in finally keeps the flag from staying set if construction throws, which
            // would make later edits be ignored.
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Сохранение настроек.
    /// </summary>
    internal void SaveSettings()
    {
        // Relies on Initialize having set both settings objects; values are copied field by field
        // into the model.
        _model.SpotSettings.AutoStop = SpotSettings!.AutoStop;
        _model.SpotSettings.AutoTake = SpotSettings.AutoTake;

        _model.FuturesSettings.AutoStop = FuturesSettings!.AutoStop;
        _model.FuturesSettings.AutoTake = FuturesSettings.AutoTake;
    }

    /// <summary>
    /// Применение настроек к открытым стаканам биржи.
    /// </summary>
    private void Apply()
    {
        SaveSettings();

        // Walks every open DOM, not only those for this exchange.
        foreach (DomViewModel domVM in Core.ProgramCore.DockingManager.GetDOMs())
        {
            Models.TradingSystem.Symbol? symbol = domVM.Symbol;
            // DOMs with no symbol selected are skipped.
            if (symbol is null)
                continue;

            // Compares base exchange types, so a symbol whose exchange maps to this base type is
            // also updated.
            if (TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetBaseExchangeType(symbol.Exchange) == _model.ExchangeType)
                domVM.UpdateAutoTakeStopFromGlobalSettings();
        }
    }

    #endregion

    /// <summary>
    /// Событие изменения настроек.
    /// </summary>
    private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only AutoStop and AutoTake changes pass; a notification with a null property name falls
        // into the return branch.
        if (_isInitializing || args.PropertyName is not nameof(AutoTakeStopSettingsViewModel.AutoStop) and not nameof(AutoTakeStopSettingsViewModel.AutoTake))
            return;

        Apply();
    }
}
