/*
 * Plots a trading history as three cumulative lines: gross P/L (sum of Profit), net P/L (sum of
 * Profit minus Fee) and total fees, one point per deal after a shared starting point at zero.
 * InitializeData collects deals from the selected user connections, IsFiltered checks them, and
 * RebuildPoints sorts them by close time into the point collections and _timestamps. A thread-pool
 * task reads bus messages and posts each one to the UI thread. A single deal is appended
 * incrementally; an array of deals triggers a full rebuild. In widget mode, filters and visibility
 * settings live in TablesWidgetConfig instead of instance fields. The constructor must create the
 * series before anything touches them, OnLoaded attaches the chart, and Dispose unhooks every
 * subscription and cancels the reader.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using ReactiveUI;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.TradingSystem.TradingCore;
using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;

namespace TradeApp.ViewModels.Tables.TradingTables;

/// <summary>
/// Экран истории сделок с кумулятивной линией P/L
/// </summary>
internal sealed class EquityTableViewModel : WindowDocument, IWindowViewModel, IDisposable, IRenameViewModel, IDealListener, IBusListener
{
    /// <summary>
    /// Close times of the plotted deals, converted to the configured time zone. Entry k-1 belongs
    /// to the point with X = k, because X = 0 is the shared starting point and has no deal.
    /// RebuildPoints clears and refills this list; AddSingleDeal appends to it.
    /// </summary>
    private readonly List<DateTime> _timestamps = [];

    /// <summary>
    /// Typeface loaded once from the RobotoMono font asset and set on the axis separator paints in
    /// InitAxes.
    /// </summary>
    private readonly SKTypeface _chartTypeface;

    private ReactiveCommand<Unit, Unit> _renameCommand;

    private bool _isRenamingMode;

    private long _conditionHash;
    private long _additionalConditionHash = long.MaxValue;

    private bool _disposed;

    private SymbolFilterType _symbolFilterType = SymbolFilterType.All;
    private DateFilterType _dateFilterType = DateFilterType.Today;

    /// <summary>
    /// Token source for the bus reader loop. Dispose cancels it, and the loop's finally block
    /// disposes it and sets the field to null.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private Task _backgroundTask;

    private CartesianChart _cartesianChart;
    private LineSeries<ObservablePoint> _grossPnlSeries;
    private LineSeries<ObservablePoint> _netPnLSeries;
    private LineSeries<ObservablePoint> _feeSeries;
    private Axis _timeAxis;
    private Axis _profitAxis;
    private SKColor _chartCrosshairColor;

    /// <summary>
    /// Window-mode storage for the three line visibility flags. In widget mode the matching
    /// properties read TablesWidgetConfig and never read these fields.
    /// </summary>
    private bool _isGrossPnlVisible = true;
    private bool _isNetPnLVisible = true;
    private bool _isFeeVisible = true;

    /// <summary>
    /// Nesting counter for BeginInternalInit and EndInternalInit; IsInternalInit is true while it
    /// is above zero.
    /// </summary>
    private int _internalInitCount;
    
    private string _userConnectionFiltersTitle = string.Empty;
    private bool _isFiltersMenuVisible;
    private bool _isLegendVisible = true;

    /// <summary>
    /// Line the user picked by clicking the chart, or null. It drives SelectedSerieValue and
    /// SelectedSerieColor. RebuildPoints resets it, since it creates new series objects.
    /// </summary>
    private LineSeries<ObservablePoint> _selectedSerie;

    private HashSet<Guid> _selectedUserConnectionsIds = [];

    private bool _isHotkeysBlocked;

    private Control _ownerControl;
    /// <summary>
    /// Checkbox entries for the connection filter. Index 0 is the aggregate entry built in
    /// InitUserConnections, and every later entry wraps one stored connection. Several methods
    /// index [0] directly, so the list must be filled before they run.
    /// </summary>
    private readonly List<EquityTableUserConnectionsViewModel> _userConnections = new(16);

    public ReactiveCommand<Unit, Unit> RenameCommand
    {
        get => _renameCommand;
        set => _renameCommand = value;
    }

    public long ConditionHash
    {
        get => _conditionHash;
        set => _conditionHash = value;
    }

    public long AdditionalConditionHash
    {
        get => _additionalConditionHash;
        set => _additionalConditionHash = value;
    }

    public Type WindowType => typeof(Windows.Tables.TradingTables.EquityWindow);

    public Control OwnerControl
    {
        get => _ownerControl;
        set => _ownerControl = value;
    }

    public bool IsHotkeysBlocked
    {
        get => _isHotkeysBlocked;
        set => _isHotkeysBlocked = value;
    }

    public System.Threading.Channels.Channel<BusMessage> Messages { get; set; }

    public System.Threading.Channels.Channel<Models.TradingSystem.Ticker> TickerMessages { get; set; }

    public System.Threading.Channels.Channel<Models.TradingSystem.Tick> TickMessages { get; set; }

    public ObservableCollection<ObservablePoint> GrossPnLPoints { get; private set; } = [];

    public ObservableCollection<ObservablePoint> NetPnLPoints { get; private set; } = [];

    public ObservableCollection<ObservablePoint> FeePoints { get; private set; } = [];

    /// <summary>
    /// Toggling rename mode also switches the hotkey manager state under the key Equity.Renaming:
    /// hotkeys are off while renaming and back on when it ends.
    /// </summary>
    public bool IsRenamingMode
    {
        get => _isRenamingMode;
        set
        {
            if (_isRenamingMode == value) return;
            _isRenamingMode = value;
            this.RaisePropertyChanged(nameof(IsRenamingMode));
            ProgramCore.HotKeysManager.SetState(!value, "Equity.Renaming");
        }
    }

    /// <summary>
    /// True as soon as any point exists. The starting point (0, 0) is only added together with at
    /// least one deal, so an empty chart means no deal passed the filters.
    /// </summary>
    internal bool HasData => GrossPnLPoints.Count > 0;

    /// <summary>
    /// In widget mode the value is read from and written to TablesWidgetConfig instead of the
    /// instance field. The date filter, visibility flags, legend and selected connections use the
    /// same split. Every real change recalculates the chart through UpdateSymbolFilterView.
    /// </summary>
    internal SymbolFilterType SymbolFilterType
    {
        get => IsWidget ? TablesWidgetConfig.EquityTableSymbolFilterType : _symbolFilterType;
        set
        {
            if (SymbolFilterType == value) return;
            if (IsWidget)
                TablesWidgetConfig.EquityTableSymbolFilterType = value;
            else
                _symbolFilterType = value;
            UpdateSymbolFilterView();
        }
    }

    /// <summary>
    /// One of three boolean views of SymbolFilterType. Assigning false is ignored, so the filter
    /// only changes when another option is set to true.
    /// </summary>
    internal bool IsAllFiltered
    {
        get => SymbolFilterType == SymbolFilterType.All;
        set
        {
            if (IsAllFiltered == value || value == false) return;
            SymbolFilterType = SymbolFilterType.All;
            UpdateSymbolFilterView();
        }
    }

    internal bool IsSpotFiltered
    {
        get => SymbolFilterType == SymbolFilterType.Spot;
        set
        {
            if (IsSpotFiltered == value || value == false) return;
            SymbolFilterType = SymbolFilterType.Spot;
            UpdateSymbolFilterView();
        }
    }

    internal bool IsFuturesFiltered
    {
        get => SymbolFilterType == SymbolFilterType.Futures;
        set
        {
            if (IsFuturesFiltered == value || value == false) return;
            SymbolFilterType = SymbolFilterType.Futures;
            UpdateSymbolFilterView();
        }
    }

    /// <summary>
    /// A real change raises the Today and Week flags, resets the X-axis step and recalculates all
    /// points.
    /// </summary>
    internal DateFilterType DateFilterType
    {
        get => IsWidget ? TablesWidgetConfig.EquityTableDateFilterType : _dateFilterType;
        set
        {
            if (DateFilterType == value) return;
            if (IsWidget)
                TablesWidgetConfig.EquityTableDateFilterType = value;
            else
                _dateFilterType = value;
            UpdateDateFilterView();
        }
    }

    internal bool IsWeekFiltered
    {
        get => DateFilterType == DateFilterType.Week;
        set
        {
            if (DateFilterType == DateFilterType.Week || value == false) return;
            DateFilterType = DateFilterType.Week;
            UpdateDateFilterView();
        }
    }

    internal bool IsTodayFiltered
    {
        get => DateFilterType == DateFilterType.Today;
        set
        {
            if (IsTodayFiltered == value || value == false) return;
            DateFilterType = DateFilterType.Today;
            UpdateDateFilterView();
        }
    }

    /// <summary>
    /// Changing the flag hides or shows the existing line at once, without a data rebuild. The
    /// series must already exist, which the constructor guarantees by calling InitSeries.
    /// </summary>
    internal bool IsGrossPnlVisible
    {
        get => IsWidget ? TablesWidgetConfig.EquityTableIsGrossPnlVisible : _isGrossPnlVisible;
        set
        {
            if (IsGrossPnlVisible == value) return;
            if (IsWidget)
                TablesWidgetConfig.EquityTableIsGrossPnlVisible = value;
            else
                _isGrossPnlVisible = value;
            _grossPnlSeries.IsVisible = value;
            this.RaisePropertyChanged(nameof(IsGrossPnlVisible));
        }
    }

    internal bool IsNetPnLVisible
    {
        get => IsWidget ? TablesWidgetConfig.EquityTableIsNetPnLVisible : _isNetPnLVisible;
        set
        {
            if (IsNetPnLVisible == value) return;
            if (IsWidget)
                TablesWidgetConfig.EquityTableIsNetPnLVisible = value;
            else
                _isNetPnLVisible = value;
            _netPnLSeries.IsVisible = value;
            this.RaisePropertyChanged(nameof(IsNetPnLVisible));
        }
    }

    internal bool IsFeeVisible
    {
        get => IsWidget ? TablesWidgetConfig.EquityTableIsFeeVisible : _isFeeVisible;
        set
        {
            if (IsFeeVisible == value) return;
            if (IsWidget)
                TablesWidgetConfig.EquityTableIsFeeVisible = value;
            else
                _isFeeVisible = value;
            _feeSeries.IsVisible = value;
            this.RaisePropertyChanged(nameof(IsFeeVisible));
        }
    }

    internal bool IsFiltersMenuVisible
    {
        get => _isFiltersMenuVisible;
        set
        {
            if (value == _isFiltersMenuVisible) return;
            _isFiltersMenuVisible = value;
            this.RaisePropertyChanged(nameof(IsFiltersMenuVisible));
        }
    }

    internal bool IsLegendVisible
    {
        get => IsWidget ? TablesWidgetConfig.EquityTableIsLegendVisible : _isLegendVisible;
        set
        {
            if (IsLegendVisible == value) return;
            if (IsWidget)
                TablesWidgetConfig.EquityTableIsLegendVisible = value;
            else
                _isLegendVisible = value;
            this.RaisePropertyChanged(nameof(IsLegendVisible));
        }
    }


    internal string UserConnectionFiltersTitle
    {
        get => _userConnectionFiltersTitle;
        set => this.RaiseAndSetIfChanged(ref _userConnectionFiltersTitle, value);
    }

    internal List<EquityTableUserConnectionsViewModel> UserConnections => _userConnections;

    /// <summary>
    /// Set of connection IDs whose deals are plotted. OnCollectionChangedUserConnections mutates
    /// the returned set in place, so in widget mode it changes the set held by TablesWidgetConfig.
    /// </summary>
    internal HashSet<Guid> SelectedUserConnectionsIds
    {
        get => IsWidget
            ? TablesWidgetConfig.EquityTableSelectedUserConnectionsIds
            : _selectedUserConnectionsIds;
        set
        {
            if (_selectedUserConnectionsIds == value) return;

            if (IsWidget)
                TablesWidgetConfig.EquityTableSelectedUserConnectionsIds = value;
            else
                _selectedUserConnectionsIds = value;

            this.RaisePropertyChanged(nameof(SelectedUserConnectionsIds));
        }
    }

    internal bool IsInternalInit => _internalInitCount > 0;

    internal bool HasSelectedSerie => _selectedSerie != null;

    /// <summary>
    /// Shows the last Y of the selected line, which is its running total at the newest deal. With
    /// nothing selected, FormatMoneyValue receives null and returns "0".
    /// </summary>
    internal string SelectedSerieValue => FormatMoneyValue(_selectedSerie?.Values?.LastOrDefault()?.Y);

    /// <summary>
    /// Converts the selected line's SkiaSharp stroke colour to an Avalonia brush channel by
    /// channel. The brush is black when nothing is selected or the stroke is not a SolidColorPaint.
    /// </summary>
    internal SolidColorBrush SelectedSerieColor
    {
        get
        {
            var skColor = (_selectedSerie?.Stroke as SolidColorPaint)?.Color ?? SKColors.Black;
            return new SolidColorBrush(Color.FromArgb(skColor.Alpha, skColor.Red, skColor.Green, skColor.Blue));
        }
    }

    internal bool IsWidget { get; init; }

    public EquityTableViewModel(bool isWidget = false)
    {
        IsWidget = isWidget;

        ConditionHash = 0;

        HotkeyType = HotkeyType.EquityTable;

        RenameCommand = ReactiveCommand.Create(OnRenameCommandExecuted);

        // Dispose removes the subscriptions made here. The new-day handler recalculates the data,
        // the theme handler recolours the chart, and the storage handler keeps the connection list
        // in step.
        ProgramCore.Clock.OnNewDayBegun += OnNewDayBegun;
        ProgramCore.ThemesManager.OnAppThemeChanged += OnAppThemeChanged;
        ExchangeUserConnectionStorage.OnCollectionChanged += OnCollectionChangedUserConnections;

        _chartCrosshairColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_grid_cross"));
            
        var fontUri = new Uri(Path.Combine(FontsUtility.FontsDir, "RobotoMono", "RobotoMono-Regular.ttf"));
        _chartTypeface = SKTypeface.FromStream(AssetLoader.Open(fontUri));

        // Order matters here. InitSeries must run before any visibility setter or LoadFromDB
        // touches the series. SubscribeToEvents starts the bus reader, whose OnBus ignores
        // messages until OnLoaded supplies a chart.
        SubscribeToEvents();
        InitSeries();

        // Окно, а также виджет без сохранённого набора, начинает со всех подключений
        if (!IsWidget || SelectedUserConnectionsIds == null)
        {
            SelectedUserConnectionsIds = new();
            // ToArray takes a snapshot of the stored IDs before adding them. In widget mode, the
            // additions go into the set the setter just placed in TablesWidgetConfig.
            foreach (var id in ExchangeUserConnectionStorage.Select(x => x.ID).ToArray())
                SelectedUserConnectionsIds.Add(id);
        }

        // Built after the selection, so each checkbox starts from SelectedUserConnectionsIds.
        InitUserConnections();
    }

    /// <summary>
    /// Accepts messages from every sender; OnBus filters them by sender type, connection status and
    /// payload.
    /// </summary>
    public bool IsSenderReceiving(IBusSender sender)
    {
        return true;
    }

    public void Dispose()
    {
        // Guarded by _disposed, so repeated calls do nothing. The reader task is cancelled but not
        // awaited; its own finally block disposes the token source. An exception while unhooking
        // is logged, not thrown.
        if (_disposed) return;
        _disposed = true;

        try
        {
            UnsubscribeFromChartEvents();

            ProgramCore.Clock.OnNewDayBegun -= OnNewDayBegun;
            ProgramCore.ThemesManager.OnAppThemeChanged -= OnAppThemeChanged;
            ExchangeUserConnectionStorage.OnCollectionChanged -= OnCollectionChangedUserConnections;
            ProgramCore.BusService.UnSubscribe(this);
            _cancellation?.Cancel();
        }
        catch (Exception exc)
        {
            ProgramCore.LogManager.Logging(AppNotification.EquityException, exc);
        }
    }

    public override void SaveToDB(LayoutDBContext context)
    {
        // Stores seven settings as strings keyed by GetPropertyID. The selected IDs go through
        // DBSettingItemBase.ToString, and LoadFromDB reads them back with FromStringToHashGuid.
        context.AddRange(
            new DBSettingItem(GetPropertyID(nameof(SymbolFilterType)), SymbolFilterType.ToString()),
            new DBSettingItem(GetPropertyID(nameof(DateFilterType)), DateFilterType.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsGrossPnlVisible)), IsGrossPnlVisible.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsNetPnLVisible)), IsNetPnLVisible.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsFeeVisible)), IsFeeVisible.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsLegendVisible)), IsLegendVisible.ToString()),
            new DBSettingItem(GetPropertyID(nameof(SelectedUserConnectionsIds)), DBSettingItemBase.ToString(SelectedUserConnectionsIds)));
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        // Missing entries fall back to All and Today. Each assignment runs the property setter, so
        // a filter that actually changes recalculates the data immediately.
        var symbolFilterType = context
            .Find<DBSettingItem>(GetPropertyID(nameof(SymbolFilterType)));
        SymbolFilterType = symbolFilterType == null
            ? SymbolFilterType.All : symbolFilterType.Data.FromString(SymbolFilterType.All);

        var dateFilterType = context
            .Find<DBSettingItem>(GetPropertyID(nameof(DateFilterType)));
        DateFilterType = dateFilterType == null
            ? DateFilterType.Today : dateFilterType.Data.FromString(DateFilterType.Today);

        var isGrossPnlVisibleSettings = context
            .Find<DBSettingItem>(GetPropertyID(nameof(IsGrossPnlVisible)));
        // A missing or unparsable value yields true, so only a stored "False" hides the line. For
        // example, Data "abc" fails TryParse and the expression short-circuits to true.
        IsGrossPnlVisible = isGrossPnlVisibleSettings == null || !bool.TryParse(isGrossPnlVisibleSettings.Data, out var isGrossPnlVisible) || isGrossPnlVisible;

        var isNetPnLVisibleSettings = context
            .Find<DBSettingItem>(GetPropertyID(nameof(IsNetPnLVisible)));
        IsNetPnLVisible = isNetPnLVisibleSettings == null || !bool.TryParse(isNetPnLVisibleSettings.Data, out var isNetPnLVisible) || isNetPnLVisible;

        var isFeeVisibleSettings = context
            .Find<DBSettingItem>(GetPropertyID(nameof(IsFeeVisible)));
        IsFeeVisible = isFeeVisibleSettings == null || !bool.TryParse(isFeeVisibleSettings.Data, out var isFeeVisible) || isFeeVisible;

        var isLegendVisibleSettings = context
            .Find<DBSettingItem>(GetPropertyID(nameof(IsLegendVisible)));
        IsLegendVisible = isLegendVisibleSettings == null || !bool.TryParse(isLegendVisibleSettings.Data, out var isLegendVisible) || isLegendVisible;

        var selectedUserConnectionsIdsSettings = context
            .Find<DBSettingItem>(GetPropertyID(nameof(SelectedUserConnectionsIds)));
        // A missing or blank entry gives an empty set: no connection is selected and nothing is
        // plotted until the user checks one.
        SelectedUserConnectionsIds = selectedUserConnectionsIdsSettings == null || string.IsNullOrWhiteSpace(selectedUserConnectionsIdsSettings.Data)
            ? new HashSet<Guid>() : selectedUserConnectionsIdsSettings.FromStringToHashGuid();

        // Rebuilds the checkbox list so it reflects the loaded selection.
        InitUserConnections();
    }

    public override void CopyFrom(WindowDocument source)
    {
        // Widgets keep their settings in TablesWidgetConfig and are not overwritten from another
        // document.
        if (source is not EquityTableViewModel o || IsWidget) return;

        SymbolFilterType = o.SymbolFilterType;
        DateFilterType = o.DateFilterType;
        IsGrossPnlVisible = o.IsGrossPnlVisible;
        IsNetPnLVisible = o.IsNetPnLVisible;
        IsFeeVisible = o.IsFeeVisible;
        IsLegendVisible = o.IsLegendVisible;

        // The selection is refilled in place rather than sharing the source's set, so later
        // changes in one document do not reach the other.
        SelectedUserConnectionsIds.Clear();
        foreach (var userConnectionsId in o.SelectedUserConnectionsIds)
            SelectedUserConnectionsIds.Add(userConnectionsId);

        InitUserConnections();
        // Called explicitly because refilling the set in place does not go through a setter that
        // triggers a rebuild.
        InitializeData();
    }

    internal void OnLoaded(CartesianChart chart)
    {
        // Runs once the view has created the chart. Events, axes, colours and tooltip styles are
        // attached first, then the points are built so they land in series the chart holds.
        _cartesianChart = chart;
        InitChart();
        InitializeData();
    }

    internal void UnsubscribeFromChartEvents()
    {
        if (_cartesianChart != null)
        {
            _cartesianChart.PointerExited -= OnChartPointerExited;
            _cartesianChart.PointerMoved -= OnChartPointerMoved;
            _cartesianChart.PointerPressed -= OnChartPointerPressed;
        }
    }

    /// <summary>
    /// Calls can nest, and each Begin needs a matching End. The try/finally blocks below keep them
    /// paired even when a checkbox update throws.
    /// </summary>
    internal void BeginInternalInit() => _internalInitCount++;

    internal void EndInternalInit()
    {
        if (_internalInitCount > 0)
            _internalInitCount--;
    }

    internal void UpdateAllSingleUserConnectionsState(bool? value)
    {
        BeginInternalInit();
        try
        {
            // Skip(1) leaves out the aggregate entry at index 0; only the single-connection
            // checkboxes receive the value.
            foreach (var item in UserConnections.Skip(1))
                item.IsChecked = value;
        }
        finally
        {
            EndInternalInit();
        }
    }

    internal void UpdateAllUserConnectionsState()
    {
        BeginInternalInit();
        try
        {
            var others = UserConnections.Skip(1).ToList();

            // The aggregate is true when all entries are checked, false when none are, and null
            // when mixed. With no connections at all, TrueForAll on the empty list returns true,
            // so the aggregate shows checked.
            bool? isOthersChecked =
                others.TrueForAll(x => x.IsChecked == true) ? true :
                others.TrueForAll(x => x.IsChecked == false) ? false :
                null;

            UserConnections[0].UpdateThreeState(isOthersChecked);
        }
        finally
        {
            EndInternalInit();
        }
    }

    internal void UpdateUserConnectionsFiltersState()
    {
        // Example: with the aggregate unchecked and three IDs selected, the title is the
        // UserConnectionTitle text followed by "(3)". The count comes from the selected ID set,
        // not from the checked entries.
        UserConnectionFiltersTitle = UserConnections[0].IsChecked == true ?
            $"{ProgramCore.Localizer["AllUserConnectionsTitle"]}" :
            $"{ProgramCore.Localizer["UserConnectionTitle"]} ({SelectedUserConnectionsIds.Count})";
    }

    /// <summary>
    /// Пересчитывает точки всех линий по всем подходящим сделкам из выбранных подключений,
    /// применяя текущие фильтры
    /// </summary>
    internal void InitializeData()
    {
        // Deals are first picked per selected connection, then IsFiltered rechecks symbol type,
        // close date and connection ID. Any exception is logged rather than thrown.
        try
        {
            var allDeals = new List<Deal>();
            foreach (var exchange in TradingCore.ExchangeStorage.GetAll())
            {
                foreach (var userConnection in exchange.UserConnections)
                {
                    if (SelectedUserConnectionsIds.Contains(userConnection.ID))
                    {
                        foreach (var deal in userConnection.Account.GetDeals())
                        {
                            if (IsFiltered(deal))
                                allDeals.Add(deal);
                        }
                    }
                }
            }

            // RebuildPoints replaces the series, then ResetAxesLimits lets both axes fit the new
            // range.
            RebuildPoints(allDeals);
            ResetAxesLimits();

            this.RaisePropertyChanged(nameof(HasData));
        }
        catch (Exception exc)
        {
            ProgramCore.LogManager.Logging(AppNotification.EquityException, exc);
        }
    }

    private void InitChart()
    {
        try
        {
            // Pointer events hooked here are removed in UnsubscribeFromChartEvents. A failure in
            // any step is logged and the steps after it are skipped.
            SubscribeToChartEvents();

            InitAxes();

            UpdateGraphSerieColors();

            UpdateTooltipStyles();
        }
        catch (Exception exc)
        {
            ProgramCore.LogManager.Logging(AppNotification.EquityException, exc);
        }
    }

    [MemberNotNull(nameof(_grossPnlSeries))]
    [MemberNotNull(nameof(_netPnLSeries))]
    [MemberNotNull(nameof(_feeSeries))]
    private void InitSeries()
    {
        var serieColor2 = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_series2"));

        // Each call creates three new series over the point collections; the constructor and every
        // RebuildPoints call it. LineSmoothness 0 draws straight segments, Fill null leaves the
        // area under the line empty, and null geometry paints keep point markers unpainted.
        // Visibility comes from the current flags, so a rebuild keeps hidden lines hidden.
        _grossPnlSeries = new LineSeries<ObservablePoint>
        {
            Values = GrossPnLPoints,
            Stroke = new SolidColorPaint(serieColor2, 2),
            GeometryFill = null,
            GeometryStroke = null,
            GeometrySize = 12,
            Fill = null,
            LineSmoothness = 0,
            IsVisible = IsGrossPnlVisible,
            XToolTipLabelFormatter = GetTooltipTitle,
            YToolTipLabelFormatter = GetYTooltip
        };

        var serieColor1 = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_series1"));

        _netPnLSeries = new LineSeries<ObservablePoint>
        {
            Values = NetPnLPoints,
            Stroke = new SolidColorPaint(serieColor1, 2),
            GeometryFill = null,
            GeometryStroke = null,
            GeometrySize = 12,
            Fill = null,
            LineSmoothness = 0,
            IsVisible = IsNetPnLVisible,
            XToolTipLabelFormatter = GetTooltipTitle,
            YToolTipLabelFormatter = GetYTooltip
        };

        var serieMinusColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_seriesminus"));

        _feeSeries = new LineSeries<ObservablePoint>
        {
            Values = FeePoints,
            Stroke = new SolidColorPaint(serieMinusColor, 2),
            GeometryFill = null,
            GeometryStroke = null,
            GeometrySize = 12,
            Fill = null,
            LineSmoothness = 0,
            IsVisible = IsFeeVisible,
            XToolTipLabelFormatter = GetTooltipTitle,
            YToolTipLabelFormatter = GetYTooltip
        };
    }

    private void InitAxes()
    {
        var axisSeparatorsColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_gridlines"));
        var chartLabelPaintColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("text_03"));

        // Every call creates new axis objects, including on theme changes. MinStep here is
        // therefore 1 second, 10,000,000 ticks, until UpdateDateTickInterval sets its own value.
        _timeAxis = new Axis
        {
            SeparatorsPaint = new SolidColorPaint(axisSeparatorsColor, 1) { SKTypeface = _chartTypeface },
            TextSize = 12,
            Padding = new Padding(5),
            ShowSeparatorLines = true,
            MinStep = TimeSpan.FromSeconds(1).Ticks,
            LabelsPaint = new SolidColorPaint(chartLabelPaintColor, 1)
        };

        // The profit axis sits at the end position, draws its zero line in the crosshair colour
        // and formats labels through FormatMoneyValue.
        _profitAxis = new Axis
        {
            Position = AxisPosition.End,
            SeparatorsPaint = new SolidColorPaint(axisSeparatorsColor, 1) { SKTypeface = _chartTypeface },
            ZeroPaint = new SolidColorPaint(_chartCrosshairColor, 1),
            TextSize = 12,
            ShowSeparatorLines = true,
            Labeler = GetProfitAxisText,
            LabelsPaint = new SolidColorPaint(chartLabelPaintColor, 1)
        };

        // Without a chart the axes are only kept in fields; InitChart later builds fresh ones and
        // attaches them.
        if (_cartesianChart != null)
        {
            _cartesianChart.XAxes = new List<ICartesianAxis>{ _timeAxis };
            _cartesianChart.YAxes = new List<ICartesianAxis>{ _profitAxis };
        }
    }

    /// <summary>
    /// Шаг оси X переключается с учетом типа периода:
    /// для Today - 10 секунд;
    /// для остальных периодов - час
    /// </summary>
    private void UpdateDateTickInterval()
    {
        // Filter changes can arrive before OnLoaded, so the axes are created here if missing.
        if (_timeAxis == null || _profitAxis == null)
            InitAxes();

        // Worked values: 10 seconds is 100,000,000 ticks and 1 hour is 36,000,000,000 ticks.
        _timeAxis.MinStep = DateFilterType == DateFilterType.Today
            ? TimeSpan.FromSeconds(10).Ticks
            : TimeSpan.FromHours(1).Ticks;

        _profitAxis.Labeler = GetProfitAxisText;
    }

    /// <summary>
    /// Подпись оси PnL
    /// </summary>
    private string GetProfitAxisText(double v)
    {
        return FormatMoneyValue(v);
    }

    /// <summary>
    /// Форматирует значение P/L в денежную строку:
    /// &lt; 1 — до 8 знаков после запятой (шаги оси под 0.01 иначе все читаются как 0);
    /// 1–10 — 2 знака после запятой;
    /// 10–100 — 1 знак;
    /// &gt; 100 — целое с разделителями тысяч.
    /// </summary>
    private static string FormatMoneyValue(double? value)
    {
        // Null becomes 0 and prints "0". The branch is chosen by absolute value, so the sign is
        // kept: 0.123456789 gives "0.12345679", -5.678 gives "-5.68", 42.36 gives "42.4". Exactly
        // 100 still takes the one-decimal branch and gives "100", and 12345.6 gives "12,346".
        // Invariant culture fixes the point and comma separators regardless of the user's locale.
        var v = value ?? 0.0;
        var absV = Math.Abs(v);
        if (absV < 1)   return $"{v.ToString("0.########", NumericUtility.InvariantCultureInfo)}";
        if (absV < 10)  return $"{v.ToString("0.##", NumericUtility.InvariantCultureInfo)}";
        if (absV <= 100) return $"{v.ToString("0.#", NumericUtility.InvariantCultureInfo)}";
        return $"{v.ToString("#,##0", NumericUtility.InvariantCultureInfo)}";
    }

    /// <summary>
    /// Тело тултипа: значение P/L в точке
    /// </summary>
    private string GetYTooltip(ChartPoint<ObservablePoint, CircleGeometry, LabelGeometry> o)
    {
        return FormatMoneyValue(o.Model?.Y);
    }

    private string GetTooltipTitle(ChartPoint<ObservablePoint, CircleGeometry, LabelGeometry> o)
    {
        // X is the deal's position in close-time order, so the title is that deal's close time. X
        // = 0, the starting point, and any X beyond the recorded times get an empty title. For
        // example, X = 3 reads _timestamps[2], the third deal.
        var index = (int)(o.Model?.X ?? 0);

        if (index >= 1 && index - 1 < _timestamps.Count)
            return string.Format(CultureInfo.InvariantCulture, "{0:dd.MM HH:mm:ss}", _timestamps[index - 1]);

        return string.Empty;
    }

    private void OnAppThemeChanged(object sender, EventArgs e)
    {
        // Refreshed first, because InitAxes uses it for the zero line and the pointer handlers use
        // it for the crosshair.
        _chartCrosshairColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_grid_cross"));

        // Применяем стили осей, тултипа и серий, затем перерисовываем график
        InitAxes();

        UpdateTooltipStyles();

        UpdateGraphSerieColors();

        _cartesianChart?.InvalidateVisual();
    }

    private void UpdateTooltipStyles()
    {
        // Does nothing until a chart is attached; InitChart calls it again once one is.
        if (_cartesianChart is { } chart)
        {
            var dropdownBgColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("dropdown_bg"));
            chart.TooltipBackgroundPaint = new SolidColorPaint(dropdownBgColor);

            var textColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("text_01"));
            chart.TooltipTextPaint = new SolidColorPaint(textColor);
        }
    }

    private void UpdateGraphSerieColors()
    {
        // Replaces the stroke paints of the current series with the theme's colours. InitSeries
        // reads the same colour keys, so a later rebuild keeps the theme.
        var serieColor2 = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_series2"));
        _grossPnlSeries.Stroke = new SolidColorPaint(serieColor2, 2);

        var serieColor1 = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_series1"));
        _netPnLSeries.Stroke = new SolidColorPaint(serieColor1, 2);

        var serieMinusColor = ColorsUtility.ToSKColor(ColorsUtility.GetColor("graph_seriesminus"));
        _feeSeries.Stroke = new SolidColorPaint(serieMinusColor, 2);
    }

    private void OnRenameCommandExecuted()
    {
        IsRenamingMode = !IsRenamingMode;
    }
    
    [MemberNotNull(nameof(_backgroundTask))]
    private void SubscribeToEvents()
    {
        ((IBusListener)this).InitListener();

        // The listener is initialised just before this subscription and before the reader task
        // starts reading Messages.
        ProgramCore.BusService.Subscribe(this);

        _cancellation = new();
        // Runs on the thread pool, so OnBus executes off the UI thread.
        _backgroundTask = Task.Run(RunBackgroundTask);
    }

    private async Task RunBackgroundTask()
    {
        try
        {
            // Waits until a message is available, then drains everything queued before waiting
            // again. The loop ends when the channel completes or when cancellation from Dispose
            // raises OperationCanceledException, which is swallowed below.
            while (_cancellation != null && await Messages.Reader.WaitToReadAsync(_cancellation.Token).ConfigureAwait(false))
            {
                while (Messages.Reader.TryRead(out var item))
                {
                    OnBus(item);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The source is moved to a local and the field cleared before disposing. The while
            // condition and the null-conditional Cancel in Dispose then find null afterwards.
            var cancellation = _cancellation;
            _cancellation = null;
            cancellation?.Dispose();
        }
    }
    
    private void OnBus(BusMessage o)
    {
        // Messages that arrive before the chart is loaded are read from the channel and dropped.
        // The InitializeData call in OnLoaded still picks those deals up from the accounts.
        if (o == null || _cartesianChart == null) return;

        if (o.Sender is ExchangeAccount account)
        {
            // Only deals from accounts whose owner is connected are handled; other senders and
            // payloads are ignored.
            if (account.Owner.Status is not ExchangeStatus.Connected) return;

            // Одна сделка: добавляем одну точку инкрементально
            if (o.Value is Deal newDeal)
            {
                // The chart observes the point collections, so updates are posted to the UI thread
                // instead of running on the reader thread.
                Dispatcher.UIThread.Post(() =>
                {
                    AddSingleDeal(newDeal);
                    this.RaisePropertyChanged(nameof(HasData));
                    this.RaisePropertyChanged(nameof(SelectedSerieValue));
                    ResetAxesLimits();
                });
            }
            else if (o.Value is Deal[])
            {
                // Массив сделок: полный пересчёт
                Dispatcher.UIThread.Post(() =>
                {
                    // A batch is rebuilt from the accounts' deal lists, which restores the
                    // close-time ordering that incremental appends do not enforce.
                    InitializeData();
                    this.RaisePropertyChanged(nameof(HasData));
                    this.RaisePropertyChanged(nameof(SelectedSerieValue));
                    ResetAxesLimits();
                });
            }
        }
    }

    /// <summary>
    /// Инкрементальное добавление одной сделки в конец серии без полного пересчета кумуля.
    /// Если серии пусты, сначала вставляется нулевая точка (0,0).
    /// Проверяет фильтр перед добавлением
    /// </summary>
    private void AddSingleDeal(Deal newDeal)
    {
        // Unlike RebuildPoints, the deal is appended in arrival order without sorting by close
        // time.
        if (!IsFiltered(newDeal))
            return;

        // При пустом накоплении ставим нулевую точку как начало сессии
        if (GrossPnLPoints.Count == 0)
            StartNewSession();

        // After StartNewSession, Count is at least 1, so index is the next X and lastIndex is the
        // previous total. Example: gross points (0,0) and (1,5) plus a deal with Profit -2 and Fee
        // 1 add gross 3 at X = 2. Net is the previous net minus 3, and fee is the previous fee
        // plus 1.
        var index = GrossPnLPoints.Count;
        var lastIndex = GrossPnLPoints.Count - 1;

        // _timestamps stays one entry shorter than each point list, which matches the X-1 lookup
        // in GetTooltipTitle.
        _timestamps.Add(newDeal.CloseTime.ConvertToUTCTimeZone(ProgramCore.ConfigManager.General.TimeZone));
        // Кумулятивное накопление: новая точка = предыдущая точка + Profit текущей сделки
        GrossPnLPoints.Add(new ObservablePoint(index, (GrossPnLPoints.Count > 0 ? GrossPnLPoints[lastIndex].Y + (double)newDeal.Profit : (double)newDeal.Profit)));
        NetPnLPoints.Add(new ObservablePoint(index, (NetPnLPoints.Count > 0 ? NetPnLPoints[lastIndex].Y + (double)(newDeal.Profit - newDeal.Fee) : (double)(newDeal.Profit - newDeal.Fee))));
        FeePoints.Add(new ObservablePoint(index, (FeePoints.Count > 0 ? FeePoints[lastIndex].Y + (double)newDeal.Fee : (double)newDeal.Fee)));
    }

    /// <summary>
    /// С началом нового дня данные пересчитываются
    /// </summary>
    private void OnNewDayBegun(object _, DateTime __)
    {
        // A full recalculation runs so the date filter is evaluated again for every deal.
        InitializeData();
    }

    private void OnChartPointerExited(object sender, PointerEventArgs e)
    {
        // Clearing the crosshair paint hides the crosshair while the pointer is outside the chart.
        if (_timeAxis != null)
            _timeAxis.CrosshairPaint = null;
    }

    private void OnChartPointerMoved(object sender, PointerEventArgs e)
    {
        // The paint is created only when none is set, so pointer moves do not allocate a new paint
        // on every event.
        if (_timeAxis != null && _timeAxis.CrosshairPaint == null)
        {
            _timeAxis.CrosshairPaint = new SolidColorPaint(_chartCrosshairColor, 1);
        }
    }

    private void OnChartPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (_cartesianChart is not { } chart) return;

        // The click is converted to data coordinates so its Y can be compared with point values.
        var pointerPosition = e.GetPosition(chart);
        var clickedPoint = chart.ScalePixelsToData(new(pointerPosition.X, pointerPosition.Y));

        var points = chart.GetPointsAt(new((float)pointerPosition.X, (float)pointerPosition.Y));
        if (points.Any())
        {
            // GetPointsAt can return points from several lines at the same position; the one whose
            // Y is nearest the click wins. Example: a click at Y 4.2 with gross 5 and net 4
            // selects net.
            var closestPoint = points.OrderBy(point => Math.Abs(point.Coordinate.PrimaryValue - clickedPoint.Y)).FirstOrDefault();
            var serie = closestPoint?.Context.Series as LineSeries<ObservablePoint>;
            // Clicking the already selected line, or a point that is not on a LineSeries, clears
            // the selection; otherwise the clicked line becomes selected.
            _selectedSerie = serie == null || serie == _selectedSerie ? null : serie;
            this.RaisePropertyChanged(nameof(SelectedSerieColor));
            this.RaisePropertyChanged(nameof(SelectedSerieValue));
        }
        else
        {
            // Clicking empty space clears the selection; colour and value are not re-raised, since
            // HasSelectedSerie alone changes.
            _selectedSerie = null;
        }
        this.RaisePropertyChanged(nameof(HasSelectedSerie));
    }

    private void UpdateSymbolFilterView()
    {
        // All three flags are raised because one filter change flips two of them, before the full
        // recalculation.
        this.RaisePropertyChanged(nameof(IsSpotFiltered));
        this.RaisePropertyChanged(nameof(IsAllFiltered));
        this.RaisePropertyChanged(nameof(IsFuturesFiltered));

        InitializeData();
    }

    private void UpdateDateFilterView()
    {
        this.RaisePropertyChanged(nameof(IsTodayFiltered));
        this.RaisePropertyChanged(nameof(IsWeekFiltered));

        UpdateDateTickInterval();
        InitializeData();
    }

    /// <summary>
    /// Сбрасываем ограничения осей (MinLimit/MaxLimit),
    /// чтобы масштаб подстроился под новые данные
    /// </summary>
    private void ResetAxesLimits()
    {
        if (_timeAxis != null)
        {
            _timeAxis.MinLimit = null;
            _timeAxis.MaxLimit = null;
        }

        if (_profitAxis != null)
        {
            _profitAxis.MinLimit = null;
            _profitAxis.MaxLimit = null;
        }

        // Invalidation makes the chart redraw with the cleared limits; any limits set earlier are
        // discarded on every data change.
        _cartesianChart?.InvalidateVisual();
    }

    private void StartNewSession()
    {
        // Начальная точка (0, 0) во всех сериях
        var zeroPoint = new ObservablePoint(0, 0);
        // The same ObservablePoint instance is added to all three collections, marking X = 0 with
        // zero totals.
        GrossPnLPoints.Add(zeroPoint);
        NetPnLPoints.Add(zeroPoint);
        FeePoints.Add(zeroPoint);
    }

    private void RebuildPoints(List<Deal> filtered)
    {
        // All collections are cleared together so X positions and _timestamps stay aligned. The
        // selection is cleared because the series it refers to are replaced below.
        _timestamps.Clear();
        GrossPnLPoints.Clear();
        NetPnLPoints.Clear();
        FeePoints.Clear();
        _selectedSerie = null;
        this.RaisePropertyChanged(nameof(HasSelectedSerie));

        // Фиксируем нулевую точку как начало торговой сессии
        // только если есть сделки
        if (filtered.Count > 0)
            StartNewSession();

        // Sorting by close time makes each running total follow the order in which deals closed.
        // Example: profits 5 then -2 with fees of 1 each give gross 0, 5, 3; net 0, 4, 1; and fee
        // 0, 1, 2.
        var closeTimeOrderedDeails = filtered
             .OrderBy(x => x.CloseTime)
             .ToList();

        var index = 1;
        var grossPnl = 0.0;
        var netPnl = 0.0;
        var fee = 0.0;

        foreach (var deal in closeTimeOrderedDeails)
        {
            grossPnl += (double)deal.Profit;
            netPnl += (double)(deal.Profit - deal.Fee);
            fee += (double)deal.Fee;

            GrossPnLPoints.Add(new(index, grossPnl));
            NetPnLPoints.Add(new(index, netPnl));
            FeePoints.Add(new(index, fee));

            _timestamps.Add(deal.CloseTime.ConvertToUTCTimeZone(ProgramCore.ConfigManager.General.TimeZone));
            index++;
        }

        // New series objects are built over the refilled collections and handed to the chart in
        // the order net, gross, fee.
        InitSeries();

        if (_cartesianChart != null)
        {
            _cartesianChart.Series = new List<LineSeries<ObservablePoint>>
            {
                _netPnLSeries,
                _grossPnlSeries,
                _feeSeries
            };
        }

        _grossPnlSeries.Values = GrossPnLPoints;
        _netPnLSeries.Values = NetPnLPoints;
        _feeSeries.Values = FeePoints;
    }

    private void SubscribeToChartEvents()
    {
        if (_cartesianChart != null)
        {
            _cartesianChart.PointerExited += OnChartPointerExited;
            _cartesianChart.PointerMoved += OnChartPointerMoved;
            _cartesianChart.PointerPressed += OnChartPointerPressed;
        }
    }

    private void InitUserConnections()
    {
        // Rebuilds the list from scratch. The aggregate entry goes at index 0, then one entry per
        // stored connection, checked if its ID is selected. Afterwards the aggregate's three-state
        // value and the title are derived from those entries.
        UserConnections.Clear();

        UserConnections.Insert(0, new EquityTableUserConnectionsViewModel(
            this, ProgramCore.Localizer["AllUserConnectionsTitle"], false, true));

        foreach (var x in ExchangeUserConnectionStorage)
            UserConnections.Add(new EquityTableUserConnectionsViewModel(this, x, SelectedUserConnectionsIds.Contains(x.ID)));

        UpdateAllUserConnectionsState();
        UpdateUserConnectionsFiltersState();
    }

    private void OnCollectionChangedUserConnections(object sender, UserConnectionsUpdatedEventArgs args)
    {
        if (args.ChangingType == CollectionChangesType.Added)
        {
            // A new connection joins the selection only when the aggregate entry is fully checked,
            // so "all connections" stays all, while a partial selection leaves it unchecked.
            if (UserConnections[0].IsChecked == true)
                SelectedUserConnectionsIds.Add(args.Sender.ID);

            UserConnections.Add(new EquityTableUserConnectionsViewModel(this, args.Sender, SelectedUserConnectionsIds.Contains(args.Sender.ID)));
        }
        else if (args.ChangingType == CollectionChangesType.Removed)
        {
            // The removed connection's ID leaves the selection, and its checkbox entry is dropped
            // when found by ID.
            SelectedUserConnectionsIds.Remove(args.Sender.ID);

            var profile = UserConnections.Find(x => x.UserConnection?.ID == args.Sender.ID);

            if (profile != null)
                UserConnections.Remove(profile);
        }
    }

    /// <summary>
    /// Выбор попадания в фильтры и добавления
    /// </summary>
    private bool IsFiltered(Deal newDeal)
    {
        // All three conditions must hold. All accepts any symbol type, while Spot and Futures
        // accept only the matching type. The date rule is applied to CloseTime by
        // DateTimeUtility.IsFiltered.
        var isFilteredExchangeType = SymbolFilterType is SymbolFilterType.All ||
                                     (SymbolFilterType is SymbolFilterType.Spot && newDeal.Symbol.Type == SymbolType.Spot) ||
                                     (SymbolFilterType is SymbolFilterType.Futures && newDeal.Symbol.Type == SymbolType.Future);

        var isFilteredDate = DateTimeUtility.IsFiltered(DateFilterType, newDeal.CloseTime);
        var isFilteredConnectionsIds = SelectedUserConnectionsIds.Contains(newDeal.ConnectionId);

        return isFilteredExchangeType && isFilteredDate && isFilteredConnectionsIds;
    }
}
