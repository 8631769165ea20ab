/*
 * Edits how one exchange shows volumes. It loads five volume-level rows, builds spot and futures
 * colour settings from the exchange's GlobalVolumes, and reads the shortened-volume flag from
 * config. Apply saves into GlobalVolumes and then, through a deferred executor, refreshes the DOMs
 * on that exchange. ApplyToAll writes the same settings into every stored exchange and refreshes
 * all DOMs. Reset reloads from GlobalVolumes, which drops any edits that were not applied.
 */
using System.Linq;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.TradingSystem;
using Braroro.Enums;
using Braroro.Utils;
using Avalonia.Collections;
using System;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class ExchangeGlobalVolumesControlViewModel : ViewModelBase
{
    private bool shortenVolumesAfter1K;
    private VolumeSettingsControlViewModel spotSettings;
    private VolumeSettingsControlViewModel futuresSettings;
    // Объем
    private AvaloniaList<VolumeItemInfoViewModel> volumeLevels = new(5);

    #region Команды

    private readonly ReactiveCommand<Unit, Unit> reset;
    private readonly ReactiveCommand<Unit, Unit> apply;
    private readonly ReactiveCommand<Unit, Unit> applyToAll;

    #endregion

    //Deferred executors
    private static readonly DeferredExecutor onApplyAll = new(200);
    /// <summary>
    /// Both executors are static, so every instance of this view model shares them; each is created
    /// with the value 200.
    /// </summary>
    private static readonly DeferredExecutor onApply = new(200);

    /// <summary>
    /// Биржевые настройки объемов на ленте котировок
    /// </summary>
    private readonly GlobalVolumes globalVolumes;

    public ExchangeGlobalVolumesControlViewModel(ExchangeType exchangeType)
    {
        // This must be fetched before Initialize, because Initialize builds SpotSettings and
        // FuturesSettings from it.
        globalVolumes = TradingCore.ExchangeStorage.GetGlobalVolumes(exchangeType);
        Initialize();

        reset = ReactiveCommand.Create(Reset);
        apply = ReactiveCommand.Create(Apply);
        applyToAll = ReactiveCommand.Create(ApplyToAll);
    }

    /// <summary>
    /// Значения объемов
    /// </summary>
    public AvaloniaList<VolumeItemInfoViewModel> VolumeLevels
    {
        get => volumeLevels;
        set => volumeLevels = value;
    }

    /// <summary> Тип биржи </summary>
    public ExchangeType ExchangeType => globalVolumes.ExchangeType;

    /// <summary> Цвета фонов и надписей покупок/продаж на рынке </summary>
    public VolumeSettingsControlViewModel SpotSettings
    {
        get => spotSettings;
        set
        {
            spotSettings = value;
            RaisePropertyChanged(nameof(SpotSettings));
        }
    }

    /// <summary> Цвета фонов и надписей покупок/продаж на срочном рынке </summary>
    public VolumeSettingsControlViewModel FuturesSettings
    {
        get => futuresSettings;
        set
        {
            futuresSettings = value;
            RaisePropertyChanged(nameof(FuturesSettings));
        }
    }

    /// <summary> Выводить объемы сокращенным лог.записью после 1k или нет </summary>
    public bool ShortenVolumesAfter1K
    {
        get => shortenVolumesAfter1K;
        set
        {
            // The config write and the DOM redraw happen only on a real change, and they happen at
            // once rather than waiting for Apply. At first construction the field starts false, so
            // if config holds true, Initialize triggers this branch.
            if (RaiseAndSetIfChanged(ref shortenVolumesAfter1K, value))
            {
                ProgramCore.ConfigManager.Trade.ShortenVolumeAfter1K = ShortenVolumesAfter1K;
                UpdateVolumes();
            }
        }
    }

    /// <summary>
    /// Команды
    /// </summary>
    public ReactiveCommand<Unit, Unit> ResetCommand => reset;
    public ReactiveCommand<Unit, Unit> ApplyCommand => apply;
    public ReactiveCommand<Unit, Unit> ApplyToAllCommand => applyToAll;

    #region Методы

    /// <summary>
    /// Загружает настройки
    /// </summary>
    internal void Initialize()
    {
        VolumeLevels.Clear();
        // Clear runs first so that Reset replaces the rows instead of appending to them; the rows
        // get Order values 1 through 5.
        VolumeLevels.AddRange(Enumerable.Range(1, 5).Select(order => new VolumeItemInfoViewModel 
        { 
            Order = order 
        }));
        SpotSettings = new(globalVolumes.SpotSettings);
        FuturesSettings = new(globalVolumes.FuturesSettings);
        ShortenVolumesAfter1K = ProgramCore.ConfigManager.Trade.ShortenVolumeAfter1K;
    }

    /// <summary>
    /// Сбрасывает настройки
    /// </summary>
    internal void Reset()
    {
        Initialize();
        RaisePropertyChanged(nameof(SpotSettings));
        RaisePropertyChanged(nameof(FuturesSettings));
    }

    /// <summary>
    /// Сохраняет и применяет настройки
    /// </summary>
    internal void Apply()
    {     
        // Saving runs right away, so globalVolumes already holds the new values when the deferred
        // refresh reads them.
        SaveSettings();
        onApply.Execute(ApplyToExchange);
    }

    /// <summary>
    /// Применяет текущие настройки на все остальные биржи, на которые они еще не назначены
    /// </summary>
    internal void ApplyToAll()
    {
        // Every ExchangeType value is tried, and only those in storage are changed; the exchange
        // being edited is included. The local globalVolumes hides the field.
        foreach (var exchangeType in Enum.GetValues<ExchangeType>())
        {
            if (TradingCore.ExchangeStorage.Contains(exchangeType))
            {
                var globalVolumes = TradingCore.ExchangeStorage.GetGlobalVolumes(exchangeType);
                globalVolumes.LastAppliedTimestamp = TradingCore.GetFastUnixTimeMs();
                globalVolumes.Apply(SpotSettings, FuturesSettings);
            }
        }

        // Unlike Apply, this refresh is not filtered by exchange; every open DOM rereads its
        // global volumes.
        onApplyAll.Execute(() =>
        {
            foreach (var dom in ProgramCore.DockingManager.GetDOMs())
            {
                dom.UpdateVolumesFromGlobalSettings();
            }
        });
    }

    /// <summary>
    /// Сохраняет состояние всех настроек для выбранной биржи
    /// </summary>
    internal void SaveSettings()
    {
        ProgramCore.ConfigManager.Trade.ShortenVolumeAfter1K = ShortenVolumesAfter1K;
        globalVolumes.Apply(SpotSettings, FuturesSettings);
        // The timestamp is set on this exchange's GlobalVolumes, the same as ApplyToAll does for
        // each stored exchange.
        globalVolumes.LastAppliedTimestamp = TradingCore.GetFastUnixTimeMs();
    }

    private void ApplyToExchange()
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            var symbol = dom.Symbol;
            // DOMs without a symbol are skipped. Exchanges are compared by GetBaseExchangeType, so
            // a DOM whose exchange maps to this base type is refreshed too.
            if (symbol != null && 
                symbol.Exchange.GetBaseExchangeType() == globalVolumes.ExchangeType)
            {
                dom.UpdateVolumesFromGlobalSettings();
            }
        }
    }

    private void UpdateVolumes()
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            // This runs synchronously, not through an executor. The null-conditional calls skip a
            // DOM whose owner window or deals area is missing, but UpdateMiddle still runs for it.
            if (dom.Symbol == null)
            {
                continue;
            }

            dom.OwnerWindow?.DealsArea?.UpdateBounds();
            dom.OwnerWindow?.DealsArea?.UpdateVolumeButtons();
            dom.UpdateMiddle();
        }
    }

    #endregion
}
