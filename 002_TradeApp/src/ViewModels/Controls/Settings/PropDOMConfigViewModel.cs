/*
 * Binds a settings panel to two configuration objects, a general DOMConfig and a
 * PropBraroroDOMExchangeConfig, and writes each edited value straight into one of them. Some
 * exchange settings are also pushed through Apply to every open DOM view model from the docking
 * manager, unless that DOM has the setting set locally, and each open DOM's user settings are then
 * stored through DOMUserConfig. Ruler types are kept in a working list whose change handler keeps
 * Percent and Ticks mutually exclusive and copies the list back into the config. PriceSteps holds
 * one toggle item per described symbol type. Choosing an item unchecks the others and puts a new
 * symbol-type settings view model on the owner control. Dispose detaches the ruler-list handler.
 */
namespace TradeApp.ViewModels.Controls.Settings
{
    using Avalonia.Collections;
    using Avalonia.Controls;
    using IDisposable = System.IDisposable;
    using ReactiveUI;
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using TradeApp.Controls.Settings.DOM;
    using TradeApp.Core;
    using TradeApp.Core.Enums;
    using TradeApp.Models.Configuration.App;
    using TradeApp.Models.Configuration.App.Enums;
    using TradeApp.Models.TradingSystem;
    using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;
    using TradeApp.TradingSystem;
    using TradeApp.TradingSystem.AutoPopulate;
    using TradeApp.TradingSystem.Exchanges.PropBraroro;
    using TradeApp.Models.Configuration.DOM;
    using Braroro.Utils;

    /// <summary>
    /// Setters follow one pattern: return early when the value is unchanged, write the config,
    /// optionally push the value to open DOMs, then raise change notification.
    /// </summary>
    internal sealed class PropDOMConfigViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Settings control whose SymbolTypeSettingsControl gets a new DataContext from
        /// SelectPriceStep and is updated by the AutoPopulateVolumes setter.
        /// </summary>
        private readonly PropDOMSettingsControl _owner;
        /// <summary>
        /// General DOM config; most properties read and write it directly, so an edit changes this
        /// object at once.
        /// </summary>
        private readonly DOMConfig _source;
        /// <summary>
        /// Exchange-level config; it is also handed to every PropDOMSymbolTypeSettingsViewModel
        /// built in SelectPriceStep.
        /// </summary>
        private readonly PropBraroroDOMExchangeConfig _propExchangeConfig;
        /// <summary>
        /// Working copy of the config's ruler types that the UI edits; changes reach the config
        /// only through SaveRulerTypes.
        /// </summary>
        private AvaloniaList<DOMRulerType> _rulerTypes;
        /// <summary>
        /// Reentrancy guard: the change handler removes items itself, which raises
        /// CollectionChanged again on the same list.
        /// </summary>
        private bool _isRulerTypesUpdatingByCode;

        public PropDOMConfigViewModel(PropDOMSettingsControl owner, DOMConfig source, PropBraroroDOMExchangeConfig propExchangeConfig)
        {
            _owner = owner;
            _source = source;
            _propExchangeConfig = propExchangeConfig;

            // The config's ruler types are copied in rather than bound directly, so UI edits pass
            // through the handler before they are saved.
            _rulerTypes = new AvaloniaList<DOMRulerType>();
            foreach (var rulerType in source!.RulerTypes!)
            {
                _rulerTypes.Add(rulerType);
            }

            // Percent and Ticks may not coexist, so a config holding both loses Ticks here and is
            // rewritten, e.g. [Percent, Ticks] becomes [Percent].
            if (_rulerTypes.Contains(DOMRulerType.Percent) && _rulerTypes.Contains(DOMRulerType.Ticks))
            {
                _rulerTypes.Remove(DOMRulerType.Ticks);
                SaveRulerTypes();
            }
            // Subscribed only after the fix-up above, so that removal does not run the handler;
            // Dispose removes this subscription.
            RulerTypes.CollectionChanged += RulerTypesOnCollectionChanged;

            // The capacity is only a sizing hint; the real count depends on how many enum values
            // have a description.
            var priceSteps = new System.Collections.Generic.List<PropDOMSymbolTypeItem>(13);
            var firstChecked = true;
            // Symbol types whose description is null or empty are skipped, and only the first one
            // kept starts checked.
            foreach (var stepKind in Enum.GetValues<PropSettingsSymbolType>())
            {
                if (string.IsNullOrEmpty(stepKind.GetDescription()))
                {
                    continue;
                }

                priceSteps.Add(new PropDOMSymbolTypeItem(stepKind, this, firstChecked));
                firstChecked = false;
            }

            // The constructor needs at least one described symbol type, because PriceSteps[0] is
            // selected right away and that builds the first settings view model.
            PriceSteps = new ObservableCollection<PropDOMSymbolTypeItem>(priceSteps);
            SelectPriceStep(PriceSteps[0]);
        }

