/*
 * Exposes a DOMConfig as bindable settings properties. Each setter ignores a value equal to the
 * stored one, writes it into the config and raises change notification. VolumeInDollars,
 * OrdersInDollars and AutoPopulateVolumes also push the new value into open DOM windows that do
 * not hold their own local override. The constructor copies the ruler types into an observable
 * list that writes back to the config on every change. It also builds the exchange list and
 * selects its first item, which points the owning control's exchange subpanel at that exchange.
 * Dispose removes the ruler-list handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using EnumsNET;
using TradeApp.Controls.Settings.DOM;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using GeneralConfig = TradeApp.Models.Configuration.DOM.GeneralConfig;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.AutoPopulate;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class DOMConfigViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// This is the lowest value for both the percent default scale and FundingPercent, and the spin
    /// step in percent mode. For example, a funding value of 0.05 is read and stored as 0.1.
    /// </summary>
    internal static readonly decimal MinFundingPercentScale = 0.1M;

    /// <summary>
    /// SelectExchange reads and writes this control's scroll viewer and exchange settings
    /// subcontrol.
    /// </summary>
    private readonly DOMSettingsControl _settingsControl;
    /// <summary>
    /// Every property except Exchanges and RulerTypes reads and writes this object directly.
    /// </summary>
    private readonly DOMConfig _config;

    /// <summary>
    /// Working copy edited by the view; the CollectionChanged handler mirrors it into
    /// _config.RulerTypes.
    /// </summary>
    private AvaloniaList<DOMRulerType> _rulerTypes;
    private ObservableCollection<DOMConfigExchangeItem> _exchanges;

    public DOMConfigViewModel(DOMSettingsControl owner, DOMConfig source)
    {
        _settingsControl = owner;
        _config = source;

        // Copying into an AvaloniaList gives the view a list that raises CollectionChanged, so
        // edits can be copied back into the config.
        AvaloniaList<DOMRulerType> rulerTypes = new();
        foreach (DOMRulerType type in source.RulerTypes)
        {
            rulerTypes.Add(type);
        }

        _rulerTypes = rulerTypes;
        // The handler is attached only after the copy is filled, so the initial adds do not write
        // back into the config.
        RulerTypes.CollectionChanged += RulerTypes_OnCollectionChanged;

        // Every ExchangeType value is tried in the order GetValues returns them, and only those
        // registered in ExchangeStorage are kept.
        IReadOnlyList<object> types = Enums.GetValues(typeof(ExchangeType));
        List<DOMConfigExchangeItem> items = new(capacity: 16);

        // The first exchange actually added gets isFirst; a skipped Braroro exchange does not use
        // up the flag.
        bool isFirst = true;
        foreach (ExchangeType type in types.Cast<ExchangeType>())
        {
            if (TradingCore.ExchangeStorage.Contains(type))
            {
                IExchange exchange = TradingCore.ExchangeStorage[type];
                // Braroro exchanges are left out of the panel entirely.
                if (!exchange.IsBraroro)
                {
                    items.Add(new DOMConfigExchangeItem(exchange, this, isFirst));
                    isFirst = false;
                }
            }
        }

        Exchanges = new ObservableCollection<DOMConfigExchangeItem>(items);
        // Exchanges[0] throws if no non-Braroro exchange is registered, so at least one must exist
        // before the panel is built.
        SelectExchange(Exchanges[0]);
    }

    public bool IsMacOS
    {
        get => ProgramCore.IsMacOS;
    }

    /// <summary>
    /// The global value is also copied into each open DOM whose general config does not mark
    /// VolumeInDollars as set locally.
    /// </summary>
    public bool VolumeInDollars
    {
        get => _config.VolumeInDollars;
        set
        {
            if (value == _config.VolumeInDollars)
            {
                return;
            }

            _config.VolumeInDollars = value;

            foreach (DomViewModel dom in ProgramCore.DockingManager.GetDOMs())
            {
                if (dom.UserSettings.GeneralConfig.IsVolumeInDollarsSetLocally)
                {
                    continue;
                }

                dom.UserSettings.GeneralConfig.VolumeInDollars = value;

                // Only a window with a symbol has its settings stored. They are stored as a clone
                // keyed by the symbol hash, with the clone named by that hash as an
                // invariant-culture string.
                if (dom.Symbol != null)
                {
                    var domHash = dom.Symbol.GetHashCode();
                    DOMUserConfig.AddOrUpdateSettings(domHash, dom.UserSettings.Clone(domHash.ToString(CultureInfo.InvariantCulture)), true);
                }
            }

            RaisePropertyChanged(nameof(VolumeInDollars));
        }
    }

    public byte? MinimalShortSymbolsCount
    {
        get => _config.MinimalShortSymbolsCount;
        set
        {
            if (value == _config.MinimalShortSymbolsCount)
            {
                return;
            }

            // A null from a cleared editor never equals the stored byte, so it reaches this line.
            // It is stored as 0 and the notification lets the editor show 0 again.
            _config.MinimalShortSymbolsCount = value ?? 0;
            RaisePropertyChanged(nameof(MinimalShortSymbolsCount));
            return;
        }
    }

    /// <summary>
    /// The new value is applied to open windows with a symbol, unless the user has customised
    /// related volume settings in that window.
    /// </summary>
    public bool AutoPopulateVolumes
    {
        get => _config.AutoPopulateVolumes;
        set
        {
            if (value == _config.AutoPopulateVolumes)
            {
                return;
            }

            _config.AutoPopulateVolumes = value;

            foreach (DomViewModel dom in ProgramCore.DockingManager.GetDOMs()
                .Where(static d => d.Symbol != null))
            {
                GeneralConfig generalConfig = dom.UserSettings.GeneralConfig;
                ClustersConfig byVolumeConfig = dom.UserSettings.ClustersByVolumeConfig;
                ClustersConfig byBidAskConfig = dom.UserSettings.ClustersByBidAskConfig;
                ClustersConfig byDeltaConfig = dom.UserSettings.ClustersByDeltaConfig;
                // The exchange-level defaults are used here only to compare the big-volume
                // multipliers.
                BaseDOMExchangeConfig exchangeConfig =
                    TradingCore.ExchangeStorage.GetDOMConfig(dom.Symbol.Exchange);

                // A local override of auto-populate or of either full-scale volume in the general
                // config leaves the window unchanged.
                if (generalConfig.IsAutoPopulateVolumesSetLocally
                    || generalConfig.IsFullScaleVolumeSetLocally
                    || generalConfig.IsFullScaleVolumeInUSDSetLocally
                   )
                {
                    continue;
                }

                // A locally set big volume 1 blocks the update only while its multiplier equals
                // the exchange default. With an exchange multiplier of 3, a window at 3 is
                // skipped, but a window at 5 is still updated.
                if (generalConfig.IsBigVolume1InUSDSetLocally || generalConfig.IsBigVolume1SetLocally)
                {
                    if (generalConfig.BigVolume1Multiplier == exchangeConfig.BigVolume1Multiplier)
                    {
                        continue;
                    }
                }

                if (generalConfig.IsBigVolume2InUSDSetLocally || generalConfig.IsBigVolume2SetLocally)
                {
                    if (generalConfig.BigVolume2Multiplier == exchangeConfig.BigVolume2Multiplier)
                    {
                        continue;
                    }
                }

                // A local full-scale override in any of the three cluster configs also leaves the
                // window unchanged.
                if (byVolumeConfig.IsFullScaleVolumeSetLocally
                    || byVolumeConfig.IsFullScaleVolumeInUSDSetLocally
                    || byBidAskConfig.IsFullScaleVolumeSetLocally
                    || byBidAskConfig.IsFullScaleVolumeInUSDSetLocally
                    || byDeltaConfig.IsFullScaleVolumeSetLocally
                    || byDeltaConfig.IsFullScaleVolumeInUSDSetLocally
                   )
                {
                    continue;
                }

                // Local helpers are called as non-local calls so the change is not recorded as a
                // user edit of that window.
                if (value)
                {
                    AutoPopulateSettingsHelper.EnableLocalAutoPopulateVolumes(dom, force: true);
                }
                else
                {
                    AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(dom);
                }
            }


            // The notification is raised only after all eligible windows have been updated.
            RaisePropertyChanged(nameof(AutoPopulateVolumes));
            return;
        }
    }

    /// <summary>
    /// The global value is copied into open DOMs, as with VolumeInDollars.
    /// </summary>
    public bool OrdersInDollars
    {
        get => _config.OrdersInDollars;
        set
        {
            if (value == _config.OrdersInDollars)
            {
                return;
            }

            _config.OrdersInDollars = value;

            foreach (DomViewModel dom in ProgramCore.DockingManager.GetDOMs())
            {
                // This skip test reads the VolumeInDollars local flag, not an orders flag. A
                // window with a local volume-in-dollars override therefore also keeps its own
                // OrdersInDollars.
                if (dom.UserSettings.GeneralConfig.IsVolumeInDollarsSetLocally)
                {
                    continue;
                }

                dom.UserSettings.GeneralConfig.OrdersInDollars = value;

                if (dom.Symbol != null)
                {
                    var domHash = dom.Symbol.GetHashCode();
                    DOMUserConfig.AddOrUpdateSettings(domHash, dom.UserSettings.Clone(domHash.ToString(CultureInfo.InvariantCulture)), true);
                }
            }

            RaisePropertyChanged(nameof(OrdersInDollars));
        }
    }

    public ProfitDisplayType ProfitDisplay
    {
        get => _config.ProfitDisplay;
        set
        {
            if (value == _config.ProfitDisplay)
            {
                return;
            }

            _config.ProfitDisplay = value;
            RaisePropertyChanged(nameof(ProfitDisplay));
        }
    }

    public VolumeDisplayType VolumeDisplay
    {
        get => _config.VolumeDisplay;
        set
        {
            if (value == _config.VolumeDisplay)
            {
                return;
            }

            _config.VolumeDisplay = value;
            RaisePropertyChanged(nameof(VolumeDisplay));
        }
    }

    public bool DisplayResult
    {
        get => _config.DisplayResult;
        set
        {
            if (value == _config.DisplayResult)
            {
                return;
            }

            _config.DisplayResult = value;
            RaisePropertyChanged(nameof(DisplayResult));
        }
    }

    public bool DisplayBottomTradeStats
    {
        get => _config.DisplayBottomTradeStats;
        set
        {
            if (value == _config.DisplayBottomTradeStats)
            {
                return;
            }

            _config.DisplayBottomTradeStats = value;
            RaisePropertyChanged(nameof(DisplayBottomTradeStats));
        }
    }

    public bool UseFrameRateLimit
    {
        get => _config.UseFrameRateLimit;
        set
        {
            if (value == _config.UseFrameRateLimit)
            {
                return;
            }

            _config.UseFrameRateLimit = value;
            RaisePropertyChanged(nameof(UseFrameRateLimit));
        }
    }

    public bool UseRetinaScaling
    {
        get => _config.UseRetinaScaling;
        set
        {
            if (value == _config.UseRetinaScaling)
            {
                return;
            }

            _config.UseRetinaScaling = value;
            RaisePropertyChanged(nameof(UseRetinaScaling));
        }
    }

    public bool UsePartialRender
    {
        get => _config.UsePartialRender;
        set
        {
            if (value == _config.UsePartialRender)
            {
                return;
            }

            _config.UsePartialRender = value;
            RaisePropertyChanged(nameof(UsePartialRender));
        }
    }

    public int? ZoomStep
    {
        get => _config.ZoomStep;
        set
        {
            if (value == _config.ZoomStep)
            {
                return;
            }

            // A cleared editor (null) is stored as 0, the same as for the other nullable numeric
            // settings here.
            _config.ZoomStep = value ?? 0;
            RaisePropertyChanged(nameof(ZoomStep));
        }
    }

    public int? OrderSpaceWidth
    {
        get => _config.OrderSpaceWidth;
        set
        {
            if (value == _config.OrderSpaceWidth)
            {
                return;
            }

            _config.OrderSpaceWidth = value ?? 0;
            RaisePropertyChanged(nameof(OrderSpaceWidth));
        }
    }

    public int? ZoomStepMouse
    {
        get => _config.ZoomStepMouse;
        set
        {
            if (value == _config.ZoomStepMouse)
            {
                return;
            }

            _config.ZoomStepMouse = value ?? 0;
            RaisePropertyChanged(nameof(ZoomStepMouse));
        }
    }

    public bool EnableDoubleClickClustersHide
    {
        get => _config.EnableDoubleClickClustersHide;
        set
        {
            if (value == _config.EnableDoubleClickClustersHide)
            {
                return;
            }

            _config.EnableDoubleClickClustersHide = value;
            RaisePropertyChanged(nameof(EnableDoubleClickClustersHide));
        }
    }

    public bool ShowGrid
    {
        get => _config.ShowGrid;
        set
        {
            if (value == _config.ShowGrid)
            {
                return;
            }

            _config.ShowGrid = value;
            RaisePropertyChanged(nameof(ShowGrid));
        }
    }

    public DOMGridPriceMode GridPriceMode
    {
        get => _config.GridPriceMode;
        set
        {
            if (value == _config.GridPriceMode)
            {
                return;
            }

            _config.GridPriceMode = value;
            RaisePropertyChanged(nameof(GridPriceMode));
        }
    }

    /// <summary>
    /// The mode decides which backing field ScaleByDefault uses and which editor limits apply.
    /// </summary>
    public DOMScalesViewMode ScaleViewModeByDefault
    {
        get => _config.ScaleViewModeByDefault;
        set
        {
            if (value == _config.ScaleViewModeByDefault)
            {
                return;
            }

            _config.ScaleViewModeByDefault = value;

            // Every property derived from the mode is re-raised, so the editor picks up the new
            // increment, format, parse style, bounds and value together.
            RaisePropertyChanged(nameof(ScaleViewModeByDefault));
            RaisePropertyChanged(nameof(ScaleByDefaultIncrement));
            RaisePropertyChanged(nameof(ScaleByDefaultFormatString));
            RaisePropertyChanged(nameof(ScaleByDefaultParsingNumberStyle));
            RaisePropertyChanged(nameof(ScaleByDefaultMinValue));
            RaisePropertyChanged(nameof(ScaleByDefaultMaxValue));
            RaisePropertyChanged(nameof(ScaleByDefault));
        }
    }

    /// <summary>
    /// Percent mode shows grouping and up to one decimal, so 1234.56 shows as 1,234.6. Price mode
    /// shows a whole number with grouping.
    /// </summary>
    public string ScaleByDefaultFormatString
    {
        get => ScaleViewModeByDefault == DOMScalesViewMode.Percent ? "#,0.#" : "N0";
    }

    public decimal ScaleByDefaultIncrement
    {
        get => ScaleViewModeByDefault == DOMScalesViewMode.Percent ? MinFundingPercentScale : 1M;
    }

    public System.Globalization.NumberStyles ScaleByDefaultParsingNumberStyle
    {
        // Percent input may contain a decimal point; price input is parsed as an integer.
        get => ScaleViewModeByDefault == DOMScalesViewMode.Percent ? NumberStyles.AllowDecimalPoint : NumberStyles.Integer;
    }

    /// <summary>
    /// Percent mode allows 0.1 to 100; price mode allows 1 to 10,000,000.
    /// </summary>
    public decimal ScaleByDefaultMinValue
    {
        get => ScaleViewModeByDefault == DOMScalesViewMode.Percent ? MinFundingPercentScale : 1M;
    }

    public decimal ScaleByDefaultMaxValue
    {
        get => ScaleViewModeByDefault == DOMScalesViewMode.Percent ? 100 : 10_000_000;
    }

    /// <summary>
    /// The value is boxed because one editor binds to it in both modes. It holds the percent value
    /// or the price value, depending on ScaleViewModeByDefault.
    /// </summary>
    public object ScaleByDefault
    {
        get =>
            ScaleViewModeByDefault == DOMScalesViewMode.Percent ?
            _config.ScalePercentByDefault : (object)_config.ScalePriceByDefault;
        set
        {
            // This compares object references. Equal numbers usually come in different boxes, so
            // they pass the check and are written again.
            if (value == ScaleByDefault)
            {
                return;
            }

            if (ScaleViewModeByDefault == DOMScalesViewMode.Percent)
            {
                // Null resets the percent to 1.5. Conversion uses the invariant culture, so the
                // text "2.5" becomes 2.5 whatever the UI culture.
                _config.ScalePercentByDefault =
                    value is not null ?
                    Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 1.5M;
            }
            else
            {
                // Null resets the price to 1. Convert.ToInt32 rounds to even, so a decimal 2.5
                // becomes 2.
                _config.ScalePriceByDefault =
                    value is not null ?
                    Convert.ToInt32(value, CultureInfo.InvariantCulture) : 1;
            }

            RaisePropertyChanged(nameof(ScaleByDefault));
        }
    }

    public bool IsAutoCenteringEnabled
    {
        get => _config.IsAutoCenteringEnabled;
        set
        {
            if (value == _config.IsAutoCenteringEnabled)
            {
                return;
            }

            _config.IsAutoCenteringEnabled = value;
            RaisePropertyChanged(nameof(IsAutoCenteringEnabled));
        }
    }

    public decimal AutoCenteringDistancePercent
    {
        get => _config.AutoCenteringDistancePercent;
        set
        {
            if (value == _config.AutoCenteringDistancePercent)
            {
                return;
            }

            _config.AutoCenteringDistancePercent = value;
            RaisePropertyChanged(nameof(AutoCenteringDistancePercent));
        }
    }

    public bool IsAdvancedLinkingEnabled
    {
        get => _config.IsAdvancedLinkingEnabled;
        set
        {
            if (value == _config.IsAdvancedLinkingEnabled)
            {
                return;
            }

            _config.IsAdvancedLinkingEnabled = value;
            RaisePropertyChanged(nameof(IsAdvancedLinkingEnabled));
        }
    }

    /// <summary>
    /// The setter raises no notification; the list is assigned once, in the constructor.
    /// </summary>
    public ObservableCollection<DOMConfigExchangeItem> Exchanges
    {
        get => _exchanges;
        set => _exchanges = value;
    }

    public bool SizeByVolumeDealsFeed
    {
        get => _config.SizeByVolumeDealsFeed;
        set
        {
            if (value == _config.SizeByVolumeDealsFeed)
            {
                return;
            }

            _config.SizeByVolumeDealsFeed = value;
            RaisePropertyChanged(nameof(SizeByVolumeDealsFeed));
        }
    }

    public bool ShowOvalPrints
    {
        get => _config.ShowOvalPrints;
        set
        {
            if (value == _config.ShowOvalPrints)
            {
                return;
            }

            _config.ShowOvalPrints = value;
            RaisePropertyChanged(nameof(ShowOvalPrints));
        }
    }

    public bool ShowPriceChangesInTab
    {
        get => _config.ShowPriceChangesInTab;
        set
        {
            if (value == _config.ShowPriceChangesInTab)
            {
                return;
            }

            _config.ShowPriceChangesInTab = value;
            RaisePropertyChanged(nameof(ShowPriceChangesInTab));
        }
    }

    public bool ShowExchangeIconInTab
    {
        get => _config.ShowExchangeIconInTab;
        set
        {
            if (value == _config.ShowExchangeIconInTab)
            {
                return;
            }

            _config.ShowExchangeIconInTab = value;
            RaisePropertyChanged(nameof(ShowExchangeIconInTab));
        }
    }

    public int? RowPadding
    {
        get => _config.RowPadding;
        set
        {
            if (value == _config.RowPadding)
            {
                return;
            }

            // GetValueOrDefault stores 0 for null, like the other nullable numeric setters.
            _config.RowPadding = value.GetValueOrDefault();
            RaisePropertyChanged(nameof(RowPadding));
        }
    }

    /// <summary>
    /// The write-back handler is attached to the list created in the constructor; a list assigned
    /// here is not watched by it.
    /// </summary>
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
            RaisePropertyChanged(nameof(RulerTypes));
        }
    }

    public TimeToFundingMode TimeToFunding
    {
        get => _config.TimeToFunding;
        set
        {
            if (value == _config.TimeToFunding)
            {
                return;
            }

            _config.TimeToFunding = value;

            RaisePropertyChanged(nameof(TimeToFunding));
        }
    }

    public decimal? FundingPercent
    {
        // Null and values under 0.1 both read as 0.1, so the editor never shows less than the
        // minimum.
        get => Math.Max(_config.FundingPercent ?? MinFundingPercentScale, MinFundingPercentScale);
        set
        {
            // This compares against the raw stored value, not the clamped value the getter
            // returns.
            if (value == _config.FundingPercent)
            {
                return;
            }

            // The value is clamped to at least 0.1 and rounded to two decimals: null and 0.05
            // become 0.1, and 1.234 becomes 1.23.
            _config.FundingPercent = Math.Round(Math.Max(value ?? MinFundingPercentScale, MinFundingPercentScale), 2);

            RaisePropertyChanged(nameof(FundingPercent));
        }
    }

    /// <summary>
    /// This detaches from the list currently held in RulerTypes; until it is called, ruler edits
    /// keep writing into _config.
    /// </summary>
    public void Dispose()
    {
        RulerTypes.CollectionChanged -= RulerTypes_OnCollectionChanged;
    }

    /// <summary>
    /// Every other item is unchecked; the selected item's IsChecked is left as it is. The subpanel
    /// is then pointed at the exchange and given the global auto-populate flag.
    /// </summary>
    internal void SelectExchange(DOMConfigExchangeItem selectedExchange)
    {
        foreach (DOMConfigExchangeItem item in this.Exchanges)
        {
            if (item == selectedExchange)
            {
                continue;
            }

            item.IsChecked = false;
        }

        // The offset is saved before the subpanel is re-pointed and restored afterwards, so the
        // settings panel keeps its scroll position across the switch.
        var scrollOffset = _settingsControl.ScrollViewer.Offset;

        _settingsControl.ExchangeSettingsControl.Owner = selectedExchange.ExchangeType;
        _settingsControl.ExchangeSettingsControl.IsGlobalAutoPopulateVolumesEnabled = AutoPopulateVolumes;

        _settingsControl.ScrollViewer.Offset = scrollOffset;
    }

    /// <summary>
    /// Any change, of any kind, rebuilds the config list from the whole working list, so its order
    /// and duplicates match the UI list exactly.
    /// </summary>
    private void RulerTypes_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _config.RulerTypes.Clear();
        _config.RulerTypes.AddRange(RulerTypes);
    }
}
