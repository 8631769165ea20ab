/*
 * Manages the docking layout by owning one DockFactory and exposing the rest of the app to it:
 * opening documents, finding documents by type, saving and loading the layout database, and
 * picking the active window. The constructor subscribes to the message bus and then starts a
 * background loop that drains the Messages channel and turns each known message into a dialog or a
 * notification action. Changes to the factory's active-document collections are passed on as the
 * ActiveWindowChanged and ActiveTabChanged events. Dispose unhooks those handlers, disposes the
 * factory, cancels the loop and unsubscribes from the bus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Braroro.Enums;
using Braroro.Utils;
using Dock.Model;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using TradeApp.Core.Bus.GeneralMessages.VChart;
using Dock.Model.Controls;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.DB;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.ViewModels.Tables.TradingTables;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Core.Docking
{
    /// <summary>
    /// Acts as both a bus listener and a bus sender; as a sender it reports every open link-capable
    /// document, and IsSenderReceiving accepts every sender.
    /// </summary>
    internal sealed class DockingManager : IDisposable, IBusListener, IBusSender
    {
        #region Private Fields

        /// <summary>
        /// Created in the constructor and disposed in Dispose; every open, find and save method
        /// here delegates to it.
        /// </summary>
        private readonly DockFactory _dockFactory;
        /// <summary>
        /// Cancels the bus loop. The loop's finally block clears this field and disposes the
        /// instance it took. Dispose also cancels and disposes it, and both paths use
        /// null-conditional calls.
        /// </summary>
        private CancellationTokenSource? _cts;
        #endregion

        /// <summary>
        /// Raised when the factory's ActiveDocuments collection gains items, carrying the window
        /// and document of the first new item.
        /// </summary>
        public event EventHandler<ActiveWindowChangedEventArgs>? ActiveWindowChanged;

        /// <summary>
        /// Raised when the factory's TabActiveDocuments collection gains items, carrying the window
        /// and tab of the first new item.
        /// </summary>
        public event EventHandler<ActiveTabChangedEventArgs>? ActiveTabChanged;

        #region Constructor
        public DockingManager()
        {
            ConditionHash = long.MaxValue;
            AdditionalConditionHash = long.MaxValue;

            ((IBusListener)this).InitListener();
            // Subscribing comes after InitListener, so the bus registers a listener whose setup
            // has already run.
            ProgramCore.BusService.Subscribe(this);

            // The factory must exist before the loop starts and before the collection handlers
            // below are attached to it.
            _dockFactory = new DockFactory();

            // init RX-channel
            _cts = new CancellationTokenSource();
            // Because the loop method is async void, the task Task.Run returns finishes at the
            // loop's first await, so it is discarded. The token only stops the start if it is
            // already cancelled, and the loop reads its own token from _cts.
            _ = Task.Run(BusMessageHandlingLoopAsync, _cts.Token);

            // These three handlers are detached again in Dispose, so the factory and the localizer
            // do not keep this instance alive.
            _dockFactory.ActiveDocuments.CollectionChanged += MainDocumentsOnCollectionChanged;
            _dockFactory.TabActiveDocuments.CollectionChanged += TabDocumentsOnCollectionChanged;
            ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
        }
        #endregion

        #region Публичный интерфейс (методы)

        /// <summary>
        /// Read by the bus loop. This class only initializes it with null!, so it must be assigned
        /// before the loop's first read.
        /// </summary>
        public Channel<BusMessage> Messages { get; set; } = null!;

        public Channel<Ticker> TickerMessages { get; set; } = null!;

        public Channel<Tick> TickMessages { get; set; } = null!;

        public long ConditionHash { get; set; }
        public long AdditionalConditionHash { get; set; }

        /// <summary>
        /// Метод принудительной фокусировки на рабочем столе
        /// </summary>
        public static void ClearFocus(Control control)
        {
            // Returns early when the control is not attached to a top level or that top level has
            // no focus manager.
            if (TopLevel.GetTopLevel(control)?.FocusManager is not { } manager)
            {
                return;
            }

            // Focusing null removes keyboard focus from whatever control held it.
            manager.Focus(null, NavigationMethod.Unspecified, KeyModifiers.None);
        }

        /// <summary>
        /// Defaults to the first host window and then scans from the last host window to the first.
        /// It picks the first window that is active itself or owns an active window. For example,
        /// with three hosts where index 2 is inactive and index 1 owns an active dialog, index 1
        /// wins. If no window matches, index 0 is used. If index 0 is not a MainWindow, the result
        /// is null even when later windows are.
        /// </summary>
        public MainWindowViewModel? ActiveWindow
        {
            get
            {
                if (_dockFactory.HostWindows.Count == 0)
                    return null;

                MainWindow? activeWindow = _dockFactory.HostWindows[0] as MainWindow;
                if (activeWindow is null)
                    return null;

                for (int i = _dockFactory.HostWindows.Count - 1; i >= 0; i--)
                {
                    MainWindow? mainwindow = _dockFactory.HostWindows[i] as MainWindow;
                    if (mainwindow is not null
                        && (mainwindow.IsActive
                        || mainwindow.OwnedWindows.Any(x => x?.IsActive is true)))
                    {
                        activeWindow = mainwindow;
                        break;
                    }
                }

                return (MainWindowViewModel?)activeWindow.Window;
            }
        }

        /// <summary>
        /// Makes the document active in the factory. It then moves focus to the document inside the
        /// active dock of the window that ProgramCore.DockingManager currently reports as active.
        /// When no such dock is found, only the first step happens.
        /// </summary>
        public void SetActive(WindowDocument document)
        {
            _dockFactory.SetActiveDockable(document);

            if (_dockFactory.GetActiveDock(ProgramCore.DockingManager.ActiveWindow) is { } dock)
            {
                _dockFactory.SetFocusedDockable(dock, document);
            }
        }

        /// <summary>
        /// Loads the start layout with fallbacks. If the layout file passes the integrity check, it
        /// is loaded. If it fails and an explicit startup path was given, the default layout.db is
        /// loaded only when that file passes the check, and nothing is deleted. If it fails with no
        /// startup path, a recovery is tried. When recovery succeeds and the load works, the file
        /// is kept; otherwise the file is deleted. Any exception is logged and leaves window null,
        /// and a null window leads to a fresh window.
        /// </summary>
        public IDockWindow? CreateStartWindow()
        {
            IDockWindow? window = null;

            try
            {
                string dbPath = Program.StartupLayoutPath
                    ?? Path.Combine(ProgramCore.SavingManager.SettingsPath, "layout.db");

                // The start timestamp goes to the end trace, so the trace can report how long the
                // integrity check took.
                long dbIntegrityCheckStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
                ProgramCore.TraceCryptoStartup("layout/integrity.begin", dbPath, 0L);
                bool dbIntegrityOk = DatabaseRecovery.CheckIntegrity(dbPath);
                ProgramCore.TraceCryptoStartup("layout/integrity.end", dbIntegrityOk.ToString(), dbIntegrityCheckStartedAt);
                if (!dbIntegrityOk)
                {
                    // Stays true only on the paths that need the damaged file removed: a failed
                    // recovery, or a load that throws after recovery.
                    bool recoveredLayout = true;
                    if (Program.StartupLayoutPath is not null)
                    {
                        // Layout file is the first content loaded from a potentially encrypted catalog.
                        // If the selected catalog cannot be decrypted, fall back to the default configuration.
                        ProgramCore.LogManager.Logging(AppNotification.DBLoadingLayoutError, null);
                        string fallbackPath = Path.Combine(ProgramCore.SavingManager.SettingsPath, "layout.db");
                        if (DatabaseRecovery.CheckIntegrity(fallbackPath))
                        {
                            window = LoadFromDB(null);
                        }

                        // Set whether or not the default layout loaded, so a broken file at an
                        // explicit startup path is never deleted.
                        recoveredLayout = false;
                    }
                    else if (DatabaseRecovery.Recover(ProgramCore.SavingManager.SettingsPath, "layout.db"))
                    {
                        try
                        {
                            window = LoadFromDB(null);
                            recoveredLayout = false;
                        }
                        catch (Exception ex)
                        {
                            ProgramCore.LogManager.Logging(AppNotification.DBLoadingLayoutError, ex);
                        }
                    }

                    // Последняя попытка: удаляем повреждённый файл — приложение запустится с пустым layout.
                    if (recoveredLayout)
                    {
                        try
                        {
                            string target = dbPath;
                            // Path.Combine with one argument returns it unchanged, so this deletes
                            // dbPath itself.
                            if (File.Exists(target)) File.Delete(Path.Combine(target));
                            // The companion "-wal" file is removed too, so a stale log is not
                            // applied to the next database created at this path.
                            string wal = dbPath + "-wal";
                            if (File.Exists(wal)) File.Delete(wal);
                        }
                        catch (Exception ex)
                        {
                            ProgramCore.LogManager.Logging(AppNotification.DBLoadingLayoutError, ex);
                        }
                    }
                }
                else
                {
                    window = LoadFromDB(Program.StartupLayoutPath);
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.DBLoadingLayoutError, ex);
            }

            if (window is not null)
                return window;

            // Fallback when nothing was loaded: builds a new window in the main layout, reports
            // its active tab document as focused, then presents it.
            var newWindow = _dockFactory.CreateWindow(true);
            _dockFactory.AddWindow(_dockFactory.MainLayout, newWindow);
            var active = DockFactory.FindActiveDockable<ITabDocument>(newWindow.Layout);
            _dockFactory.OnFocusedDockableChanged(active);
            newWindow.Present(false);
            return newWindow;
        }

        /// <summary>
        /// The Open methods that return a view model cast the factory's result with as, so they
        /// return null when the factory returns null or another document type.
        /// </summary>
        public DomViewModel? OpenDom(IDockWindow window)
        {
            return _dockFactory.CreateWindowDocument<DomViewModel>(window) as DomViewModel;
        }

        public ChartViewModel? OpenChart(IDockWindow window)
        {
            return _dockFactory.CreateWindowDocument<ChartViewModel>(window) as ChartViewModel;
        }

        public ChartViewModelNew? OpenChartNew(IDockWindow window)
        {
            return _dockFactory.CreateChartNew(window);
        }

        public WatchlistViewModel? OpenQuotes(IDockWindow window)
        {
            return _dockFactory.CreateWindowDocument<WatchlistViewModel>(window) as WatchlistViewModel;
        }

        public void OpenAlertsTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<AlertsWindowViewModel>(window);
        }

        public void OpenNotificationsTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<NotificationsTableViewModel>(window);
        }


        /// <summary>
        /// Prop products get the accounts table in place of the financial results table.
        /// </summary>
        public void OpenFinResultsTable(IDockWindow window)
        {
            if (!ProductContext.Current.IsProp)
                _dockFactory.CreateWindowDocument<FinResultsTableViewModel>(window);
            else
                _dockFactory.CreateWindowDocument<AccountsTableViewModel>(window);
        }

        public void OpenPositionsTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<PositionsTableViewModel>(window);
        }

        public void OpenDealsTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<DealsTableViewModel>(window);
        }

        public void OpenOrdersTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<OrdersTableViewModel>(window);
        }

        public void OpenListingsTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<ListingsTableViewModel>(window);
        }

        public void OpenEquityTable(IDockWindow window)
        {
            _dockFactory.CreateWindowDocument<EquityTableViewModel>(window);
        }

        public void OpenGroupTab(IDockWindow window, string? groupName = null, bool replaceActiveTab = false)
        {
            _dockFactory.AddNewTabGroup(window, groupName, replaceActiveTab);
        }

        public TradeTapeViewModel? OpenTradeTape(IDockWindow window)
        {
            return _dockFactory.CreateWindowDocument<TradeTapeViewModel>(window) as TradeTapeViewModel;
        }

        /// <summary>
        /// Before switching tabs, closes the first full-screen window whose owner's DataContext is
        /// this dock window, so it does not remain over the old tab. PrevTab does the same.
        /// </summary>
        public void NextTab(IDockWindow window)
        {
            var s_window = ProgramCore.FullScreenWindowActivatedWindow.FirstOrDefault(x => x.Owner?.DataContext == window);
            s_window?.Close();

            _dockFactory.NextTab(window);
        }

        public void PrevTab(IDockWindow window)
        {
            var s_window = ProgramCore.FullScreenWindowActivatedWindow.FirstOrDefault(x => x.Owner?.DataContext == window);
            s_window?.Close();

            _dockFactory.PrevTab(window);
        }

        /// <summary>
        /// Does nothing when there is no main layout, or when its Close command reports it cannot
        /// run.
        /// </summary>
        public void CloseMainLayout()
        {
            if (_dockFactory.MainLayout is not { } mainLayout)
            {
                return;
            }

            if (mainLayout.Close.CanExecute(null))
            {
                mainLayout.Close.Execute(null);
            }
        }

        /// <summary>
        /// Never throws when saving is unavailable, because throwOnError is false.
        /// </summary>
        public void SaveToDB(bool applyWal = false)
        {
            SaveToDB(applyWal, false);
        }

        public void SaveDomConfigToDB(IEnumerable<DOMUserConfig> userConfig)
        {
            _dockFactory.SaveDomConfigToDB(userConfig);
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Handlers are detached before the factory is disposed, so no events arrive from a factory
        /// that is being torn down. The loop is then cancelled, and the bus subscription is removed
        /// last.
        /// </summary>
        public void Dispose()
        {
            _dockFactory.ActiveDocuments.CollectionChanged -= MainDocumentsOnCollectionChanged;
            _dockFactory.TabActiveDocuments.CollectionChanged -= TabDocumentsOnCollectionChanged;
            ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;

            _dockFactory.Dispose();

            // закрываем RX-channel
            _cts?.Cancel();
            _cts?.Dispose();

            ProgramCore.BusService.UnSubscribe(this);
        }
        #endregion

        #region IBusSender
        /// <summary>
        /// Group documents are left out. The external API server is appended only when external
        /// linking is allowed in the general config.
        /// </summary>
        public List<ILinkSender> GetLinkSenders()
        {
            var appLinks = _dockFactory
                .FindAllWindowDocuments(null)
                .Where(item => !item.IsGroup)
                .OfType<ILinkSender>();

            if (ProgramCore.ConfigManager.General.AllowExternaLinking)
            {
                appLinks = appLinks.Append(ProgramCore.ExternalAPIServer);
            }

            return appLinks.ToList();
        }

        /// <summary>
        /// Unlike GetLinkSenders, this does not filter out group documents.
        /// </summary>
        public List<ILinkListener> GetLinkListeneres()
        {
            return _dockFactory.FindAllWindowDocuments(null).OfType<ILinkListener>().ToList();
        }

        public List<DomViewModel> GetDOMs()
        {
            return _dockFactory.FindAllWindowDocuments(null).OfType<DomViewModel>().ToList();
        }

        /// <summary>
        /// Compares base exchange types, so a DOM on any exchange variant that maps to the
        /// requested base exchange is included. DOMs with no symbol are skipped.
        /// </summary>
        public List<DomViewModel> GetDOMsForExchange(ExchangeType exchangeType)
        {
            return _dockFactory.FindAllWindowDocuments(null)
                .OfType<DomViewModel>()
                .Where(d => d.Symbol is not null &&
                       ExchangeTypeUtility.GetBaseExchangeType(d.Symbol.Exchange) == exchangeType)
                .ToList();
        }

        public List<ChartViewModel> GetCharts()
        {
            return _dockFactory.FindAllWindowDocuments(null).OfType<ChartViewModel>().ToList();
        }

        public List<ChartViewModelNew> GetChartNewss()
        {
            return _dockFactory.FindAllWindowDocuments(null).OfType<ChartViewModelNew>().ToList();
        }

        public List<WatchlistViewModel> GetWatchlists()
        {
            return _dockFactory.FindAllWindowDocuments(null).OfType<WatchlistViewModel>().ToList();
        }

        public List<ListingsTableViewModel> GetListingTables()
        {
            return _dockFactory.FindAllWindowDocuments(null).OfType<ListingsTableViewModel>().ToList();
        }

        /// <summary>
        /// Passing null for workspace gives the same search the parameterless overloads use.
        /// </summary>
        public List<ChartViewModelNew> GetVCharts(IRootDock? workspace)
        {
            return _dockFactory.FindAllWindowDocuments(workspace).OfType<ChartViewModelNew>().ToList();
        }

        public List<DomViewModel> GetDOMs(IRootDock? workspace)
        {
            return _dockFactory.FindAllWindowDocuments(workspace).OfType<DomViewModel>().ToList();
        }

        /// <summary>
        /// Получить все активные ленты сделок
        /// </summary>
        public List<TradeTapeViewModel> GetTradeTapes()
        {
            return _dockFactory.FindAllWindowDocuments(null)
                .OfType<TradeTapeViewModel>().ToList();
        }

        /// <summary>
        /// Получить все активные ленты сделок для определённой биржи
        /// </summary>
        public List<TradeTapeViewModel> GetTradeTapesForExchange(ExchangeType exchangeType)
        {
            return _dockFactory.FindAllWindowDocuments(null)
                .OfType<TradeTapeViewModel>()
                .Where(d => d.Symbol is not null &&
                       ExchangeTypeUtility.GetBaseExchangeType(d.Symbol.Exchange) == exchangeType)
                .ToList();
        }

        /// <summary>
        /// Every sender is reported as received by this listener.
        /// </summary>
        public bool IsSenderReceiving(IBusSender sender)
        {
            return true;
        }
        #endregion

        #region Arias
        internal IDockWindow? LoadFromDB(string? filePath)
        {
            return _dockFactory.LoadFromDB(filePath);
        }

        internal DockFactory GetFactory()
        {
            return _dockFactory;
        }

        /// <summary>
        /// A null cursor resets to Cursor.Default. Only MainWindow hosts are updated.
        /// </summary>
        internal void UpdateCursor(Cursor? newCursor)
        {
            var hostWindows = _dockFactory.HostWindows;
            var cursor = newCursor ?? Cursor.Default;
            foreach (var hostWindow in hostWindows)
            {
                if (hostWindow is MainWindow window)
                {
                    window.Cursor = cursor;
                }
            }
        }
        internal List<MainWindow> GetMainWindows()
        {
            return _dockFactory.GetAllMainWindows();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke, so a background caller blocks until it finishes.
        /// It returns true when no DOM or chart (per type) anywhere shows the symbol. It also
        /// returns true when the symbol is open only outside the active tab of every main window.
        /// For example, a DOM for the symbol on an inactive tab gives true, and one on the active
        /// tab gives false. Types other than DOM and Chart skip every check and give true.
        /// </summary>
        internal bool NeedShowNotify(Symbol symbol, PriceLevelSourceType type)
        {
            var flag = false;

            Dispatcher.UIThread.Invoke(() =>
            {
                var mainWindows = _dockFactory.GetAllMainWindows();
                var doms = GetDOMs().ToList();
                var charts = GetCharts().ToList();

                var symbolsFromDoms = doms.Select(d => d.Symbol).OfType<Symbol>().Distinct().ToArray();
                var symbolsFromChart = charts.Select(d => d.Symbol).OfType<Symbol>().Distinct().ToArray();

                if (type == PriceLevelSourceType.DOM && !symbolsFromDoms.Contains(symbol))
                {
                    flag = true;
                    return;
                }

                if (type == PriceLevelSourceType.Chart && !symbolsFromChart.Contains(symbol))
                {
                    flag = true;
                    return;
                }

                foreach (var mainWindow in mainWindows)
                {
                    // Searches only the documents inside each main window's active tab dock.
                    // Windows without one are skipped.
                    if (_dockFactory.GetActiveTabDocumentDock(mainWindow.ViewModel!)?.ActiveDockable is IDock dock)
                    {
                        var documents = DockFactory.FindAllWindowDocuments(dock).ToArray();

                        if (type == PriceLevelSourceType.DOM)
                        {
                            if (documents.Any(x => x is DomViewModel { Symbol: { } tmpSymbol } && symbol.Equals(tmpSymbol)))
                            {
                                flag = false;
                                return;
                            }
                        }

                        if (type == PriceLevelSourceType.Chart)
                        {
                            if (documents.Any(x => x is ChartViewModel { Symbol: { } tmpSymbol } && symbol.Equals(tmpSymbol)))
                            {
                                flag = false;
                                return;
                            }
                        }
                    }
                }

                flag = true;
            });

            return flag;
        }

        internal bool CheckActiveTabDocument(TabDocumentViewModel tabDocument)
        {
            return _dockFactory.CheckActiveTabDocument(tabDocument);
        }

        internal void ConvertChartsToVCharts()
        {
            _dockFactory.ConvertChartsToVCharts();
        }

        /// <summary>
        /// When ProgramCore.CanBeSavedToDB is false, this either throws or returns silently,
        /// depending on throwOnError.
        /// </summary>
        internal void SaveToDB(bool applyWal, bool throwOnError)
        {
            if (!ProgramCore.CanBeSavedToDB)
            {
                if (throwOnError)
                    throw new InvalidOperationException("Layout saving is not available.");

                return;
            }

            _dockFactory.SaveToDB(applyWal, throwOnError);
        }

        internal void SaveDomConfigToDB(IEnumerable<DOMUserConfig> userConfig, bool throwOnError)
        {
            _dockFactory.SaveDomConfigToDB(userConfig, throwOnError);
        }
        #endregion

        #region Prrivate Methods

        /// <summary>
        /// Removals and resets carry no new items and raise nothing. Only the first new item is
        /// used. If it is not the expected key/value pair, the default pair raises the event with a
        /// null window and document.
        /// </summary>
        private void MainDocumentsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is null || e.NewItems.Count == 0)
            {
                return;
            }

            var (window, document) = e.NewItems[0] as KeyValuePair<IDockWindow, WindowDocument>? ?? default;
            var eventArgs = new ActiveWindowChangedEventArgs(document, window);
            ActiveWindowChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Same rules as the main-document handler, for tab documents.
        /// </summary>
        private void TabDocumentsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is null || e.NewItems.Count == 0)
            {
                return;
            }

            var (window, document) = e.NewItems[0] as KeyValuePair<IDockWindow, TabDocumentViewModel>? ?? default;
            var eventArgs = new ActiveTabChangedEventArgs(document, window);
            ActiveTabChanged?.Invoke(this, eventArgs);
        }

        private void OnLanguageChanged(object? sender, string e)
        {
            _dockFactory.UpdateLocalization();
        }

        /// <summary>
        /// Waits until the channel has data, then drains every available message before waiting
        /// again. Nulls and unmatched message types are skipped. The loop ends when the token is
        /// cancelled or the channel completes. Other exceptions leave this async void method after
        /// the finally block runs.
        /// </summary>
        private async void BusMessageHandlingLoopAsync()
        {
            try
            {
                // The token is captured once, so later changes to _cts do not affect the wait.
                var token = _cts?.Token ?? CancellationToken.None;

                // Also stops once _cts has been cleared.
                while (_cts != null && await Messages.Reader.WaitToReadAsync(token).ConfigureAwait(false))
                {
                    while (Messages.Reader.TryRead(out BusMessage? message))
                    {
                        if (message is null)
                        {
                            continue;
                        }

                        switch (message.Value)
                        {
                            // окна
                            case ShowAboutMessage msg:
                                {
                                    msg.ShowAboutWindow();
                                    break;
                                }
                            case ShowWindowMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ShowConnectionSettingsMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ShowDOMSettingsMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ShowTradeTapeSettingsMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ShowVChartOpenIndicatorSettingsMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ShowVChartLazyScalpSettingsMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ShowVChartVolumeSettingsMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ImportDOMThemeMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ExportDOMThemeMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case RemoveDOMThemeMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ImportVChartThemeMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case ExportVChartThemeMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }
                            case RemoveVChartThemeMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }

                            case ShowUpdateWindowMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }

                            case ExportSupReportMessage msg:
                                {
                                    msg.ShowDialog();
                                    break;
                                }

                            case HideAllNotificationMessage msg:
                                {
                                    // Hides showing notifications in host windows and full-screen
                                    // windows alike, for each of them that implements INotifiable.
                                    foreach (var window in _dockFactory.HostWindows.Cast<object>().Concat(ProgramCore.FullScreenWindowActivatedWindow).OfType<INotifiable>())
                                    {
                                        window.NotificationManager.HideShowingNotification();
                                    }
                                    break;
                                }
                            case CloseHiddenNotificationMessage msg:
                                {
                                    // Closes hidden notifications only in MainWindow hosts.
                                    // Full-screen windows are not included here.
                                    foreach (var window in _dockFactory.HostWindows)
                                    {
                                        if (window is MainWindow mainWindow)
                                        {
                                            mainWindow.NotificationManager.CloseHiddenNotifications();
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The field is cleared before disposing, so a later Dispose sees null and does not
                // dispose the same source again.
                var cts = this._cts;
                _cts = null;
                cts?.Dispose();
            }
        }
        #endregion
    }
}