        public bool IsMacOS => ProgramCore.IsMacOS;

        public AvaloniaList<DOMRulerType> RulerTypes
        {
            get => _rulerTypes;
            set
            {
                if (value == _rulerTypes)
                {
                    return;
                }

                _rulerTypes = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<PropDOMSymbolTypeItem> PriceSteps { get; }

        public bool MinimizeVolume
        {
            get => _propExchangeConfig.MinimizeVolume;
            set
            {
                if (value == _propExchangeConfig.MinimizeVolume)
                {
                    return;
                }

                _propExchangeConfig.MinimizeVolume = value;
                Apply(DOMExchangeSettingsType.MinimizeVolume, value);
                RaisePropertyChanged();
            }
        }

        public byte? Accuracy
        {
            get => _propExchangeConfig.Accuracy;
            set
            {
                if (value == _propExchangeConfig.Accuracy)
                {
                    return;
                }

                // A cleared editor gives null, which is stored as 0. Apply then gets the stored
                // byte, so the byte cast in Apply unboxes the right type.
                _propExchangeConfig.Accuracy = value ?? 0;
                Apply(DOMExchangeSettingsType.Accuracy, _propExchangeConfig.Accuracy);
                RaisePropertyChanged();
            }
        }

        public bool AggregateDeals
        {
            get => _propExchangeConfig.AggregateDeals;
            set
            {
                if (value == _propExchangeConfig.AggregateDeals)
                {
                    return;
                }

                _propExchangeConfig.AggregateDeals = value;
                Apply(DOMExchangeSettingsType.AggregateDeals, _propExchangeConfig.AggregateDeals);
                RaisePropertyChanged();
            }
        }

        public int? AggregateDealsRange
        {
            get => _propExchangeConfig.AggregateDealsRange;
            set
            {
                if (value == _propExchangeConfig.AggregateDealsRange)
                {
                    return;
                }

                // A null range is stored as 0, and the stored value is what Apply writes to DOMs
                // that do not override it.
                _propExchangeConfig.AggregateDealsRange = value ?? 0;
                Apply(DOMExchangeSettingsType.AggregateDealsRange, _propExchangeConfig.AggregateDealsRange);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Unlike the nearby settings, this one is only stored in the exchange config; open DOMs
        /// are not updated here.
        /// </summary>
        public bool ShowDealsLine
        {
            get => _propExchangeConfig.ShowDealsLine;
            set
            {
                if (value == _propExchangeConfig.ShowDealsLine)
                {
                    return;
                }

                _propExchangeConfig.ShowDealsLine = value;
                RaisePropertyChanged();
            }
        }

        public bool IsDeltaColorizing
        {
            get => _propExchangeConfig.IsDeltaColorizing;
            set
            {
                if (value == _propExchangeConfig.IsDeltaColorizing)
                {
                    return;
                }

                _propExchangeConfig.IsDeltaColorizing = value;
                Apply(DOMExchangeSettingsType.IsDeltaColorizing, _propExchangeConfig.IsDeltaColorizing);
                RaisePropertyChanged();
                // IsClustersGradientEnabled is raised again because bindings that depend on delta
                // colouring may need to re-read it.
                RaisePropertyChanged(nameof(IsClustersGradientEnabled));
            }
        }

        public bool IsClustersGradientEnabled
        {
            get => _propExchangeConfig.IsClustersGradientEnabled;
            set
            {
                if (value == _propExchangeConfig.IsClustersGradientEnabled)
                {
                    return;
                }

                _propExchangeConfig.IsClustersGradientEnabled = value;
                RaisePropertyChanged();
            }
        }

        public bool AutoPopulateVolumes
        {
            get => _source.AutoPopulateVolumes;
            set
            {
                if (value == _source.AutoPopulateVolumes)
                {
                    return;
                }

                // The new value is stored first. Each open DOM is then reconciled, and the
                // symbol-type panel is updated last.
                _source.AutoPopulateVolumes = value;
                
                foreach (var domViewModel in ProgramCore.DockingManager.GetDOMs())
                {
                    // DOMs with no symbol are skipped, because the global config lookup below
                    // needs the symbol's exchange.
                    if (domViewModel.Symbol is null)
                    {
                        continue;
                    }

                    var genralConfig = domViewModel.UserSettings.GeneralConfig;

                    var clustersByVolumeConfig = domViewModel.UserSettings.ClustersByVolumeConfig;
                    var clustersByDeltaConfig = domViewModel.UserSettings.ClustersByDeltaConfig;
                    var clustersByBidAskConfig = domViewModel.UserSettings.ClustersByBidAskConfig;

                    // This global config is used only for the big-volume multiplier comparisons in
                    // the first condition.
                    var globalDomConfig = TradingCore.ExchangeStorage.GetDOMConfig(domViewModel.Symbol.Exchange);
                    
                    // A DOM is left unchanged if it sets auto-populate or full-scale volume
                    // locally, or if it sets a big volume locally with a multiplier equal to the
                    // global one. && binds tighter than ||, so each multiplier test pairs only
                    // with the flag just before it. With IsBigVolume1SetLocally true and
                    // multipliers 2 and 2 the DOM is skipped; with 3 and 2 the remaining checks
                    // decide.
                    if (genralConfig.IsAutoPopulateVolumesSetLocally ||
                        genralConfig.IsFullScaleVolumeSetLocally ||
                        genralConfig.IsFullScaleVolumeInUSDSetLocally ||
                        genralConfig.IsBigVolume1InUSDSetLocally &&
                        genralConfig.BigVolume1Multiplier == globalDomConfig.BigVolume1Multiplier ||
                        genralConfig.IsBigVolume1SetLocally &&
                        genralConfig.BigVolume1Multiplier == globalDomConfig.BigVolume1Multiplier ||
                        genralConfig.IsBigVolume2InUSDSetLocally &&
                        genralConfig.BigVolume2Multiplier == globalDomConfig.BigVolume2Multiplier ||
                        genralConfig.IsBigVolume2SetLocally &&
                        genralConfig.BigVolume2Multiplier == globalDomConfig.BigVolume2Multiplier
                       )
                    {
                    }
                    else if (clustersByVolumeConfig.IsFullScaleVolumeSetLocally ||
                             clustersByVolumeConfig.IsFullScaleVolumeInUSDSetLocally ||
                             clustersByDeltaConfig.IsFullScaleVolumeSetLocally ||
                             clustersByDeltaConfig.IsFullScaleVolumeInUSDSetLocally ||
                             clustersByBidAskConfig.IsFullScaleVolumeSetLocally ||
                             clustersByBidAskConfig.IsFullScaleVolumeInUSDSetLocally)
                    { 
                    }
                    else if (value)
                    {
                        // Reached only when no general or cluster volume setting is local;
                        // enabling applies the auto-populated volumes locally to that DOM.
                        AutoPopulateSettingsHelper.EnableLocalAutoPopulateVolumes(domViewModel, true);
                    }
                    else
                    {
                        // Turning the option off removes the local auto-populate state from DOMs
                        // that have no local volume overrides.
                        AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(domViewModel);
                    }
                }

                RaisePropertyChanged();

                // The current symbol-type panel is updated only if its DataContext is the expected
                // view model type; otherwise nothing happens.
                if (_owner.SymbolTypeSettingsControl.DataContext is PropDOMSymbolTypeSettingsViewModel model)
                {
                    model.IsAutoPopulateVolumesEnabled = value;
                }
            }
        }

        public bool DisplayBottomTradeStats
        {
            get => _source.DisplayBottomTradeStats;
            set
            {
                if (value == _source.DisplayBottomTradeStats)
                {
                    return;
                }

                _source.DisplayBottomTradeStats = value;
                RaisePropertyChanged();
            }
        }

        public bool SizeByVolumeDealsFeed
        {
            get => _source.SizeByVolumeDealsFeed;
            set
            {
                if (value == _source.SizeByVolumeDealsFeed)
                {
                    return;
                }

                _source.SizeByVolumeDealsFeed = value;
                RaisePropertyChanged();
            }
        }

        public bool ShowOvalPrints
        {
            get => _source.ShowOvalPrints;
            set
            {
                if (value == _source.ShowOvalPrints)
                {
                    return;
                }

                _source.ShowOvalPrints = value;
                RaisePropertyChanged();
            }
        }

        public bool ShowPriceChangesInTab
        {
            get => _source.ShowPriceChangesInTab;
            set
            {
                if (value == _source.ShowPriceChangesInTab)
                {
                    return;
                }

                _source.ShowPriceChangesInTab = value;
                RaisePropertyChanged();
            }
        }

        public bool EnableDoubleClickClustersHide
        {
            get => _source.EnableDoubleClickClustersHide;
            set
            {
                if (value == _source.EnableDoubleClickClustersHide)
                {
                    return;
                }

                _source.EnableDoubleClickClustersHide = value;
                RaisePropertyChanged();
            }
        }

        public bool ShowGrid
        {
            get => _source.ShowGrid;
            set
            {
                if (value == _source.ShowGrid)
                {
                    return;
                }

                _source.ShowGrid = value;
                RaisePropertyChanged();
            }
        }

        public DOMGridPriceMode GridPriceMode
        {
            get => _source.GridPriceMode;
            set
            {
                if (value == _source.GridPriceMode)
                {
                    return;
                }

                _source.GridPriceMode = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Every ScaleByDefault helper depends on the mode, so all are raised, with the value
        /// itself last, after its format, increment, parse style and limits.
        /// </summary>
        public DOMScalesViewMode ScaleViewModeByDefault
        {
            get => _source.ScaleViewModeByDefault;
            set
            {
                if (value == _source.ScaleViewModeByDefault)
                {
                    return;
                }

                _source.ScaleViewModeByDefault = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ScaleByDefaultIncrement));
                RaisePropertyChanged(nameof(ScaleByDefaultFormatString));
                RaisePropertyChanged(nameof(ScaleByDefaultParsingNumberStyle));
                RaisePropertyChanged(nameof(ScaleByDefaultMinValue));
                RaisePropertyChanged(nameof(ScaleByDefaultMaxValue));
                RaisePropertyChanged(nameof(ScaleByDefault));
            }
        }

        /// <summary>
        /// The result is boxed: a decimal percent in Percent mode, otherwise the int price scale,
        /// so bindings must accept either type.
        /// </summary>
        public object ScaleByDefault
        {
            get => ScaleViewModeByDefault is DOMScalesViewMode.Percent
                ? (object)_source.ScalePercentByDefault
                : _source.ScalePriceByDefault;
            set
            {
                if (value == ScaleByDefault)
                {
                    return;
                }

                // Only Price is handled explicitly; every other mode writes the percent value.
                // Null falls back to 1 or 1.5. Convert.ToInt32 rounds a decimal to the nearest
                // even integer, so 2.5 is stored as 2 and 3.5 as 4.
                switch (ScaleViewModeByDefault)
                {
                    case DOMScalesViewMode.Price:
                        _source.ScalePriceByDefault = value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 1;
                        break;
                    default:
                        _source.ScalePercentByDefault = value != null ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 1.5m;
                        break;
                }

                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// For any non-Percent mode the value is shown as a grouped whole number; in Percent mode
        /// one optional decimal is shown, so 12.5 displays as 12.5 and 12 as 12.
        /// </summary>
        public string ScaleByDefaultFormatString
            => ScaleViewModeByDefault is not DOMScalesViewMode.Percent
                ? "N0"
                : "#,0.#";

        /// <summary>
        /// The increment equals the minimum in both modes, so a spinner starting at the minimum
        /// steps 1, 2, 3 for prices or 0.1, 0.2, 0.3 for percent.
        /// </summary>
        public decimal ScaleByDefaultIncrement
            => ScaleViewModeByDefault is not DOMScalesViewMode.Percent
                ? 1
                : 0.1m;

        /// <summary>
        /// Integer allows surrounding whitespace and a leading sign. AllowDecimalPoint alone allows
        /// neither, so percent text such as "-1" or " 1" does not parse.
        /// </summary>
        public NumberStyles ScaleByDefaultParsingNumberStyle
            => ScaleViewModeByDefault is not DOMScalesViewMode.Percent
                ? NumberStyles.Integer
                : NumberStyles.AllowDecimalPoint;

        public decimal ScaleByDefaultMinValue
            => ScaleViewModeByDefault is not DOMScalesViewMode.Percent
                ? 1
                : 0.1m;

        /// <summary>
        /// Price scale ranges from 1 to 10,000,000; percent scale ranges from 0.1 to 100.
        /// </summary>
        public decimal ScaleByDefaultMaxValue
            => ScaleViewModeByDefault is not DOMScalesViewMode.Percent
                ? 10000000
                : 100;

        public int? ZoomStep
        {
            get => _source.ZoomStep;
            set
            {
                if (value == _source.ZoomStep)
                {
                    return;
                }

                // As with the other nullable integer settings below, clearing the editor stores 0
                // rather than keeping the old value.
                _source.ZoomStep = value ?? 0;
                RaisePropertyChanged();
            }
        }

        public int? ZoomStepMouse
        {
            get => _source.ZoomStepMouse;
            set
            {
                if (value == _source.ZoomStepMouse)
                {
                    return;
                }

                _source.ZoomStepMouse = value ?? 0;
                RaisePropertyChanged();
            }
        }

        public int? OrderSpaceWidth
        {
            get => _source.OrderSpaceWidth;
            set
            {
                if (value == _source.OrderSpaceWidth)
                {
                    return;
                }

                _source.OrderSpaceWidth = value ?? 0;
                RaisePropertyChanged();
            }
        }

        public int? RowPadding
        {
            get => _source.RowPadding;
            set
            {
                if (value == _source.RowPadding)
                {
                    return;
                }

                _source.RowPadding = value ?? 0;
                RaisePropertyChanged();
            }
        }

        public bool IsAutoCenteringEnabled
        {
            get => _source.IsAutoCenteringEnabled;
            set
            {
                if (value == _source.IsAutoCenteringEnabled)
                {
                    return;
                }

                _source.IsAutoCenteringEnabled = value;
                RaisePropertyChanged();
            }
        }

        public decimal AutoCenteringDistancePercent
        {
            get => _source.AutoCenteringDistancePercent;
            set
            {
                if (value == _source.AutoCenteringDistancePercent)
                {
                    return;
                }

                _source.AutoCenteringDistancePercent = value;
                RaisePropertyChanged();
            }
        }

        public bool UseFrameRateLimit
        {
            get => _source.UseFrameRateLimit;
            set
            {
                if (value == _source.UseFrameRateLimit)
                {
                    return;
                }

                _source.UseFrameRateLimit = value;
                RaisePropertyChanged();
            }
        }

        public bool UseRetinaScaling
        {
            get => _source.UseRetinaScaling;
            set
            {
                if (value == _source.UseRetinaScaling)
                {
                    return;
                }

                _source.UseRetinaScaling = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Only the ruler-list subscription is removed; the PriceSteps items and their commands are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            RulerTypes.CollectionChanged -= RulerTypesOnCollectionChanged;
        }

        /// <summary>
        /// Other items are unchecked by reference; the selected item's own IsChecked is not changed
        /// here.
        /// </summary>
        internal void SelectPriceStep(PropDOMSymbolTypeItem selected)
        {
            foreach (var item in PriceSteps)
            {
                if (!ReferenceEquals(item, selected))
                {
                    item.IsChecked = false;
                }
            }

            // Each call builds a new settings view model for the chosen symbol type and replaces
            // the panel's DataContext; the previous one is not disposed.
            var stepSettings = _propExchangeConfig.GetSymbolTypeSettings(selected.PriceStep);
            var settingsViewModel = new PropDOMSymbolTypeSettingsViewModel(_propExchangeConfig, stepSettings);
            _owner.SymbolTypeSettingsControl.DataContext = settingsViewModel;
            // Set after the DataContext assignment, so the new panel starts with the current
            // auto-populate state.
            settingsViewModel.IsAutoPopulateVolumesEnabled = _source.AutoPopulateVolumes;
        }

        /// <summary>
        /// Stores the user settings of every open DOM that has a symbol, whether or not Apply
        /// changed that DOM.
        /// </summary>
        private static void SaveDomViewModelsSettings()
        {
            foreach (var viewModel in ProgramCore.DockingManager.GetDOMs())
            {
                var symbol = viewModel.Symbol;
                if (symbol is null)
                {
                    continue;
                }

                // Settings are keyed by the symbol's hash code, and the clone is named with its
                // invariant text, e.g. -42 becomes "-42".
                var symbolId = symbol.GetHashCode();
                DOMUserConfig.AddOrUpdateSettings(symbolId, viewModel.UserSettings.Clone(symbolId.ToString(CultureInfo.InvariantCulture)), true);
            }
        }

        private void RulerTypesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_isRulerTypesUpdatingByCode)
            {
                return;
            }

            _isRulerTypesUpdatingByCode = true;
            try
            {
                // Only an added Percent or Ticks counts; if one event adds both, the last one in
                // NewItems wins.
                DOMRulerType? changeRulerType = null;
                if (e.NewItems is not null)
                {
                    foreach (var obj in e.NewItems)
                    {
                        if (obj is DOMRulerType rulerType && rulerType is DOMRulerType.Percent or DOMRulerType.Ticks)
                        {
                            changeRulerType = (DOMRulerType)obj;
                        }
                    }
                }

                // The opposite type is removed while the guard is set, so the CollectionChanged
                // raised by Remove returns early. Adding Ticks to [Percent] leaves [Ticks].
                switch (changeRulerType)
                {
                    case DOMRulerType.Percent:
                        RulerTypes.Remove(DOMRulerType.Ticks);
                        break;
                    case DOMRulerType.Ticks:
                        RulerTypes.Remove(DOMRulerType.Percent);
                        break;
                }

                // Runs for every unguarded change, including removals and other ruler types, so
                // the config always mirrors the list.
                SaveRulerTypes();
            }
            finally
            {
                // Reset in finally so an exception cannot leave the handler switched off for later
                // edits.
                _isRulerTypesUpdatingByCode = false;
            }
        }

        private void SaveRulerTypes()
        {
            // Clear and then AddRange replace the config's ruler types with the list's current
            // contents, keeping their order.
            _source.RulerTypes.Clear();
            _source.RulerTypes.AddRange(RulerTypes);
        }

        /// <summary>
        /// Each case casts newValue to the exact boxed type its caller passes: byte for Accuracy,
        /// int for AggregateDealsRange, and bool for the rest. An unboxing cast to any other type
        /// throws InvalidCastException.
        /// </summary>
        private void Apply(DOMExchangeSettingsType settingsType, object newValue, object? oldValue = null)
        {
            foreach (var domViewModel in ProgramCore.DockingManager.GetDOMs())
            {
                switch (settingsType)
                {
                    case DOMExchangeSettingsType.Accuracy:
                        // A DOM whose local flag is set keeps its own value; only DOMs that follow
                        // the exchange default take the new one.
                        if (!domViewModel.UserSettings.GeneralConfig.IsAccuracySetLocally)
                        {
                            domViewModel.UserSettings.GeneralConfig.Accuracy = (byte)newValue;
                        }

                        break;
                    case DOMExchangeSettingsType.MinimizeVolume:
                        if (!domViewModel.UserSettings.GeneralConfig.IsMinimizeVolumeSetLocally)
                        {
                            domViewModel.UserSettings.GeneralConfig.MinimizeVolume = (bool)newValue;
                        }

                        break;
                    case DOMExchangeSettingsType.AggregateDeals:
                        if (!domViewModel.UserSettings.DealsConfig.IsAggregateDealsSetLocally)
                        {
                            domViewModel.UserSettings.DealsConfig.AggregateDeals = (bool)newValue;
                        }

                        break;
                    case DOMExchangeSettingsType.AggregateDealsRange:
                        if (!domViewModel.UserSettings.DealsConfig.IsAggregateDealsRangeSetLocally)
                        {
                            domViewModel.UserSettings.DealsConfig.AggregateDealsRange = (int)newValue;
                        }

                        break;
                    case DOMExchangeSettingsType.IsDeltaColorizing:
                        if (!domViewModel.UserSettings.ClustersByVolumeConfig.IsDeltaColorizingSetLocally)
                        {
                            domViewModel.UserSettings.ClustersByVolumeConfig.IsDeltaColorizing = (bool)newValue;
                        }

                        break;
                }
            }

            // Saving happens after the loop, including for setting types that match no case.
            SaveDomViewModelsSettings();
        }

    }

    /// <summary>
    /// One toggle entry per symbol type in the owner's PriceSteps list. Selection is coordinated by
    /// the owner, not by the item.
    /// </summary>
    internal sealed class PropDOMSymbolTypeItem : ViewModelBase
    {
        private readonly PropDOMConfigViewModel _owner;
        private bool _isChecked;

        public PropDOMSymbolTypeItem(PropSettingsSymbolType priceStep, PropDOMConfigViewModel owner, bool isChecked)
        {
            PriceStep = priceStep;
            _owner = owner;
            _isChecked = isChecked;
            // Created without a canExecute observable, so the command is always enabled.
            ToggleCommand = ReactiveCommand.Create(Execute);
        }

        public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

        public PropSettingsSymbolType PriceStep { get; }
        public bool IsChecked
        {
            get => _isChecked;
            // RaiseAndSetIfChanged notifies only when the value differs, so SelectPriceStep
            // unchecking an already unchecked item raises nothing.
            set => this.RaiseAndSetIfChanged(ref _isChecked, value);
        }

        /// <summary>
        /// Delegates to the owner, which unchecks the other items and rebuilds the symbol-type
        /// settings panel for this item's PriceStep.
        /// </summary>
        private void Execute()
        {
            _owner.SelectPriceStep(this);
        }
    }
}
