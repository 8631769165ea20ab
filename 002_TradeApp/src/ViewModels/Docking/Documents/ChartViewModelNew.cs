/*
 * Chart document view model that joins one chart window to the program's settings, themes, message
 * bus, link menu, saved layout store and open-interest feed. The constructor attaches global
 * handlers, registers with the bus and starts background loops and token sources, and Dispose runs
 * once to cancel them, complete their channels and detach the same handlers. SaveToDB and
 * LoadFromDB write and read one matching set of keys, and a symbol that cannot be resolved on load
 * survives as a hash, title and exchange. A layout received from the bus is first parked in
 * _pendingSyncedLayout by ApplyLayout and later taken by ApplySyncedLayout, which also writes it
 * back as the default for new charts. UpdateOISubscribes compares the symbol and interval pairs
 * the indicators want with the last snapshot and subscribes or unsubscribes only the difference.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Newtonsoft.Json;
using ReactiveUI;
using SharpHook.Native;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.ChartNew;
using Braroro.Enums;
using Braroro.Utils;
using ChartLayout = TradeApp.Models.Configuration.App.ChartLayout;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew : WindowDocument, IRenderObjectModel, IWindowViewModel, IDisposable, ISymbolsSelector, IHasConnection, IBusSender, IBusListener, ILinkListener, IDockTabProvider, ITickListener, IBannedStatusListener, ITradeListener, IBatchTickersListener, IChartViewModel, IOrderListener, IOpenInterestListener
{
    /// <summary>
    /// Joins the chart to the program: its data pages, panels, the handlers that Dispose detaches,
    /// the bus, and the readers of bus messages, ticks, open interest and viewport ranges.
    /// </summary>
    public ChartViewModelNew()
    {
        HotkeyType = HotkeyType.ChartNew;
        LoadSpacing();
        // The page store is handed this view model as its owner, so it is built after the spacing
        // is loaded and before the layout exists.
        Klines = new KlinesPages(this);
        EditPanelSettings = new EditPanelSettings(this);
        SymbolsSelectorViewModel = new SymbolsSelectorViewModel(this, true);
        // The chart starts from a clone of the shared default layout, so its edits never touch the
        // config object; only UpdateDefaultLayout writes a layout back there.
        Layout = ProgramCore.ConfigManager.Chart.DefaultLayout.Clone();

        // Each handler added here to a global manager is removed again in Dispose; a new
        // subscription needs a matching removal there, or the global event keeps this chart
        // reachable after its window closes.
        ProgramCore.ThemesManager.OnChartThemeChanged += OnChartThemeChanged;
        ProgramCore.ThemesManager.OnAppThemeChanged += OnAppThemeChanged;
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
        ProgramCore.ConfigManager.General.PropertyChanged += OnAppearanceSettingsChanged;
        ProgramCore.ConfigManager.Chart.PropertyChanged += OnChartSettingsChanged;
        TradingCore.ExchangeStorage.OnPriceLevelAlerted += GlobalPriceLevels_OnLevelAdded;
        TradingCore.ExchangeStorage.OnPriceLevelResetAlert += GlobalPriceLevels_OnCollectionChanged;
        TradingCore.SymbolsManager.OnListing += OnListingReceived;

        // Every link menu item runs this command with a sender ID as parameter; an empty string
        // means no link and LinkUtility.ActiveWindowID means following the active window.
        AddLinkSenderIDCommand = ReactiveCommand.Create<string>(UpdateLinkedID);

        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);

        // Each token source is created just before the loop that uses it, and Dispose cancels both
        // of them.
        _browserCts = new CancellationTokenSource();
        BrowserRequestsLoop();
        ticksProcessTokenSource = new CancellationTokenSource();
        ProcessTicksAsync();
        // The open-interest load task is discarded instead of awaited, so the constructor returns
        // without waiting for it.
        _ = QuickLoadOi();
        StartViewportDataRangeLoops();

        // Font and tab title come last, once Layout, the selector and the bus registration are all
        // in place.
        UpdateFontFromSettings();
        UpdateTabTitle();
    }

    /// <summary>
    /// Обновляет отображаемый заголовок вкладки на основе текущего символа или сохраненного заголовка.
    /// </summary>
    public void UpdateTabTitle()
    {
        var symbol = Symbol;
        var currentExchange = Symbol?.Exchange;
        // The flag needs all three conditions: a known exchange, a storage entry flagged IsBraroro
        // and the ShowExchangeIconInTab option; with no symbol it is false.
        IsBraroroConnection = currentExchange is not null
                             && TradingCore.ExchangeStorage[currentExchange.Value].IsBraroro
                             && ShowExchangeIconInTab;
        // With no symbol there is no exchange and the icon is cleared to null.
        ExchangeIcon = currentExchange is null
            ? null
            : TradingCore.ExchangeStorage[currentExchange.Value].Icon;

        if (symbol is not null)
        {
            TabTitle = symbol.Title;
            // Perpetual contracts split the title into base and quote; a perpetual spot symbol
            // with base BTC and quote USDT shows "BTC/" and "USDT", a perpetual of another type
            // shows "BTC" and "USDT", and any other contract puts the full Title in the base part
            // and leaves the quote empty.
            var isPerpetual = symbol.ContractType == ContractType.Perpetual;
            TabBaseAssetTitle = isPerpetual ? symbol.BaseAsset + (symbol.Type is SymbolType.Spot ? "/" : string.Empty) : symbol.Title;
            TabQuoteAssetTitle = isPerpetual ? symbol.QuoteAsset : string.Empty;
            SymbolTypeTitle = symbol.Type.GetLabel();
            return;
        }

        // With no symbol, a base title that is already set, for example one restored by
        // LoadFromDB, is kept as it is.
        if (!string.IsNullOrWhiteSpace(TabBaseAssetTitle))
            return;

        // A hash of -1 means no symbol was saved; otherwise the saved title is looked up by that
        // hash, and when neither gives a title the localized "ChartButtonTitle" text is shown.
        if (_symbolHash == -1
            || !ProgramCore.OldSymbolTitles.TryGetValue(_symbolHash, out var widnow_title))
        {
            TabTitle = TabBaseAssetTitle = ProgramCore.Localizer["ChartButtonTitle"];
            return;
        }

        TabTitle = TabBaseAssetTitle = widnow_title;
    }

    /// <summary>
    /// Освобождает ресурсы окна графика, отписывается от событий, отменяет отложенные задачи
    /// и останавливает внутренние воркеры графика.
    /// </summary>
    public void Dispose()
    {
        // Only the first call, even among concurrent ones, swaps 0 for 1 and goes on; every later
        // call returns at once, so the teardown never runs twice.
        if (Interlocked.Exchange(ref disposeState, 1) is not 0)
            return;

        // The whole teardown sits in one try, so an exception is logged and the remaining steps
        // after it are skipped instead of being thrown to the caller.
        try
        {
            // A worker that has already been disposed throws ObjectDisposedException on Cancel,
            // and that case is ignored so the other steps still run.
            try { _updateCurrentDataWorker?.Cancel(); } catch (ObjectDisposedException) { }
            // The readers started by the constructor end when their channels complete or their
            // tokens are cancelled.
            _browserCts?.Cancel();
            ticksProcessTokenSource?.Cancel();
            _oiLoadCts?.Cancel();
            TickMessages?.Writer.TryComplete();
            _viewportDataRangeChannel.Writer.TryComplete();
            _viewportCachePrefetchChannel.Writer.TryComplete();
            try { _updateSettingsWorker?.Cancel(); } catch (ObjectDisposedException) { }
            try { _widgetDataDebouncer?.Cancel(); } catch (ObjectDisposedException) { }
            try
            {
                _candlesDebouncer?.Cancel();
                Messages?.Writer.TryComplete();
            }
            catch (ObjectDisposedException) { }
            try
            {
                // Each writer is completed before its token is cancelled, so readers can drain
                // what is queued or stop at the cancellation, whichever they reach first.
                _tradesChannel.Writer.TryComplete();
                _tradesCts.Cancel();
                _ordersChannel.Writer.TryComplete();
                _ordersCts.Cancel();
            }
            catch (ObjectDisposedException) { }
            // Disposal comes after every Cancel call above, so no Cancel lands on a token source
            // or worker that is already disposed.
            _updateCurrentDataWorker?.Dispose();
            _tradesCts.Dispose();
            _ordersCts.Dispose();
            _candlesDebouncer?.Dispose();

            EditPanelSettings.Dispose();

            // The connection is cleared while the chart is still registered with the bus and its
            // handlers are still attached.
            ActiveConnection = null;

            // These removals mirror the constructor's subscriptions one for one.
            ProgramCore.ThemesManager.OnChartThemeChanged -= OnChartThemeChanged;
            ProgramCore.ThemesManager.OnAppThemeChanged -= OnAppThemeChanged;
            ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
            ProgramCore.ConfigManager.General.PropertyChanged -= OnAppearanceSettingsChanged;
            ProgramCore.ConfigManager.Chart.PropertyChanged -= OnChartSettingsChanged;
            TradingCore.ExchangeStorage.OnPriceLevelAlerted -= GlobalPriceLevels_OnLevelAdded;
            TradingCore.ExchangeStorage.OnPriceLevelResetAlert -= GlobalPriceLevels_OnCollectionChanged;
            TradingCore.SymbolsManager.OnListing -= OnListingReceived;

            ProgramCore.BusService.UnSubscribe(this);

            // The symbol is cleared first and the unsubscribe handler then runs with the shared
            // empty arguments.
            Symbol = null;

            OnSymbolUnsubscribed(_emptySymbolArgs);

            // Clearing the plots and symbols is queued on the Avalonia UI thread instead of done
            // inline, so it runs on that thread after Dispose returns.
            Dispatcher.UIThread.Post(() => 
            {
                Layout.Plots.Clear();
                Data?.Symbols.Clear();
                Data = null;
            });

            // The window and the paint caches are freed a second later, once drawing has stopped.
            DataLoader();
        }
        catch (Exception ex)
        {
            // Teardown failures only reach the log, so closing a chart never throws from here.
            ProgramCore.LogManager.Logging(AppNotification.DisposeException, ex);
        }
    }

    /// <summary>
    /// Обрабатывает выбор символа из селектора: закрывает меню выбора, обновляет символ графика.
    /// </summary>
    /// <param name="e">Аргументы выбора символа с данными о выбранном инструменте.</param>
    public void SelectSymbol(SelectedSymbolArgs e)
    {
        // The selector menu is closed before the symbol changes, whatever was picked.
        ProgramCore.ContextMenuManager.CloseContextMenu(SymbolsSelectorId);
        
        // A null symbol also clears the link, so picking nothing after unlinking just closes the
        // selector and leaves the chart unlinked.
        if (e.Symbol is null) // для того чтобы просто закрыть окно выбора символа если до этого было нажато Link -> Unlink
            LinkedSenderID = string.Empty;

        UpdateSymbol(e);
    }

    /// <summary>
    /// Обрабатывает смену таймфрейма: закрывает меню выбора таймфрейма и обновляет свойство TimeFrame.
    /// </summary>
    /// <param name="timeframe">Новый таймфрейм графика.</param>
    public void ChangeTimeFrame(KlineIntervalType timeframe)
    {
        // The menu is closed first and the TimeFrame setter then applies the new value.
        ProgramCore.ContextMenuManager.CloseContextMenu(TimeFrameSelectorId);
        TimeFrame = timeframe;
    }

    /// <summary>
    /// Формирует контекстное меню привязки окна: "Не привязывать", "Привязать к активному окну"
    /// и список доступных окон-отправителей (DOM, график).
    /// </summary>
    /// <param name="classType">Класс стиля контекстного меню.</param>
    /// <returns>Корневой элемент контекстного меню привязки.</returns>
    public ContextMenuRoot GetLinkMenuItem(string classType = "")
    {
        // The root holds two fixed items, "no linking" and "link to active window", followed by
        // the list of windows that can send links.
        var linkMenuItem = new ContextMenuRoot { Tag = "LinkToWindow", RootText = { Text = ProgramCore.Localizer["LinkToWindow"] } };
        linkMenuItem.Classes.Add(classType);

        var noLinkingMenuItem = new ContextMenuItem { ItemText = { Text = ProgramCore.Localizer["NoLinking"] } };
        noLinkingMenuItem.Classes.Add(classType);
        // The check mark shows which choice is current: here it is a blank LinkedSenderID, below
        // it is an exact ordinal match with the active-window ID or a sender ID.
        noLinkingMenuItem.IconPath.Data = string.IsNullOrWhiteSpace(LinkedSenderID) ? PathsProvider.GetPath("check") as Geometry : null;
        noLinkingMenuItem.Command = AddLinkSenderIDCommand;
        // An empty parameter makes the command clear the link.
        noLinkingMenuItem.CommandParameter = string.Empty;
        linkMenuItem.Controls.Add(noLinkingMenuItem);

        var windowLinkingMenuItem = new ContextMenuItem { ItemText = { Text = ProgramCore.Localizer["LinkToActiveWindow"] } };
        windowLinkingMenuItem.Classes.Add(classType);
        windowLinkingMenuItem.IconPath.Data = string.Equals(LinkedSenderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal)
            ? PathsProvider.GetPath("check") as Geometry
            : null;
        windowLinkingMenuItem.Command = AddLinkSenderIDCommand;
        windowLinkingMenuItem.CommandParameter = LinkUtility.ActiveWindowID;
        linkMenuItem.Controls.Add(windowLinkingMenuItem);

        // When no senders are returned, the menu holds only the two fixed items.
        var linkList = ProgramCore.DockingManager.GetLinkSenders();

        if (linkList.Count != 0)
        {
            var groups = new Dictionary<Type, List<Control>>();
            var singles = new List<Control>();

            foreach (var sender in linkList)
            {
                Control menuItem;

                // DOM senders get an item showing base, quote, symbol type and connection colour;
                // every other sender gets a plain item titled with its SenderName.
                if (sender is DomViewModel dom)
                {
                    var domMenuItem = new DOMLinkerContextMenuItem
                    {
                        TabBaseAssetTitle = { Text = dom.TabBaseAssetTitle },
                        TabQuoteAssetTitle = { Text = dom.TabQuoteAssetTitle },
                        SymbolTypeTitle = { Text = dom.Symbol?.Type.GetLabel() },
                        ConnectionColor = { Background = dom.ConnectionColor }
                    };

                    domMenuItem.Classes.Add(classType);
                    domMenuItem.IconPath.Data = string.Equals(sender.SenderID, LinkedSenderID, StringComparison.Ordinal)
                        ? PathsProvider.GetPath("check") as Geometry
                        : null;
                    domMenuItem.Command = AddLinkSenderIDCommand;
                    domMenuItem.CommandParameter = sender.SenderID;
                    // Tag keeps the sender on the item, next to the command parameter that carries
                    // its ID.
                    domMenuItem.Tag = sender;
                    
                    menuItem = domMenuItem;
                }
                else
                {
                    var chartMenuItem = new ContextMenuItem
                    {
                        ItemText = { Text = sender.SenderName }
                    };

                    chartMenuItem.Classes.Add(classType);
                    chartMenuItem.IconPath.Data = string.Equals(sender.SenderID, LinkedSenderID, StringComparison.Ordinal)
                        ? PathsProvider.GetPath("check") as Geometry
                        : null;
                    chartMenuItem.Command = AddLinkSenderIDCommand;
                    chartMenuItem.CommandParameter = sender.SenderID;
                    chartMenuItem.Tag = sender;

                    menuItem = chartMenuItem;
                }

                // Every item, DOM or plain, gets the same hover and detach handlers.
                menuItem.PointerEntered += OnLinkMenuItemPointerEntered;
                menuItem.PointerExited += OnLinkMenuItemPointerExited;
                menuItem.DetachedFromVisualTree += OnLinkMenuItemDetached;

                // Senders marked IsSingleItem are added flat at the end of the menu, while the
                // others are grouped by runtime type, so two chart windows and one DOM window that
                // are not single give two submenus holding two items and one item.
                if (sender.IsSingleItem)
                {
                    singles.Add(menuItem);
                }
                else
                {
                    var senderType = sender.GetType();
                    
                    if (!groups.TryGetValue(senderType, out var list))
                    {
                        list = [];
                        groups.Add(senderType, list);
                    }
                    
                    list.Add(menuItem);
                }
            }
            
            foreach (var kvp in groups)
            {
                // Each group submenu is titled by the localized text keyed by its type's Name.
                var typeRootItem = new ContextMenuRoot { RootText = { Text = ProgramCore.Localizer[kvp.Key.Name] } };
                typeRootItem.Classes.Add(classType);
                typeRootItem.Controls.AddRange(kvp.Value);
                
                linkMenuItem.Controls.Add(typeRootItem);
            }

            // Single items are added after all the group submenus.
            foreach (var item in singles)
            {
                linkMenuItem.Controls.Add(item);
            }
        }

        return linkMenuItem;
    }

    /// <summary>
    /// Копирует настройки из другого ViewModel графика, если он того же типа.
    /// </summary>
    /// <param name="source">Исходный документ для копирования настроек.</param>
    public override void CopyFrom(WindowDocument source)
    {
        // A source of any other document type is ignored and nothing is copied.
        if (source is not ChartViewModelNew chartModel)
            return;

        // chartModel has the derived static type, so this call resolves to the CopyFrom overload
        // that takes ChartViewModelNew instead of recursing into this method.
        CopyFrom(chartModel);
    }

    /// <summary>
    /// Обновляет идентификатор привязки окна при переименовании вкладки.
    /// </summary>
    /// <param name="links">Словарь соответствий старых и новых идентификаторов окон.</param>
    public override void UpdateLink(Dictionary<string, string> links)
    {
        // The map is keyed by old window ID; a link whose ID is not in the map stays unchanged.
        if (links.TryGetValue(LinkedSenderID, out var newSenderID))
            LinkedSenderID = newSenderID;
    }

    /// <summary>
    /// Определяет, получает ли окно графика обновления от указанного отправителя.
    /// Если тикер не отображается на вкладке, то обновления цены последней сделки не поступают.
    /// </summary>
    /// <returns>True, если окно принимает обновления от отправителя.</returns>
    public bool IsSenderReceiving(IBusSender sender) => 
        sender is not TickersProcessor || ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab;

    /// <summary>
    /// Сохраняет настройки окна графика в контекст БД.
    /// </summary>
    public override void SaveToDB(LayoutDBContext context)
    {
        // TimeFrame is read once into a local before it is stored.
        var timeframe = TimeFrame;

        // No connection is stored as an empty string, which LoadFromDB reads back into
        // _connectionId as-is.
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(ActiveConnection)), ActiveConnection is null ? string.Empty : ActiveConnection.ID.ToString()));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(TimeFrame)), timeframe.GetDescription()));
        // The width is stored under the "TimeBarWidth" key, not its property name, and LoadFromDB
        // reads the same key, so both sides must change together.
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID("TimeBarWidth"), CurrentIndexWidth.ToString(CultureInfo.InvariantCulture)));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(SpacingIndex)), SpacingIndex.ToString(CultureInfo.InvariantCulture)));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(LastVisibleTime)), LastVisibleTime.ToString(CultureInfo.InvariantCulture)));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(LinkedSenderID)), LinkedSenderID));

        // A bus layout that the UI has not applied yet is saved in preference to the current one,
        // so a save made in between keeps the newest layout.
        var layoutToSave = Volatile.Read(ref _pendingSyncedLayout) ?? Layout;
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Layout"), layoutToSave.Serialize()));

        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(TabBaseAssetTitle)), TabBaseAssetTitle ?? string.Empty));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(TabQuoteAssetTitle)), TabQuoteAssetTitle ?? string.Empty));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(SymbolTypeTitle)), SymbolTypeTitle ?? string.Empty));
        // LoadFromDB reads any non-blank value other than "0" as true, so "1" and "0" round-trip
        // exactly.
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(UseMagnet)), UseMagnet ? "1" : "0"));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID(nameof(TabGroupSlot)), TabGroupSlot ?? string.Empty));

        var currentSymbol = Symbol;
        // Without a live symbol, the hash, title and exchange restored by LoadFromDB are written
        // back, so a symbol that never resolved survives another save.
        if (currentSymbol is null)
        {
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Symbol"), _symbolHash.ToString(CultureInfo.InvariantCulture)));
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Title"), Title));
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Exchange"), _symbolExchange.GetDescription()));
            return;
        }

        // With a symbol, title and exchange come from the symbol itself instead of the stored
        // fields.
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Title"), currentSymbol.Title));
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Exchange"), currentSymbol.Exchange.GetDescription()));
        // The symbol is stored by hash code. LoadFromDB parses it back with int.Parse into
        // _symbolHash, so this value has to remain a plain invariant-culture integer.
        context.WindowConfig.Add(new DBSettingItem(GetPropertyID("Symbol"), currentSymbol.GetHashCode().ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Восстанавливает настройки графика из контекста БД.
    /// </summary>
    /// <param name="context">Контекст БД с настройками окна.</param>
    public override void LoadFromDB(LayoutDBContext context)
    {
        // A saved title sets both Title and TabTitle before anything else is read.
        var titleItem = context.Find<DBSettingItem>(GetPropertyID("Title"));
        if (titleItem is { Data: not null })
            TabTitle = Title = titleItem.Data;

        // Every key is looked up up front; a missing key gives null and leaves the matching
        // property as it is.
        var symbolItem = context.Find<DBSettingItem>(GetPropertyID("Symbol"));
        var exchangeItem = context.Find<DBSettingItem>(GetPropertyID("Exchange"));
        var connection = context.Find<DBSettingItem>(GetPropertyID("ActiveConnection"));
        var timeframe = context.Find<DBSettingItem>(GetPropertyID("TimeFrame"));
        var spacingIndex = context.Find<DBSettingItem>(GetPropertyID("SpacingIndex"));
        var currentIndexWidth = context.Find<DBSettingItem>(GetPropertyID("TimeBarWidth"));
        var lastVisibleTime = context.Find<DBSettingItem>(GetPropertyID("LastVisibleTime"));
        var linkID = context.Find<DBSettingItem>(GetPropertyID("LinkedSenderID"));
        var layoutItem = context.Find<DBSettingItem>(GetPropertyID("Layout"));


        // TryParse with the invariant culture matches the format SaveToDB writes, and a value that
        // does not parse leaves the current setting unchanged.
        if (spacingIndex is not null && int.TryParse(spacingIndex.Data, CultureInfo.InvariantCulture, out var intVal))
            SpacingIndex = intVal;

        if (currentIndexWidth is not null && int.TryParse(currentIndexWidth.Data, CultureInfo.InvariantCulture , out var cntVal))
            CurrentIndexWidth = cntVal;

        if (lastVisibleTime is not null && long.TryParse(lastVisibleTime.Data, CultureInfo.InvariantCulture, out var longVal))
            LastVisibleTime = longVal;

        if (linkID is not null)
            LinkedSenderID = linkID.Data;

        // A description that does not match any interval falls back to one minute.
        if (timeframe is not null)
            TimeFrame = EnumExtension.FromDescription<KlineIntervalType>(timeframe.Data) ?? KlineIntervalType.OneMinute;

        // A layout that fails to deserialize is replaced by the program's default layout instead
        // of being left null.
        if (layoutItem is not null)
            Layout = ChartLayout.Deserialize(layoutItem.Data) ?? ChartLayout.GetDefaultChartLayout();


        var tabGroupSlot = context.Find<DBSettingItem>(GetPropertyID(nameof(TabGroupSlot)));
        // SaveToDB writes an empty string for a null slot, so an empty value turns back into null
        // here.
        TabGroupSlot = string.IsNullOrEmpty(tabGroupSlot?.Data) ? null : tabGroupSlot.Data;

        var tabBaseAssetTitle = context.Find<DBSettingItem>(GetPropertyID(nameof(TabBaseAssetTitle)));
        // A blank saved title keeps the value already set, so loading never blanks out a title.
        TabBaseAssetTitle = string.IsNullOrWhiteSpace(tabBaseAssetTitle?.Data) ? TabBaseAssetTitle : tabBaseAssetTitle.Data;

        var tabQuoteAssetTitle = context.Find<DBSettingItem>(GetPropertyID(nameof(TabQuoteAssetTitle)));
        TabQuoteAssetTitle = string.IsNullOrWhiteSpace(tabQuoteAssetTitle?.Data) ? TabQuoteAssetTitle : tabQuoteAssetTitle.Data;

        var symbolTypeTitle = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolTypeTitle)));
        SymbolTypeTitle = string.IsNullOrWhiteSpace(symbolTypeTitle?.Data) ? SymbolTypeTitle : symbolTypeTitle.Data;

        var useMagnet = context.Find<DBSettingItem>(GetPropertyID(nameof(UseMagnet)));
        // A saved "1" gives true, "0" gives false, and a missing or blank value gives false.
        UseMagnet = !string.IsNullOrWhiteSpace(useMagnet?.Data) && !string.Equals(useMagnet.Data, "0", StringComparison.Ordinal);

        // A missing symbol value gives -1, which UpdateTabTitle reads as no saved symbol.
        _symbolHash = symbolItem is { Data: not null } ? int.Parse(symbolItem.Data, CultureInfo.InvariantCulture) : -1;
        
        // A missing exchange item falls back to a fixed exchange value; an item whose text matches
        // no description gives null and goes to the mapping below.
        var exchange = exchangeItem is null ? ExchangeType.Binance : EnumExtension.FromDescription<ExchangeType>(exchangeItem.Data);
        if (!exchange.HasValue && exchangeItem is not null)
        {
            // A few exchange display strings that FromDescription does not recognise are mapped to
            // their enum values here, and any other string stays null.
            exchange = exchangeItem.Data switch
            {
                "Binance Alpha" => ExchangeType.BinanceAlpha,
                "KuCoin" => ExchangeType.Kucoin,
                "MEXC" => ExchangeType.Mexc,
                "Gate.io" => ExchangeType.GateIo,
                _ => exchange
            };
        }

        // A still-unknown exchange becomes default(ExchangeType).
        _symbolExchange = exchange ?? default;
        _connectionId = connection is null ? string.Empty : connection.Data;
    }

    /// <summary>
    /// Раскрывает групповой макет вкладки, заменяя индикаторы вкладок группы индикаторами сохранённого слота.
    /// </summary>
    internal void ApplyTabGroupLayout(string slot, ChartLayout? slotLayout)
    {
        // The group's indicators are stripped from the current layout and the slot's indicators
        // are added to the copy; a null slot layout leaves the layout stripped only.
        TabGroupSlot = slot;
        var layout = Layout.WithoutTabGroupIndicators();
        if (slotLayout is not null)
            layout.AddTabGroupIndicators(slotLayout);
        // Layout is assigned once, with the finished layout, instead of being edited in place.
        Layout = layout;
    }

    /// <summary>
    /// Сохраняет индикаторы текущей вкладки в её слот группы.
    /// </summary>
    internal void SaveTabGroupIndicators()
    {
        // Only a tab owned by a tab group has a slot to save into; any other tab returns without
        // saving.
        if (DockFactory.FindOwner<TabGroupViewModel>(this) is not { } group)
            return;

        // A missing slot is derived from the symbol's exchange and type; with neither a slot nor a
        // symbol nothing is saved.
        TabGroupSlot ??= Symbol is { } symbol
            ? TabGroupConfig.GetSlotKey(symbol.Exchange, symbol.Type)
            : null;

        if (TabGroupSlot is not null)
            group.Settings.SetIndicatorLayout(TabGroupSlot, Layout.GetTabGroupIndicators());
    }

    /// <summary>
    /// Применяет структуру полученную от Bus-синхронизации в Layout вкладки. 
    /// Если структура графика совпадает, то меняются только размеры, для изменения структуры требуется пересоздать индикаторы.
    /// </summary>
    /// <param name="structureChanged">Получает <see langword="true"/>, когда структура макета
    /// отличается от текущей и требует пересоздания индикаторов.</param>
    /// <returns><see langword="true"/>, если синхронизированный макет применён.</returns>
    internal bool ApplySyncedLayout(out bool structureChanged)
    {
        // Taking the pending layout and clearing it in one atomic step means each synced layout is
        // applied once, even when ApplyLayout writes a newer one from another thread.
        var syncedLayout = Interlocked.Exchange(ref _pendingSyncedLayout, null);
        if (syncedLayout is null)
        {
            structureChanged = false;
            return false;
        }

        // A layout with the same structure only lends its sizes, so the existing indicator objects
        // stay; a different structure replaces Layout, and structureChanged tells the caller to
        // rebuild the indicators.
        structureChanged = !syncedLayout.HasSameStructure(Layout);
        if (structureChanged)
            Layout = syncedLayout;
        else
            Layout.CopySizesFrom(syncedLayout);

        // The accepted layout becomes the one new charts start from.
        UpdateDefaultLayout(Layout);
        return true;
    }

    /// <summary>
    /// Обновляет и переподключает подписки на данные открытого интереса. 
    /// Отменяет подписки на неиспользуемые и устанавливает новые, которые еще не были найдены в списке активных подписок.
    /// </summary>
    public void UpdateOISubscribes()
    {
        // The snapshot holds the symbol and interval pairs subscribed by the previous call and is
        // compared with the new set below.
        var current = _openInterestSnapshot;
        var newKeys = new Dictionary<Symbol, List<KlineIntervalType>>();

        foreach (var plot in Layout.Plots)
        foreach (var ind in plot.CustomIndicators)
        {
            if (ind.Settings is null)
                continue;

            // Each indicator lists the symbol and interval pairs it needs for the current symbol
            // and timeframe, and pairs repeated across indicators are merged.
            foreach (var (key, value) in ind.Settings.GetOISubscribes(Symbol, TimeFrame))
            {
                // The first time a symbol appears its list is created with the interval already in
                // it, so the Contains check that follows skips adding it twice.
                if (!newKeys.TryGetValue(key, out var values))
                {
                    values = new List<KlineIntervalType> { value };
                    newKeys.Add(key, values);
                }

                if (!values.Contains(value))
                    values.Add(value);
            }
        }

        // Unsubscribing compares old against new: with old {A: 1m, 5m} and new {A: 5m, B: 1m}, A
        // at 1m is dropped here, B at 1m is added in the next loop, and A at 5m is left alone.
        foreach (var entry in current)
        {
            if (!newKeys.TryGetValue(entry.Key, out var newValues))
            {
                foreach (var value in entry.Value)
                    ProgramCore.OpenInterestManager.UnsubscribeAsync(this, entry.Key, value);

                continue;
            }

            foreach (var value in entry.Value.Where(value => !newValues.Contains(value)))
            {
                ProgramCore.OpenInterestManager.UnsubscribeAsync(this, entry.Key, value);
            }
        }

        foreach (var entry in newKeys)
        {
            if (!current.TryGetValue(entry.Key, out var curValues))
            {
                foreach (var value in entry.Value)
                    ProgramCore.OpenInterestManager.SubscribeAsync(this, entry.Key, value);

                continue;
            }

            foreach (var value in entry.Value.Where(value => !curValues.Contains(value)))
            {
                ProgramCore.OpenInterestManager.SubscribeAsync(this, entry.Key, value);
            }
        }

        // The new map becomes the snapshot for the next comparison, and the flag marks that a
        // reconnect is due.
        _openInterestSnapshot = newKeys;
        OIReconnectPending = true;
    }

    /// <summary>
    /// Пишет вновь принятый пользователем макет графика в общий конфиг
    /// <c>DefaultLayout</c>, чтобы новые окна графика наследовали его.
    /// </summary>
    /// <remarks>
    /// Для окна группы индикаторы вкладок группы берутся из текущего <c>DefaultLayout</c>.
    /// </remarks>
    /// <param name="layout">Макет, который только что принял конвейер UI.</param>
    private void UpdateDefaultLayout(ChartLayout layout)
    {
        // An ordinary chart writes a full clone as the new default, so later edits here do not
        // reach the config.
        if (!IsGroup)
        {
            ProgramCore.ConfigManager.Chart.DefaultLayout = layout.Clone();
            return;
        }

        // A chart in a group writes its own layout without the group's tab indicators and keeps
        // the tab indicators already held by the default.
        var defaultLayout = layout.WithoutTabGroupIndicators();
        defaultLayout.AddTabGroupIndicators(ProgramCore.ConfigManager.Chart.DefaultLayout.GetTabGroupIndicators());
        ProgramCore.ConfigManager.Chart.DefaultLayout = defaultLayout;
    }
    
    /// <summary>
    /// Принимает макет из Bus-синхронизации: индикаторы вкладок группы сохраняются из текущего макета,
    /// а у окна запрашивается ключевой кадр.
    /// </summary>
    private void ApplyLayout(ChartLayout layout)
    {
        // The incoming tab-group indicators are dropped and replaced by this chart's own, taken
        // from a pending layout if one is waiting or else from Layout, so a bus sync never
        // overwrites them.
        var tabLayout = layout.WithoutTabGroupIndicators();
        tabLayout.AddTabGroupIndicators((Volatile.Read(ref _pendingSyncedLayout) ?? Layout).GetTabGroupIndicators());
        tabLayout.NormalizeHeights();
        // The volatile write publishes the layout for ApplySyncedLayout, which takes it later and
        // applies it; a newer layout arriving first simply replaces it.
        Volatile.Write(ref _pendingSyncedLayout, tabLayout);
        
        // The owner window, if any, is flagged for a key frame, and the layout waits in
        // _pendingSyncedLayout until ApplySyncedLayout takes it.
        OwnerWindow?.NeedKeyFrame = true;
    }

    /// <summary>
    /// Сбрасывает выбор бирж в настройках индикаторов открытого интереса макета;
    /// если такой индикатор один, переводит его в единицы монет.
    /// </summary>
    private void EnsureOiSymbols()
    {
        // This list holds every open-interest settings object in the layout, across all plots, not
        // only the first one.
        var firstOiSettings = Layout.Plots
            .SelectMany(static plot => plot.CustomIndicators)
            .Select(static indicator => indicator.Settings)
            .OfType<OpenInterestSettings>()
            .ToList();

        // Nothing changes when there is no open-interest indicator or when any of them has
        // SeparateExchanges set.
        if (firstOiSettings.Count is 0 || firstOiSettings.Exists(static settings => settings.SeparateExchanges))
            return;

        // Every one of the indicators found has its exchange choice reset.
        foreach (var settings in firstOiSettings)
        {
            settings.ResetExchanges();
        }

        // With exactly one open-interest indicator it is also switched to coin units and set to
        // take each exchange's measure.
        if (firstOiSettings.Count is 1 )
        {
            firstOiSettings[0].MeasureUnit = Measure.Coin;
            firstOiSettings[0].TakesExchangeMeasure = true;
        }
    }
}
