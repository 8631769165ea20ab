/*
 * Holds the chart document's bindable and render-side state, and ties symbol, timeframe and
 * connection changes to the subscription and redraw steps they need. The Symbol, TimeFrame and
 * ActiveConnection setters each run a fixed order. They detach or unsubscribe from the outgoing
 * value, swap the field, reset the visible window, resubscribe and attach new listeners, and raise
 * change notifications last. Several setters do not redraw themselves but set flags on the owner
 * window (NeedUpdateTrades, NeedUpdateDrawings) or request a render through NeedUpdateData. Static
 * members such as the spacing table, user themes and the volume and open-interest messages are
 * shared by every instance of the class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using ReactiveUI;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew :
    WindowDocument,
    IRenderObjectModel,
    IWindowViewModel,
    IDisposable,
    ISymbolsSelector,
    IHasConnection,
    IBusSender,
    IBusListener,
    ILinkListener,
    IDockTabProvider,
    ITickListener,
    IBannedStatusListener,
    ITradeListener,
    IBatchTickersListener,
    IChartViewModel,
    IOrderListener,
    IOpenInterestListener
{
    /// <summary>
    /// Switching symbols detaches all drawing and price-level handlers from the old symbol, drops
    /// kline and additional subscriptions, swaps the field, resets scrolling, resubscribes and
    /// re-attaches handlers. An equal symbol returns early. When both the old and new values are
    /// null, the full reset still runs.
    /// </summary>
    public Symbol? Symbol
    {
        get => _symbol;
        set
        {
            if (_symbol != null && _symbol.Equals(value)) return;

            // Detaching before the swap keeps drawing and level events of the outgoing symbol from
            // reaching this chart.
            if (_symbol != null)
            {
                _symbol.VDrawings.OnDrawingObjectAdded -= VDrawings_OnDrawingObjectAdded;
                _symbol.VDrawings.OnDrawingObjectsRemoved -= VDrawings_OnDrawingObjectsRemoved;
                _symbol.VDrawings.OnDrawingObjectChanged -= VDrawings_OnDrawingObjectChanged;
                _symbol.PriceLevels.OnLevelAdded -= PriceLevels_OnLevelAdded;
                _symbol.PriceLevels.OnLevelsRemoved -= PriceLevels_OnLevelsRemoved;
                _symbol.PriceLevels.OnLevelChanged -= PriceLevels_OnLevelChanged;
            }

            // These calls run before _symbol is reassigned, so any read of _symbol inside them
            // sees the outgoing symbol.
            UnsubscribeFromSymbol();
            UnsubscribeKlines();
            UnsubscribeAdditional();

            // Tab-group indicators are saved only when moving from one symbol to another, not when
            // the first symbol is set or the symbol is cleared.
            if (_symbol != null && value != null)
                SaveTabGroupIndicators();

            _symbol = value;
            UpdateTabTitle();
            RefreshTimeFrameState();

            // A value above 1 is an absolute time for the old data and is replaced by the slot
            // offset -10. Zero or negative offsets are kept. The LastVisibleTime setter then
            // re-evaluates the value against the current klines.
            LastVisibleTime = LastVisibleTime > 1 ? -10 : LastVisibleTime;
            OwnerWindow?.RootArea.ChartArea.TimeBar.SetPixelShift(0, false);
            ResetVisibleState();
            // The chart counts as connected only when the new symbol's owner reports Connected. A
            // null symbol gives false.
            IsConnected = _symbol != null && _symbol.Owner.Status == Braroro.Enums.ConnectionStatus.Connected;
            SubscribeKlines(true);

            if (_symbol != null)
            {
                _symbol.VDrawings.OnDrawingObjectAdded += VDrawings_OnDrawingObjectAdded;
                _symbol.VDrawings.OnDrawingObjectsRemoved += VDrawings_OnDrawingObjectsRemoved;
                _symbol.VDrawings.OnDrawingObjectChanged += VDrawings_OnDrawingObjectChanged;
                _symbol.PriceLevels.OnLevelAdded += PriceLevels_OnLevelAdded;
                _symbol.PriceLevels.OnLevelsRemoved += PriceLevels_OnLevelsRemoved;
                _symbol.PriceLevels.OnLevelChanged += PriceLevels_OnLevelChanged;
                ConditionHash = _symbol.GetHashCode();
                // Daily trades are loaded only when the active connection's exchange type matches
                // the symbol's exchange. Otherwise Trades is left as it was.
                if (ActiveConnection?.Type == _symbol?.Exchange)
                    Trades = ActiveConnection?.Account?.GetDailyTrades(_symbol);

                // OwnerWindow is a cast on every access, so it is read once into a local.
                var owner = OwnerWindow;
                if (owner != null)
                {
                    owner.RootArea.RefreshDrawings();
                    owner.RootArea.RefreshPriceLevels();
                    owner.NeedUpdateDrawings = true;
                    owner.NeedUpdateTrades = true;
                }

                // The indexer is assumed to hold an entry for every symbol exchange. Listeners are
                // also attached to the Braroro storage for non-Braroro exchanges, so connection
                // changes on either side are seen.
                var exchange = TradeApp.TradingSystem.TradingCore.ExchangeStorage[_symbol!.Exchange];
                // For non-Braroro exchanges, the same handler is also attached to the Braroro
                // storage entry, so connection changes on both sides are seen.
                exchange.UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
                if (!exchange.IsBraroro)
                    TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetBraroro(_symbol.Exchange).UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
                
                // The tab's alerted look mirrors whether the new symbol's price levels are
                // animating.
                if (_symbol.PriceLevels.IsAnimated)
                {
                    _isAlerted = true;
                    _tab?.SetAlertedState(_symbol.PriceLevels);
                }
                else
                {
                    _isAlerted = false;
                    _tab?.ResetAlertedState();
                }

                IsPreTradingMode = _symbol.Status == Braroro.Enums.TradeStatus.PreTrading;
            }

            // Notifications fire only after every field above is updated, so listeners see a
            // consistent state.
            this.RaisePropertyChanged(nameof(Symbol));
            _symbolChanged?.Invoke(this, Symbol);
        }
    }

    /// <summary>
    /// A plain field with no change notification. Redraws of trades go through the owner window's
    /// NeedUpdateTrades flag.
    /// </summary>
    public List<Trade>? Trades
    {
        get => _trades;
        set => _trades = value;
    }

    public SymbolFilterType SymbolFilterType { get => _symbolFilterType; set => _symbolFilterType = value; }

    public string? SymbolTypeTitle
    {
        get => _symbolTypeTitle;
        set => this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
    }
    
    /// <summary>
    /// Computed from TimeFrame. The TimeFrame setter raises its change notification by hand.
    /// </summary>
    public string TimeFrameDescription => TimeFrame.GetDescription();

    /// <summary>
    /// Changing the interval drops the current subscriptions and then resubscribes klines,
    /// additional data and open interest for the new interval.
    /// </summary>
    public Braroro.Enums.KlineIntervalType TimeFrame
    {
        get => _timeFrame;
        set
        {
            if (_timeFrame.Equals(value)) return;

            UnsubscribeKlines();
            UnsubscribeAdditional();

            _timeFrame = value;
            // An empty SupportedIntervalTypes list means no restriction. For an unsupported
            // interval, the field keeps the new value, but the setter only refreshes timeframe
            // state and returns without resubscribing or raising notifications.
            if (SupportedIntervalTypes.Count > 0 && !SupportedIntervalTypes.Contains(TimeFrame))
            {
                RefreshTimeFrameState();
                return;
            }
            LastVisibleTime = LastVisibleTime > 1 ? -10 : LastVisibleTime;
            OwnerWindow?.RootArea.ChartArea.TimeBar.SetPixelShift(0, false);
            ResetVisibleState();
            SubscribeKlines(false);
            UpdateAdditionalSubscribes();
            UpdateOISubscribes();
            this.RaisePropertyChanged(nameof(TimeFrame));
            this.RaisePropertyChanged(nameof(TimeFrameDescription));
        }
    }

    public SolidColorBrush? ConnectionColor
    {
        // With no active connection, the theme's tab-header hover brush is shown instead of the
        // stored connection brush.
        get => ActiveConnection == null ? ColorsUtility.GetBrush("tabheader_hover_bg_brush") : _connectionColor;
    }

    public bool UseConnection => true;

    /// <summary>
    /// The setter moves the settings and status handlers from the old connection to the new one,
    /// reloads daily trades when the new one is connected to the symbol's exchange, and rebuilds
    /// the connection brush.
    /// </summary>
    public TradeApp.TradingSystem.Interfaces.IExchangeUserConnection? ActiveConnection
    {
        get => _activeConnection;
        set
        {
            // Reference comparison on the interface, so a different connection object with equal
            // settings still counts as a change.
            if (ActiveConnection == value) return;
            
            if (_activeConnection != null)
            {
                _activeConnection.Settings.PropertyChanged -= OnConnectionSettingsPropertyChanged;
                _activeConnection.OnStatusChanged -= OnStatusChanged;
            }
            
            _activeConnection = value;
            var newColor = Colors.Transparent;

            if (_activeConnection != null)
            {
                _activeConnection.Settings.PropertyChanged += OnConnectionSettingsPropertyChanged;
                _activeConnection.OnStatusChanged += OnStatusChanged;
                if (_activeConnection.Status == ExchangeStatus.Connected && _symbol != null &&
                    _activeConnection.Type == _symbol?.Exchange)
                    Trades = _activeConnection.Account?.GetDailyTrades(_symbol);

                // The brush colour is copied channel by channel (A, R, G, B) from the connection
                // settings. It stays Transparent when the connection is null.
                newColor =  new Color(_activeConnection.Settings.Color.A,
                    _activeConnection.Settings.Color.R,
                    _activeConnection.Settings.Color.G,
                    _activeConnection.Settings.Color.B);
            }
            // The brush is created on the UI thread asynchronously, so _connectionColor may still
            // hold the previous brush when the ActiveConnection notification below fires.
            Dispatcher.UIThread.InvokeAsync(() => { _connectionColor = new SolidColorBrush(newColor); });
            this.RaisePropertyChanged(nameof(ActiveConnection));
        }
    }

    public SymbolsSelectorViewModel? SymbolsSelectorViewModel { get => _symbolsSelectorViewModel; set => _symbolsSelectorViewModel = value; }

    /// <summary>
    /// Null when the owning control is not a ChartWindowNew.
    /// </summary>
    public ChartWindowNew? OwnerWindow => OwnerControl as ChartWindowNew;

    public bool IsHotkeysBlocked
    {
        get => _isHotkeysBlocked;
        set => _isHotkeysBlocked = value;
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        set => _isLoaded = value;
    }

    /// <summary>
    /// False when there is no symbol or the symbol has no owner.
    /// </summary>
    public bool IsBanned => Symbol?.Owner?.IsBanned == true;
    
    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    #region IBusListener
    public string? LinkedSenderID
    {
        get => _linkedSenderId;
        set => _linkedSenderId = value;
    }
    #endregion

    internal string? TabGroupSlot
    {
        get => _tabGroupSlot;
        set => _tabGroupSlot = value;
    }

    public List<Braroro.Enums.KlineIntervalType> SupportedIntervalTypes { get => _supportedIntervalTypes; }

    /// <summary>
    /// Paint caches are keyed by their style attributes, so equal styles reuse one SKPaint.
    /// Concurrent dictionaries allow access from more than one thread.
    /// </summary>
    public ConcurrentDictionary<long, SKPaint> BlendPaints { get => _blendPaints; }

    public ConcurrentDictionary<(SkiaSharp.SKColor, float, float,
        bool, int), SKPaint> DrawPaints { get => _drawPaints; }

    public ConcurrentDictionary<(SkiaSharp.SKColor, float, string,
        int, SkiaSharp.SKFontStyleSlant), SKPaint> TextPaints { get => _textPaints; }

    public ConcurrentDictionary<(SkiaSharp.SKColor, float, bool),
        SKPaint> FillPaints{ get => _fillPaints; }
    
    /// <summary>
    /// False until the product context is initialized, so IsCryptoMode reads true before
    /// initialization.
    /// </summary>
    internal static bool IsPropMode =>
        TradeApp.Core.Product.ProductContext.IsInitialized &&
        TradeApp.Core.Product.ProductContext.Current.IsProp;

    internal static bool IsCryptoMode => !IsPropMode;

    internal static bool SyncOpenChartsLayout => false;

    /// <summary>
    /// Static, so one message is shared by all chart instances.
    /// </summary>
    internal static UpdateAllVolumesMessage? UpdateAllVolumesMessage
    {
        get => _updateAllVolumesMessage;
        set => _updateAllVolumesMessage = value;
    }

    internal static UpdateAllOpenInterestMessage? UpdateAllOpenInterestMessage
    {
        get => _updateAllOpenInterestMessage;
        set => _updateAllOpenInterestMessage = value;
    }
    
    /// <summary>
    /// The getter returns null until the setter has run. Setting the table rebuilds SpacingIndexes
    /// from the third array's first element of every entry whose first array starts above 1, sorted
    /// ascending. For example, entries with (first, third) of (2, 30), (1, 10) and (3, 20) give
    /// [20, 30]. Each value needs at least three non-empty arrays, or indexing throws.
    /// </summary>
    internal static Dictionary<int, List<int[]>> SpacingDict
    {
        get => _spacingDict!;
        set
        {
            _spacingDict = value;
            SpacingIndexes = value.Where(x => x.Value[0][0] > 1)
                .Select(x => x.Value[2][0])
                .Order()
                .ToList();
        }
    }

    /// <summary>
    /// Can also be assigned directly, which bypasses the rebuild from SpacingDict.
    /// </summary>
    internal static List<int>? SpacingIndexes
    {
        get => _spacingIndexes;
        set => _spacingIndexes = value;
    }
    
    internal static AvaloniaList<ThemeSettings>? UserThemes
    {
        get => _userThemes;
        set => _userThemes = value;
    }

    internal bool SocketStateChanged
    {
        get => _socketStateChanged;
        set => _socketStateChanged = value;
    }

    internal int VisibleCount
    {
        get => _visibleCount;
        set => _visibleCount = value;
    }

    internal bool UseMagnet
    {
        // The global magnet state overrides the per-chart flag. When it is on, clearing _useMagnet
        // has no visible effect.
        get => ChartWindowNew.MagnetState || _useMagnet;
        set => _useMagnet = value;
    }

    /// <summary>
    /// Init-only: the settings object is fixed when the view model is constructed.
    /// </summary>
    internal EditPanelSettings EditPanelSettings
    {
        get => _editPanelSettings;
        init => _editPanelSettings = value;
    }

    internal decimal VisibleMinPrice
    {
        get => _visibleMinPrice;
        private set => _visibleMinPrice = value;
    }

    internal decimal VisibleMaxPrice
    {
        get => _visibleMaxPrice;
        private set => _visibleMaxPrice = value;
    }

    internal bool HasData
    {
        get => _hasData;
        set => _hasData = value;
    }

    internal decimal VisibleMinVolume
    {
        get => _visibleMinVolume;
        private set => _visibleMinVolume = value;
    }

    internal decimal VisibleMaxVolume
    {
        get => _visibleMaxVolume;
        private set => _visibleMaxVolume = value;
    }

    #region LastSlotTimeMarker

    /// <summary>
    /// Negative stored values are slot offsets counted back from the last kline, and positive ones
    /// are kline times. The value -10 doubles as the "no data" marker.
    /// </summary>
    internal long LastVisibleTime
    {
        get => _lastVisibleTime;
        set
        {
            // not loaded
            if (Klines.GetLast()?.StartTime is not { } lastTime || lastTime <= 0)
            {
                _lastVisibleTime = -10;
                return;
            }

            var timeBar = OwnerWindow?.RootArea.ChartArea.TimeBar;
            // A non-positive input is first turned into a time by shifting the last kline time by
            // its magnitude. The time bar is used when present, and the interval utility
            // otherwise.
            if (value <= 0)
                value = timeBar?.ShiftTime(lastTime, -value)
                    ?? Core.Utils.KlineIntervalTypeUtility.ShiftTime(TimeFrame, lastTime, -value);
            var diff = timeBar?.GetSlotDistance(value, lastTime)
                ?? Core.Utils.KlineIntervalTypeUtility.GetSlotDistance(TimeFrame, value, lastTime);
            // This keeps the view from scrolling too far past the last kline. With VisibleCount 50
            // and a slot distance of -60, 2-(-60)=62 ≥ 50, so diff becomes -48 and -48 is stored.
            // With a distance of 5, 2-5 < 50, so the time itself is stored.
            if (2 - diff >= VisibleCount)
                diff = 2 - VisibleCount;
            _lastVisibleTime = diff < 0 ? diff : value;
        }
    }

    internal long ActualLastVisibleTime
    {
        get => _actualLastVisibleTime;
        set => _actualLastVisibleTime = value;
    }

    #endregion

    internal int CurrentIndexWidth
    {
        get => _currentIndexWidth;
        set => _currentIndexWidth = value;
    }

    /// <summary>
    /// Throws until SpacingIndexes is set. CurrentIndexWidth must also be a valid index into that
    /// list.
    /// </summary>
    internal int TimeBarWidth =>
        (SpacingIndexes ?? throw new InvalidOperationException("Chart spacing is not initialized."))[CurrentIndexWidth];

    internal int SpacingIndex
    {
        get => _spacingIndex;
        set => _spacingIndex = value;
    }

    internal bool IsPreTradingMode
    {
        get => _isPreTradingMode;
        private set
        {
            if (_isPreTradingMode == value) return;
            _isPreTradingMode = value;
            this.RaisePropertyChanged(nameof(IsPreTradingMode));
        }
    }

    #region ChangePercent

    /// <summary>
    /// A notification is raised only when the displayed value changes. ChangePercentUpdate runs
    /// only when the sign changes, so small moves on the same side of zero skip both.
    /// </summary>
    internal decimal? ChangePercent
    {
        get => _changePercent;
        set
        {
            if (_changePercent == value) return;
            
            var prev = _changePercent;
            _changePercent = value;
            
            if (!ChangePercentUtility.IsShownEqual(prev, value))
                this.RaisePropertyChanged(nameof(ChangePercent));
            
            if (!ChangePercentUtility.IsSignEqual(prev, value))
                ChangePercentUpdate();
        }
    }
    
    internal SolidColorBrush? ChangePercentBrush
    {
        get => _changePercentBrush;
        set => this.RaiseAndSetIfChanged(ref _changePercentBrush, value);
    }

    /// <summary>
    /// The tab shows price changes only when both the global chart setting and this chart's own
    /// flag are on.
    /// </summary>
    internal bool ShowPriceChangesInTab => TradeApp.Core.ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab && _showPriceChangesInTab;
    #endregion

    internal bool ShowExchangeIconInTab => TradeApp.Core.ProgramCore.ConfigManager.Chart.ShowExchangeIconInTab;

    /// <summary>
    /// Theme variant of the chart's popups, taken from the chart theme setting.
    /// </summary>
    internal Avalonia.Styling.ThemeVariant ChartThemeTheme => TradeApp.Core.Configuration.ConfigManager.GetAvaloniaTheme(TradeApp.Core.ProgramCore.ConfigManager.General.VChartTheme ?? TradeApp.Models.Configuration.App.GeneralConfig.DefaultVChartTheme);

    internal bool NeedResetScale
    {
        get => _needResetScale;
        set => _needResetScale = value;
    }

    internal VChartFullScreenWindow? FullScreenWindowOwner
    {
        get => _fullScreenWindowOwner;
        set => _fullScreenWindowOwner = value;
    }

    internal bool SymbolsSelectorIsOpen
    {
        get => _symbolsSelectorIsOpen;
        set
        {
            if (_symbolsSelectorIsOpen == value) return;
            _symbolsSelectorIsOpen = value;
            this.RaisePropertyChanged(nameof(SymbolsSelectorIsOpen));
        }
    }

    /// <summary>
    /// Embedding Id gives each chart's selectors distinct identifiers.
    /// </summary>
    internal string SymbolsSelectorId => $"ChartSymbolsSelector{Id}";
    internal string TimeFrameSelectorId => $"ChartTimeFrameSelector{Id}";

    private string GetVChartDrawingButtonsId() => $"VChartDrawingButtons{Id}";

    private string GetVChartIndicatorsButtonsId() => $"VChartIndicatorsButtons{Id}";

    internal bool IsBraroroConnection
    {
        get => _isBraroroConnection;
        set => this.RaiseAndSetIfChanged(ref _isBraroroConnection, value);
    }

    internal SvgImage? ExchangeIcon
    {
        get => _exchangeIcon;
        set => this.RaiseAndSetIfChanged(ref _exchangeIcon, value);
    }

    /// <summary>
    /// Rendering needs a symbol, a connected state and a symbol owner that is not banned.
    /// </summary>
    internal bool RenderActive => Symbol != null && IsConnected && !IsBanned;

    internal KlinesPages Klines
    {
        get => _klines;
        set => _klines = value;
    }
    
    /// <summary>
    /// The getter asserts non-null, so the typeface must be assigned before use. The setter caches
    /// the family name alongside it.
    /// </summary>
    internal SkiaSharp.SKTypeface NormalTypeFace
    {
        get => _normalTypeFace!;
        set
        {
            _normalTypeFace = value;
            NormalTypeFaceFamilyName = _normalTypeFace.FamilyName;
        }
    }
    internal SkiaSharp.SKTypeface SemiBoldTypeFace
    {
        get => _semiBoldTypeFace!;
        set
        {
            _semiBoldTypeFace = value;
            SemiBoldTypeFaceFamilyName = _semiBoldTypeFace.FamilyName;
        }
    }
    internal string NormalTypeFaceFamilyName
    {
        get => _normalTypeFaceFamilyName;
        private set => _normalTypeFaceFamilyName = value;
    }
    internal string SemiBoldTypeFaceFamilyName
    {
        get => _semiBoldTypeFaceFamilyName;
        private set => _semiBoldTypeFaceFamilyName = value;
    }

    /// <summary>
    /// Setting true also asks the owner's render thread for a frame. Setting false only clears the
    /// flag.
    /// </summary>
    internal bool NeedUpdateData
    {
        get => _needUpdateData;
        set
        {
            _needUpdateData = value;
            if (value) OwnerWindow?.RenderThread?.RequestRender();
        }
    }

    internal ChartViewModelNew? SyncCross
    {
        // When cross sync is off in the config, the getter returns null, but the stored chart is
        // kept for when the setting is turned back on.
        get => TradeApp.Core.ProgramCore.ConfigManager.Chart.SyncCross ? _syncCross : null;
        set
        {
            // Assigning a chart refreshes the owner window's foreground layer so the cross is
            // redrawn.
            _syncCross = value;
            OwnerWindow?.UpdateForeground(false);
        }
    }

    internal long CurrentTime
    {
        get => _currentTime;
        set => _currentTime = value;
    }

    internal ConcurrentDictionary<Guid, Windows.ChartNew.Elements.ValueAxisSettings> AxisSettings
    {
        get => _axisSettings;
        set => _axisSettings = value;
    }

    internal decimal CurrentPrice
    {
        get => _currentPrice;
        set => _currentPrice = value;
    }

    internal decimal CurrentVolume
    {
        get => _currentVolume;
        set => _currentVolume = value;
    }

    internal ChartLayout Layout
    {
        get => _layout;
        set => _layout = value;
    }

    internal Deal? Deal
    {
        get => _deal;
        set
        {
            // Reference comparison: only a different Deal instance marks trades for redraw.
            if (!ReferenceEquals(_deal, value))
            {
                _deal = value;
                if (OwnerWindow != null)
                    OwnerWindow.NeedUpdateTrades = true;
            }
        }
    }

    internal string? TimeToNext
    {
        get => _timeToNext;
        set => _timeToNext = value;
    }
}
