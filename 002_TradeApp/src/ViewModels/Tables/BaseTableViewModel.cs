using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Core.Bus;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables;
using TradeApp.Core;
using TradeApp.Models;
using TradeApp.Models.Tables;
using Avalonia.Controls;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;

namespace TradeApp.ViewModels.Tables;

abstract internal class BaseTableViewModel : WindowDocument, ITableViewModel, IBusListener, IDisposable
{
    private readonly MergedAction _mergedRefreshAction;
    private CancellationTokenSource? _cancelTokenSource;
    private Task? _backgroundTask;

    /// <summary>
    /// Системный счетчик batch-операций. Позволяет многопоточный вызов <see cref="BeginBatchLoad"/> / <see cref="EndBatchLoad"/>.
    /// Гарантируем, что каждый InitData обязательно дождется завершения батча.
    /// </summary>
    private int _batchCounter;

    private Channel<BusMessage>? _messages;
    private Channel<Ticker>? _tickerMessages;
    private Channel<Tick>? _tickMessages;
    private long _hashCondition;
    private long _hashAdditionalCondition;

    /// <summary>
    /// Содержит название свойства, привязанного к видимости колонки в таблице.
    /// Необходимо для оптимизации обновления видимости колонок после обновления настроек пользователя.
    /// </summary>
    private List<string>? _columnsVisibilityPropertiesName;

    private bool _isLoaded;
    private bool _isInitialized;

    private TradeApp.Controls.Tables.BaseTable? _tableControl;
    private bool _needRefresh = true;


    abstract public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo { get; }
    /// <summary>
    /// Инициализирует все данные для работы таблицы.
    /// </summary>
    protected abstract void InitializeData();
    abstract public List<DataGridFilterInfo> TableFilters { get; set; }
    abstract public bool IsFiltered { get; set; }
    protected abstract void ProcessMessage(BusMessage message);
    protected abstract void InitializeColumnsSettings();
    protected abstract void InitializeFilters();


    protected BaseTableViewModel()
    {
        _hashAdditionalCondition = long.MaxValue;
        // The refresh callback is handed to Dispatcher.UIThread.Post, so a request only queues the
        // table refresh on the UI thread and never blocks the caller. If no table control is
        // attached when the callback runs, it does nothing.
        _mergedRefreshAction = new MergedAction(
            (Action action) => Dispatcher.UIThread.Post(action),
            () =>
            {
                _tableControl?.Refresh();
            });
        ConditionHash = 0;
        // This is called from the base constructor, before any derived constructor body runs. The
        // background loop, and so ProcessMessage, can start before derived fields are assigned.
        InitializeBusSubscribe();
    }


    #region Propreties

    public Channel<BusMessage>? Messages { get => _messages; set => _messages = value; }
    public Channel<Ticker>? TickerMessages { get => _tickerMessages; set => _tickerMessages = value; }
    public Channel<Tick>? TickMessages { get => _tickMessages; set => _tickMessages = value; }

    /// <summary>
    /// Hash переменная для условий торговых систем. Каждая таблицы сама за себя отвечает за хеш код заложенный в переменную.
    /// Находится в публичном доступе для дачи возможности менять таблицам хэш код при необходимости 
    /// и обьявления его как обсервабл и тд. 
    /// </summary>
    public long ConditionHash { get => _hashCondition; set => _hashCondition = value; }

    /// <summary>
    /// Хэш код необходимый для сообщения в таблицах не важно что за условия. Используется для дополнительных условий. 
    /// Если отсутсвует то MaxValue.
    /// </summary>
    public long AdditionalConditionHash { get => _hashAdditionalCondition; set => _hashAdditionalCondition = value; }

    public List<string>? ColumnsVisibilityPropertiesName
    {
        get => _columnsVisibilityPropertiesName;
        protected set => _columnsVisibilityPropertiesName = value;
    }

    internal bool IsLoaded { get => _isLoaded; set => _isLoaded = value; }
    internal bool IsInitialized { get => _isInitialized; set => _isInitialized = value; }

    /// <summary>
    /// Достаточно записи в один из потоков, чтобы не выполнялось обновление данных, даже при событии.
    /// После временные события берут подсчитанные данные и обновляют. 
    /// </summary>
    protected bool IsBatchLoading => _batchCounter > 0;

    protected TradeApp.Controls.Tables.BaseTable? TableControl { get => _tableControl; set => _tableControl = value; }

    /// <summary>
    /// Необходимо для дальнейшего использования. 
    /// В таблице торгового счета есть виды таблиц и таблица графика торговли использует тоже эти встроенные фильтры, 
    /// хотя обновление данных в таблице требует времени а не вызывается откеуда-то изначально (например: обновление докинга пользователя). 
    /// Эта переменная определяет были-ли обновленны данные chart или все равно нужно обновлять таблицу.
    /// </summary>
    protected bool NeedRefresh { get => _needRefresh; set => _needRefresh = value; }

    #endregion

    #region Methods

    #region Public & External

    virtual public void Dispose()
    {
        ProgramCore.BusService.UnSubscribe(this);
        // The exchange hands the token source to exactly one caller. A repeated or concurrent
        // Dispose gets null and skips cancelling and disposing it a second time.
        var cts = Interlocked.Exchange(ref _cancelTokenSource, null);
        if (cts != null)
        {
            try
            {
                if(!cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }
            }
            catch (ObjectDisposedException) { }
            catch (AggregateException) { }
            finally
            {
                try { cts.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Отсоединяет ViewModel от UI элемента (например, при переносе вкладки в окно).
    /// ViewModel продолжает работать, но больше не обновляет UI напрямую.
    /// </summary>
    public void DetachFromVisualTree()
    {
        _tableControl = null;
    }

    /// <summary>
    /// Обновляет видимость (visibility) таблицы, после обновления настроек пользователя.
    /// Searching for the name of the property used to control the visibility of the column in the table.
    /// </summary>
    /// <param name="columnName">Updated ColumnName</param>
    public void UpdateVisibility(string columnName)
    {
        // This finds the first name that contains columnName as an ordinal, case-sensitive
        // substring. ColumnsVisibilityPropertiesName must be assigned before this is called. If no
        // name matches, no notification is raised.
        var visibilityPropName = ColumnsVisibilityPropertiesName!.Find(item => item.Contains(columnName, StringComparison.Ordinal));
        if (visibilityPropName != null)
            this.RaisePropertyChanged(visibilityPropName);
    }

    #endregion

    public bool IsSenderReceiving(IBusSender sender)
    {
        return true;
    }

    /// <summary>
    /// Загружает фильтры из пользовательских настроек в ViewModel и UI.
    /// </summary>
    internal static void LoadFiltersFromSettings(List<DataGridFilterInfo> filtersSettings, DataGrid dataGrid)
    {
        // Filters are paired with columns by position, not by name: filter i goes to column i.
        // Filters beyond the column count are dropped.
        var filterCollection = new Dictionary<DataGridColumn, DataGridFilterInfo>(capacity: 30);
        for (int i = 0; i < filtersSettings.Count; i++)
        {
            var filterInfo = filtersSettings[i];
            if(i < dataGrid.Columns.Count)
            {
                var column = dataGrid.Columns[i];
                filterCollection.Add(column, filterInfo);
            }
        }

        // Filter text and type are written while the grid is flagged as loading. The flag is
        // cleared only after every header has been updated.
        DataGridExtension.SetIsFilterLoading(dataGrid, true);
        foreach (var column in filterCollection)
        {
            // Берёт header, а не всю тулбарку, за поиск которой отвечает DataTable.
            var header = DataGridColumnExtension.GetColumnHeader(column.Key);
            DataGridColumnHeaderExtension.SetColumnFilterText(header, column.Value.FilterText);
            DataGridColumnHeaderExtension.SetColumnNumberFilterType(header, column.Value.NumericFilterType);
        }
        DataGridExtension.SetIsFilterLoading(dataGrid, false);
    }

    /// <summary>
    /// Устанавливает ширину колонок в UI DataGrid в соответствии с настройками пользователя из M_worktable.
    /// Работает только для колонок, у которых в Tag сохранено имя колонки (например "QuantitySpinner", "MoveBidTicks" и т.д.).
    /// </summary>
    internal static void LoadWidthFromColumnsInfo(List<TableColumnInfo> columnsInfo, DataGrid dataGrid)
    {
        if(dataGrid is null) return;

        int count = dataGrid.Columns.Count;

        var newWidth = new Dictionary<DataGridColumn, DataGridLength>();
        // The loop stops at the shorter of the two lists. Each saved entry is matched to a column
        // by the name stored in its Tag, not by position.
        for (int i = 0; i < count; i++)
        {
            if (i >= columnsInfo.Count)
                break;

            var savedColumn = columnsInfo[i];
            var column = dataGrid.Columns.FirstOrDefault(x => string.Equals(x.Tag?.ToString(), savedColumn.Name, StringComparison.Ordinal));

            // Zero, negative and NaN widths are skipped, so those columns keep their current
            // width.
            if (column is not null && savedColumn.Width > 0 && !double.IsNaN(savedColumn.Width))
            {
                newWidth.Add(column, new DataGridLength(savedColumn.Width));
            }
        }
        // Widths are collected first and then applied in one synchronous UI-thread call. The
        // caller waits until every width has been set.
        Dispatcher.UIThread.Invoke(() =>
        {
            foreach (var item in newWidth)
            {
                item.Key.Width = item.Value;
            }
        });
    }

    internal void InitializeTable(BaseTable tableControl)
    {
        // The control is stored before InitializeData runs, so the derived initialisation can
        // already reach TableControl.
        _tableControl = tableControl;
        _tableControl.IsFiltered = IsFiltered;
        InitializeData();
        InitializeColumnsSettings();

        // Filters are initialised only on the first attachment. Re-attaching an initialised table
        // keeps its current filters.
        if (!IsInitialized)
            InitializeFilters();
    }


    /// <summary>
    /// Инициализирует фоновый цикл чтения сообщений.
    /// </summary>
    [MemberNotNull(nameof(_backgroundTask))]
    protected void InitializeBusSubscribe()
    {
        ((IBusListener)this).InitListener();

        // InitListener runs first because the loop below dereferences Messages, which must exist
        // by then.
        ProgramCore.BusService.Subscribe(this);
        _cancelTokenSource = new CancellationTokenSource();
        // The task is kept but not awaited. It runs until the token is cancelled or the channel is
        // completed.
        _backgroundTask = WorkLoopAsync(_cancelTokenSource.Token);

    }
    async private Task WorkLoopAsync(CancellationToken token)
    {
        try
        {
            // WaitToReadAsync returns false once the writer completes the channel, which ends the
            // loop. Cancellation ends it through OperationCanceledException, which is swallowed.
            while (!token.IsCancellationRequested && await Messages!.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                // This drains everything already buffered before waiting again. Messages are
                // processed one at a time, in channel order, on this loop.
                while (Messages.Reader.TryRead(out var message))
                {
                    ProcessMessage(message);
                }
            }
        }
        catch (OperationCanceledException) { }
    }


    /// <summary>
    /// Batches nest. Only the outermost EndBatchLoad, the one that brings the counter back to zero,
    /// triggers a refresh. For example, Begin, Begin, End leaves the counter at 1 and no refresh
    /// happens.
    /// </summary>
    protected virtual void BeginBatchLoad() => Interlocked.Increment(ref _batchCounter);

    protected virtual void EndBatchLoad()
    {
        if (Interlocked.Decrement(ref _batchCounter) == 0)
            Refresh();
    }


    protected void AttachColumnSettings(string name, byte index)
    {
        ColumnsInfo.TryAdd(name, new TableColumnInfo(name, index));
    }


    /// <summary>
    /// This does nothing unless a refresh is pending and the table is loaded. Invoke blocks the
    /// calling thread until the UI thread has run the refresh. NeedRefresh is cleared even when no
    /// control is attached.
    /// </summary>
    protected void Refresh()
    {
        if (NeedRefresh && IsLoaded)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                _tableControl?.Refresh();
                NeedRefresh = false;
            });
        }
    }


    /// <summary>
    /// This refreshes unconditionally through the posted action and ignores NeedRefresh and
    /// IsLoaded.
    /// </summary>
    protected void RequestRefresh()
    {
        _mergedRefreshAction.Request();
    }

    protected void UpdateSorting()
    {
        // This consumes the same NeedRefresh flag as Refresh. After sorting is restored here, a
        // following Refresh does nothing until the flag is set again.
        if (NeedRefresh)
        {
            _tableControl?.RestoreSorting();
            NeedRefresh = false;
        }
    }


    /// <summary>
    /// Обновляет фильтры в UI и в ViewModel
    /// </summary>
    protected void UpdateFilters(List<DataGridFilterInfo> filters, bool isFiltered)
    {
        // With no attached control, nothing changes, including IsFiltered.
        if (_tableControl is null) return;
        LoadFiltersFromSettings(filters, _tableControl.DataGrid);
        IsFiltered = isFiltered;
        // The filter is rebuilt only after the header texts and IsFiltered are set, so it picks up
        // the loaded values.
        DataGridExtension.CreateFilter(_tableControl.DataGrid);
    }
    #endregion
}
