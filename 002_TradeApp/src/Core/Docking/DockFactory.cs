/*
 * Builds and manages the terminal's docking layout on top of the Dock library's Factory. Each
 * window holds a root dock containing a TabDocumentDock strip of tabs; each tab
 * (TabDocumentViewModel, or TabGroupViewModel for symbol groups) holds document docks with
 * WindowDocument panels. Focus and removal overrides keep two per-window dictionaries up to date:
 * the active tab and the active document. AddWindow and RemoveWindow add and drop their keys. The
 * same overrides toggle the empty-tab adorner and lock a lone tab against closing or floating. Tab
 * groups are rebuilt from TabGroupConfig connection records into proportional DOM and chart
 * splits. The whole layout is written to the layout database in one transaction that deletes and
 * re-adds every row, and is later read back into new windows.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Avalonia.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using TradeApp.Controls.Docking;
using TradeApp.Core.Configuration;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.DB;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Configuration.Layout;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.ViewModels.Tables.TradingTables;
using TradeApp.Windows;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.MainWindow.Commands;
using Braroro.Enums;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Core.Docking;

internal sealed class DockFactory : Factory, IDisposable
{
    /// <summary>
    /// Taken by both SaveToDB and SaveDomConfigToDB, so two writes to the layout database never
    /// overlap.
    /// </summary>
    private readonly Lock _saveLock = new();
    /// <summary>
    /// Set by SaveToDB before it takes the lock and cleared in its finally block. A SaveToDB call
    /// that finds it set returns at once, or throws when throwOnError is true, instead of waiting.
    /// </summary>
    private bool _saveInProgress;
    /// <summary>
    /// The WindowDocument most recently made active through AssignActiveWindowDocument, across all
    /// windows. AssignActiveTabDocument uses it to bring a tab's document back when that tab is
    /// focused again. It is cleared when that document is removed or unregistered with removeAll.
    /// </summary>
    private WindowDocument? _focusedWindow;
    /// <summary>
    /// True only while CloseAllDockables runs the base close. CloseDockable reads it to skip its
    /// own confirmation, so closing everything asks once rather than once per tab.
    /// </summary>
    private bool _closingEvent;

    /// <summary>
    /// Словарь хранит коллекцию панелей для отображения.
    /// </summary>
    public override IDictionary<IDockable, IDockableControl> VisibleDockableControls { get; } =
        new ConcurrentDictionary<IDockable, IDockableControl>();

    /// <summary>
    /// Главное рабочее пространство.
    /// </summary>
    internal IRootDock? MainLayout { get; private set; }

    /// <summary>
    /// Словарь хранит активную вкладку для каждого окна.
    /// </summary>
    internal AvaloniaDictionary<IDockWindow, TabDocumentViewModel?> TabActiveDocuments { get; } = [];

    /// <summary>
    /// Словарь хранит активные панели для каждого окна.
    /// </summary>
    internal AvaloniaDictionary<IDockWindow, WindowDocument?> ActiveDocuments { get; } = [];

    /// <summary>
    /// Включить подтверждение закрытия вкладки.
    /// </summary>
    internal bool ClosingConfirmation { get; set; } = true;

    /// <summary>
    /// Конструктор по умолчанию.
    /// </summary>
    public DockFactory()
    {
        // The root must exist before any window can be attached through AddWindow. The handler
        // keeps each document dock's IsActive in step with ActiveDocuments.
        CreateMainLayout();
        ActiveDocuments.CollectionChanged += OnActiveDocumentsChanged;
    }

    /// <summary>
    /// Найти первый активный элемент.
    /// </summary>
    /// <typeparam name="T">Искомый тип элемента.</typeparam>
    /// <param name="dockable">Первый дочерний доковый элемент.</param>
    /// <returns>Результат поиска или null.</returns>
    public static T? FindActiveDockable<T>(IDockable dockable)
    {
        // Follows the ActiveDockable chain downward. The dockable itself is returned if it is a T;
        // otherwise the search continues in a dock's active child; any other dockable ends it with
        // default. Example: asking for DocumentDock from a tab whose active child is a
        // DocumentDock returns that dock on the second step. The T case is tested first, so a dock
        // that is itself a T stops the search.
        return dockable switch
        {
            T model => model,
            IDock dock => FindActiveDockable<T>(dock.ActiveDockable!),
            _ => default
        };
    }

    /// <summary>
    /// Найти первый видимый элемент.
    /// </summary>
    /// <typeparam name="T">Искомый тип элемента.</typeparam>
    /// <param name="dockBase">Первый дочерний доковый элемент.</param>
    /// <returns>Результат поиска или null.</returns>
    public static T? FindVisibleDockable<T>(IDock dockBase)
    {
        // A dock with a null or empty child list yields default straight away.
        if (dockBase.VisibleDockables == null || dockBase.VisibleDockables.Count <= 0)
            return default;

        T? result = default;

        // Depth-first, in VisibleDockables order; the first match found anywhere in a child's
        // subtree wins over later siblings.
        foreach (IDockable? item in dockBase.VisibleDockables)
        {
            // Only DockBase children are searched further; an IDock that is not a DockBase is
            // passed over.
            if (item is T innerModel)
                result = innerModel;
            else if (item is DockBase innerDock)
                result = FindVisibleDockable<T>(innerDock);

            // A subtree with no match leaves result at default, so the loop moves on to the next
            // sibling.
            if (result != null)
                return result;
        }

        return default;
    }

    /// <summary>
    /// Найти родительский объект.
    /// </summary>
    /// <typeparam name="T">Искомый тип родителя.</typeparam>
    /// <param name="dockable">Первый дочерний доковый элемент.</param>
    /// <returns>Результат поиска или null.</returns>
    public static T? FindOwner<T>(IDockable? dockable)
    {
        if (dockable is null)
            return default;

        // The dockable itself counts as a candidate; otherwise the Owner chain is climbed until a
        // T is found or the chain ends with null.
        return dockable is T owner ? owner : FindOwner<T>(dockable.Owner);
    }

    /// <summary>
    /// Создать макет.
    /// </summary>
    /// <returns>Главное рабочее пространство</returns>
    public override IRootDock CreateLayout()
    {
        // A window's root is collapsable, unlike MainLayout, which CreateMainLayout makes
        // non-collapsable.
        IRootDock layout = CreateRootDock();
        layout.Factory = this;
        layout.IsCollapsable = true;

        return layout;
    }

    /// <summary>
    /// Инициализировать доковый элемент.
    /// </summary>
    /// <param name="layout">Доковый элемент.</param>
    public override void InitLayout(IDockable layout)
    {
        // Replaced on every InitLayout call. The single key matches the Id that CreateWindow gives
        // every window, so the library hosts each window in a new MainWindow.
        HostWindowLocator = new Dictionary<string, Func<IHostWindow?>>(StringComparer.Ordinal)
        {
            { nameof(IDockWindow), static () => new MainWindow() }
        };

        base.InitLayout(layout);
    }

    /// <summary>
    /// Свернуть док панель.
    /// </summary>
    /// <param name="dock">Док панель.</param>
    public override void CollapseDock(IDock? dock)
    {
        // Only document docks get the extra bookkeeping; any other dock goes straight to the base
        // collapse and the cleanup after it.
        IDocumentDock? documentDock = dock as IDocumentDock;

        if (documentDock is not null)
        {
            TabDocumentDock? tabDocumentDock = FindOwner<TabDocumentDock>(documentDock);

            // A document dock that is not inside a tab strip returns here, without the base
            // collapse being called.
            if (tabDocumentDock is null)
                return;

            TabDocumentViewModel? tabDocument = FindOwner<TabDocumentViewModel>(documentDock);
            // Counts visible document docks that belong to the same tab strip and to the same tab
            // as the collapsing dock.
            int docDockCount = 0;

            foreach (IDockable? dockable in VisibleDockableControls.Keys)
                if (dockable is IDocumentDock iterationDocumentDock)
                {
                    TabDocumentDock? iterationTabDocumentDock = FindOwner<TabDocumentDock>(iterationDocumentDock);

                    if (tabDocumentDock.Equals(iterationTabDocumentDock)
                        && Equals(tabDocument, FindOwner<TabDocumentViewModel>(iterationDocumentDock)))
                        docDockCount++;
                }

            // When this is the tab's only document dock and it holds nothing, the tab shows the
            // empty adorner. The window's active document is cleared, with removeAll, so
            // _focusedWindow is forgotten too if it was that document.
            if (docDockCount == 1 && dock!.VisibleDockables is { Count: 0 })
            {
                GetMainControl(dock)?.AddEmptyDocumentAdorner();
                UnregisterWindow(FindWindow(dock), removeAll: true);
            }
        }

        // The owning tab is looked up before the base collapse, while the dock's owner chain is
        // still as it was.
        TabDocumentViewModel? root = FindOwner<TabDocumentViewModel>(dock);

        base.CollapseDock(dock);

        if (root?.VisibleDockables != null)
        {
            IList<IDockable> dockables = root.VisibleDockables;

            // Collects empty document docks that sit directly under the tab.
            List<IDockable> docks = dockables.OfType<IDocumentDock>()
                .Where(item => item.VisibleDockables is null || item.VisibleDockables.Count == 0)
                .Cast<IDockable>()
                .ToList();

            // They are removed only if something else stays. Example: children [empty, chartDock]
            // gives 2 > 1, so the empty dock goes; children [empty] gives 1 > 1, false, so it
            // stays and the tab keeps a child.
            if (dockables.Count > docks.Count)
                foreach (IDockable item in docks)
                    dockables.Remove(item);
        }

        // If the collapse left the strip's active tab with no children, a fresh empty document
        // dock is added so the tab can still take documents.
        if (documentDock != null)
            AddEmptyDocDockToActiveTab(documentDock);
    }

    /// <summary>
    /// Обработать удаленный доковый элемент.
    /// </summary>
    /// <param name="dockable">Удаленный доковый элемент.</param>
    public override void OnDockableRemoved(IDockable? dockable)
    {
        // Handles two cases: a tab removed from a tab strip, or a document removed from a document
        // dock.
        if (dockable?.Owner is TabDocumentDock)
        {
            if (dockable is IDock { VisibleDockables: not null } dock)
            {
                // For a removed tab, only the documents of its first visible document dock are
                // checked.
                DocumentDock? innerDocumentDock = FindVisibleDockable<DocumentDock>(dock);

                if (innerDocumentDock?.VisibleDockables != null)
                {
                    IDockWindow? window = FindWindow(dockable.Owner);

                    if (window != null)
                        foreach (IDockable? item in innerDocumentDock.VisibleDockables)
                        {
                            // If one of them is the window's active document, the entry is cleared
                            // with removeAll, which also drops _focusedWindow when it points
                            // there.
                            if (ActiveDocuments.TryGetValue(window, out WindowDocument? activeWindowDocument)
                                && item == activeWindowDocument)
                                UnregisterWindow(window, true);

                            // _focusedWindow is cleared on its own as well, so
                            // AssignActiveTabDocument can never bring back a document from a
                            // removed tab.
                            if (item == _focusedWindow)
                                _focusedWindow = null;
                        }
                }
            }

            // Once the strip has a single tab left, that tab is locked against closing and
            // floating, the same rule OnDockableAdded applies.
            if (dockable.Owner is TabDocumentDock { VisibleDockables.Count: 1 } owner)
            {
                IDockable ownerDockable = owner.VisibleDockables[0];
                ownerDockable.CanClose = false;
                ownerDockable.CanFloat = false;
            }
        }

        else if (dockable?.Owner is DocumentDock documentDock)
        {
            // For a document taken out of a document dock, the window's active entry is cleared
            // only if it was that very document.
            IDockWindow? wnd = FindWindow(documentDock);

            if (wnd != null && ActiveDocuments.TryGetValue(wnd, out WindowDocument? activeWindowDocument)
                && dockable == activeWindowDocument)
                UnregisterWindow(wnd, true);
        }

        base.OnDockableRemoved(dockable);
    }

    /// <summary>
    /// Закрыть все документы.
    /// </summary>
    /// <param name="dockable">Первый дочерний элемент.</param>
    public override async void CloseAllDockables(IDockable dockable)
    {
        // An async void override, so callers do not wait for the dialog. The question is asked
        // once, and only when ClosingConfirmation is on.
        if (ClosingConfirmation)
        {
            MainWindow? window = ProgramCore.DockingManager.ActiveWindow?.MainWindow;

            MessageBox messageBox = new(
                ProgramCore.Localizer["CloseTabsNotification"],
                ProgramCore.Localizer["Closing"],
                MessageBox.ButtonsType.YesNo,
                MessageBox.ConfirmationType.Message);

            // With no active main window the dialog is skipped and the tabs close without asking.
            // Answering No returns before anything is closed.
            if (window is not null
                && !await messageBox.ShowDialog<bool>(window).ConfigureAwait(true))
                return;
        }

        // While the flag is set, CloseDockable skips its dialog. It reads the flag before its
        // first await, so calls made synchronously inside the base close see it.
        _closingEvent = true;
        base.CloseAllDockables(dockable);
        _closingEvent = false;
    }

    /// <summary>
    /// Закрыть док панель.
    /// </summary>
    /// <param name="dockable">Первый дочерний элемент.</param>
    public override async void CloseDockable(IDockable dockable)
    {
        // Governed by the general TabClosingConfirmation setting, not by ClosingConfirmation.
        if (ProgramCore.ConfigManager.General.TabClosingConfirmation)
        {
            MainWindow? window = ProgramCore.DockingManager.ActiveWindow?.MainWindow;

            MessageBox messageBox = new(
                ProgramCore.Localizer["CloseTabNotification"],
                ProgramCore.Localizer["Closing"],
                MessageBox.ButtonsType.YesNo,
                MessageBox.ConfirmationType.Message);

            // The dialog is shown only when there is an active window and no close-all is running;
            // in every other case the dockable closes directly.
            if (window is not null
                && !_closingEvent
                && !await messageBox.ShowDialog<bool>(window).ConfigureAwait(true))
                return;
        }

        // Disposes the dockable (and a tab's contents) before the base close; a tab with CanClose
        // false is left open.
        CloseAndDisposeDockable(dockable);
    }

    /// <summary>
    /// Обработать добавленный доковый элемент.
    /// </summary>
    /// <param name="addDockable">Добавленный доковый элемент.</param>
    public override void OnDockableAdded(IDockable? addDockable)
    {
        // Posted to the UI thread, so the owner and child counts read here are those in place when
        // the posted action runs. The base handler is also deferred.
        Dispatcher.UIThread.Post(() =>
        {
            if (addDockable?.Owner is TabDocumentDock { VisibleDockables: not null } owner)
            {
                // A lone tab is locked. When a second tab arrives, both the newcomer and the first
                // tab, which was locked while alone, are unlocked. Example: strip [A] with A
                // locked; B is added, the count is 2, and A and B both become closable and
                // floatable.
                if (owner.VisibleDockables.Count == 1)
                {
                    addDockable.CanClose = false;
                    addDockable.CanFloat = false;
                }
                else if (owner.VisibleDockables.Count > 1)
                {
                    addDockable.CanClose = true;
                    addDockable.CanFloat = true;
                    owner.VisibleDockables[0].CanClose = true;
                    owner.VisibleDockables[0].CanFloat = true;
                }
            }

            // A document landing in a document dock removes that window's empty-tab adorner.
            if (addDockable?.Owner is DocumentDock) GetMainControl(addDockable.Owner)?.RemoveEmptyDocumentAdorner();

            // A dock added directly to a tab group applies the same lone-or-many rule to its own
            // first child.
            if (addDockable?.Owner is TabGroupViewModel
                && addDockable is DockBase { VisibleDockables: not null } dockable)
            {
                if (dockable.VisibleDockables.Count == 1)
                {
                    dockable.VisibleDockables[0].CanClose = false;
                    dockable.VisibleDockables[0].CanFloat = false;
                }
                else if (dockable.VisibleDockables.Any())
                {
                    dockable.VisibleDockables[0].CanClose = true;
                    dockable.VisibleDockables[0].CanFloat = true;
                }
            }

            base.OnDockableAdded(addDockable);
        });
    }

    /// <summary>
    /// Создать экземпляр DocumentDock
    /// </summary>
    /// <returns>Модель <see cref="Dock.Model.ReactiveUI.Controls.DocumentDock"/></returns>
    public override IDocumentDock CreateDocumentDock() => new DocumentDock();

    /// <summary>
    /// Создать экземпляр TabDocumentDock
    /// </summary>
    /// <returns>Модель <see cref="TabDocumentDock"/></returns>
    public ITabDocumentDock CreateTabDocumentDock()
    {
        // Each strip gets its own command bound to that strip, so "+" adds a tab to the strip it
        // was pressed in.
        TabDocumentDock dock = new();
        // The tab strip's "+" (CanCreateDocument) runs CreateDocument: a new tab.
        dock.CreateDocument = ReactiveUI.ReactiveCommand.Create(() => { AddNewTab(dock); });
        return dock;
    }

    /// <summary>
    /// Создать окно с документом.
    /// </summary>
    /// <returns>Модель <see cref="IDockWindow"/></returns>
    public override IDockWindow CreateDockWindow() => new MainWindowViewModel { Title = string.Empty, TitleHeight = 20 };

    /// <summary>
    /// Переместить док панель.
    /// </summary>
    /// <param name="sourceDock">Панель источника.</param>
    /// <param name="targetDock">Панель назначения.</param>
    /// <param name="sourceDockable">Перемещаемая док панель.</param>
    /// <param name="targetDockable">Целевая док панель.</param>
    public override void MoveDockable(
        IDock sourceDock,
        IDock targetDock,
        IDockable sourceDockable,
        IDockable targetDockable)
    {
        // The source tab is captured before the move, and only when a document is being moved.
        // This lets an emptied tab be refilled afterwards.
        TabDocumentViewModel? sourceDocumentRoot = null;

        if (sourceDockable is WindowDocument)
        {
            sourceDocumentRoot = FindOwner<TabDocumentViewModel>(sourceDock);
        }

        // Runs the base move first; the flag updates below read the target's child count after the
        // move.
        base.MoveDockable(sourceDock, targetDock, sourceDockable, targetDockable);

        // The same lone-or-many rule as OnDockableAdded, but run at once rather than posted.
        if (targetDock is TabDocumentDock { VisibleDockables: not null } tabDocumentDock)
        {
            if (tabDocumentDock.VisibleDockables.Count == 1)
            {
                sourceDockable.CanClose = false;
                sourceDockable.CanFloat = false;
            }
            else if (tabDocumentDock.VisibleDockables.Count > 1)
            {
                sourceDockable.CanClose = true;
                sourceDockable.CanFloat = true;
                tabDocumentDock.VisibleDockables[0].CanClose = true;
                tabDocumentDock.VisibleDockables[0].CanFloat = true;
            }
        }

        if (targetDock is DocumentDock) GetMainControl(targetDock)?.RemoveEmptyDocumentAdorner();

        // Puts an empty document dock back only if the move left the source tab with no children;
        // a null root does nothing.
        AddEmptyDocDock(sourceDocumentRoot);
    }

    /// <summary>
    /// Разделить доковый элемент на созданную и новую панель.
    /// </summary>
    /// <param name="dock">Родительская док панель.</param>
    /// <param name="dockable">Перемещаемая док панель.</param>
    /// <param name="operation">Параметр доковой операции.</param>
    public override void SplitToDock(IDock dock, IDockable dockable, DockOperation operation)
    {
        base.SplitToDock(dock, dockable, operation);

        // After a document dock is split out, its first document takes focus, so the focus
        // bookkeeping follows the moved panel.
        if (dockable is DocumentDock documentDock) SetFocusedDockable(documentDock, documentDock.VisibleDockables?.First());
    }

    /// <summary>
    /// Обработать изменения фокуса.
    /// </summary>
    /// <param name="dockable">Сфокусированный доковый элемент.</param>
    public override void OnFocusedDockableChanged(IDockable dockable)
    {
        switch (dockable)
        {
            case WindowDocument windowDocument:
                // A focused document becomes its window's active document and the new
                // _focusedWindow.
                AssignActiveWindowDocument(windowDocument);
                break;
            case TabDocumentViewModel tabDocument:
                IDockWindow? window = FindWindow(tabDocument);
                // The window must already be a key in TabActiveDocuments, which AddWindow
                // provides.
                TabDocumentViewModel? activeTabDocument = window is null ? null : TabActiveDocuments[window];

                // A newly focused tab is recorded and its adorner updated. Focusing the already
                // active tab only clears the window's active document.
                if (activeTabDocument is null || !ReferenceEquals(activeTabDocument, tabDocument))
                {
                    AssignActiveTabDocument(tabDocument);
                    // Read again after the assignment, which may have skipped the update if the
                    // tab has no window.
                    activeTabDocument = window is null ? null : TabActiveDocuments[window];

                    MainDockControl? dockControl = GetMainControl(activeTabDocument);

                    // The empty adorner shows when the tab holds no document and is not a tab
                    // group; group tabs never show it.
                    if (dockControl is { })
                        if (FindVisibleDockable<WindowDocument>(tabDocument) is null
                            && tabDocument is not TabGroupViewModel)
                            dockControl.AddEmptyDocumentAdorner();
                        else
                            dockControl.RemoveEmptyDocumentAdorner();
                }
                else
                {
                    // Without removeAll, _focusedWindow survives, so a later
                    // AssignActiveTabDocument can restore it.
                    UnregisterWindow(window);
                }

                break;
        }

        base.OnFocusedDockableChanged(dockable);
    }

    /// <summary>
    /// Добавить плавающее окно.
    /// </summary>
    /// <param name="rootDock">Корневая док панель.</param>
    /// <param name="window">Плавающее окно.</param>
    public override void AddWindow(IRootDock rootDock, IDockWindow window)
    {
        // Every window gets a null entry in both dictionaries, so later reads by the indexer find
        // the key. Adding the same window twice makes Add throw.
        base.AddWindow(rootDock, window);
        TabActiveDocuments.Add(window, null);
        ActiveDocuments.Add(window, null);
    }

    /// <summary>
    /// Удалить плавающее окно.
    /// </summary>
    /// <param name="window">Плавающее окно.</param>
    public override void RemoveWindow(IDockWindow window)
    {
        // If the closing window hosts the desktop lifetime's MainWindow, another host window takes
        // that role. If no other host is a Window, MainWindow is left unchanged.
        IClassicDesktopStyleApplicationLifetime? lifetime =
            Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

        if (Equals(lifetime?.MainWindow, window.Host))
        {
            if (HostWindows.FirstOrDefault(item => item != lifetime!.MainWindow) is Window window1)
                lifetime!.MainWindow = window1;
        }

        if (window.Host is MainWindow { } mainWindow) mainWindow.IsClosingByDocking = true;

        // The window's documents are disposed while its layout can still be reached, before the
        // base removal.
        DisposeWindowDockables(window);
        base.RemoveWindow(window);
        // Its view model lets go of the trading system's and managers' events (MainWindowViewModel.Dispose).
        (window as MainWindowViewModel)?.Dispose();
        // The dictionary entries go last; the discards ignore whether a key was present.
        _ = TabActiveDocuments.Remove(window);
        _ = ActiveDocuments.Remove(window);
    }

    /// <summary>
    /// Создать плавающее окно с док панелью.
    /// </summary>
    /// <param name="dock">Родительская панель.</param>
    /// <param name="dockable">Перемещаемая док панель.</param>
    /// <param name="x">Координата X.</param>
    /// <param name="y">Координата Y.</param>
    /// <param name="width">Ширина.</param>
    /// <param name="height">Высота.</param>
    public override void SplitToWindow(IDock dock, IDockable dockable, double x, double y, double width, double height)
    {
        // Takes the dragged dockable out of its current dock before it is placed in the new
        // window.
        this.RemoveDockable(dockable, true);

        // A window of the program's own (its tab dock carries the menu and header), whose new tab
        // gives way to the dragged one.
        IDockWindow window = CreateWindow(false);
        // CreateWindow always makes the layout's active dockable a tab strip with one new tab. The
        // cast relies on that, and the tab is cleared so the dragged dockable is the only one.
        ITabDocumentDock tabs = (ITabDocumentDock)window.Layout!.ActiveDockable!;
        tabs.VisibleDockables!.Clear();
        this.AddDockable(tabs, dockable);

        // As the lone tab of its new window, it is locked against closing and floating.
        dockable.CanClose = false;
        dockable.CanFloat = false;

        // Registered before it is shown, so both dictionaries hold the window when focus handlers
        // run. The drag geometry replaces the NaN values CreateWindow set.
        AddWindow(MainLayout!, window);
        window.X = x;
        window.Y = y;
        window.Width = width;
        window.Height = height;
        window.Present(false);
        this.SetActiveDockable(dockable);
        // The window's active tab is recorded, as for the start window.
        OnFocusedDockableChanged(dockable);
    }

    /// <summary>
    /// The docking library's drag out of the window takes this overload: the same window.
    /// </summary>
    public override void SplitToWindow(IDock dock, IDockable dockable, double x, double y, double width, double height,
        DockWindowOptions? options)
        => SplitToWindow(dock, dockable, x, y, width, height);

    /// <summary>
    /// Создать окно.
    /// </summary>
    /// <returns>Окно терминала.</returns>
    public IDockWindow CreateWindow(bool isMain = true)
    {
        // Each call builds and initialises its own root, which also resets HostWindowLocator
        // through InitLayout.
        IRootDock? layout = CreateLayout();
        InitLayout(layout);

        IDockWindow? wnd = CreateDockWindow();

        // IsMain defaults to true; SplitToWindow passes false for windows dragged out.
        if (wnd is MainWindowViewModel window)
            window.IsMain = isMain;

        // The Id matches the HostWindowLocator key. Size and position stay NaN until the caller,
        // such as LoadWorkspaceFromDB or SplitToWindow, sets them.
        wnd.Id = nameof(IDockWindow);
        wnd.Width = double.NaN;
        wnd.Height = double.NaN;
        wnd.X = double.NaN;
        wnd.Y = double.NaN;
        wnd.Layout = layout;
        layout.Window = wnd;

        // CanCreateDocument shows the strip's "+", which runs the AddNewTab command set in
        // CreateTabDocumentDock.
        ITabDocumentDock? panel = CreateTabDocumentDock();
        panel.IsCollapsable = true;
        panel.CanCreateDocument = true;

        // Every new window starts with exactly one tab.
        AddNewTab(panel);

        layout.ActiveDockable = panel;
        layout.DefaultDockable = panel;
        layout.VisibleDockables = CreateList<IDockable>(panel);

        return wnd;
    }

    /// <summary>
    /// Создать новую доковую панель.
    /// </summary>
    /// <param name="tabDocumentDock">Родительская доковая панель.</param>
    public TabDocumentViewModel? AddNewTab(ITabDocumentDock tabDocumentDock, int index = -1)
    {
        // Each tab gets its own empty, collapsable document dock, which cannot create documents
        // itself.
        DocumentDock documentDock = CreateSimpleDocumentDock();
        InitLayout(documentDock);

        // The title is made unique among the TabDocumentViewModel siblings in this strip, starting
        // from the localised tab word followed by " 1".
        string generatedTitle = UnsafeGenerateUniqueTitle<TabDocumentViewModel>(tabDocumentDock,
            ProgramCore.Localizer["TabTitle"] + " 1");

        TabDocumentViewModel tabDocumentItem = CreateTabDocument(generatedTitle, documentDock);

        // A non-negative index inserts the tab at that position, pushing the rest right; the
        // default -1 appends it.
        if (index >= 0)
            this.InsertDockable(tabDocumentDock, tabDocumentItem, index);
        else
            this.AddDockable(tabDocumentDock, tabDocumentItem);

        // The new tab becomes the strip's active and focused child. The result is never null
        // despite the nullable return type.
        this.SetActiveDockable(tabDocumentItem);
        this.SetFocusedDockable(tabDocumentDock, tabDocumentItem);

        return tabDocumentItem;
    }

    /// <summary>
    /// Создать новую групповую вкладку.
    /// </summary>
    /// <param name="window">Док окно.</param>
    public void AddNewTabGroup(IDockWindow window, string? groupName = null, bool replaceActiveTab = false)
    {
        // The window must be registered; its active tab may be null, and then the new group is
        // appended.
        TabDocumentViewModel? tabDocument = TabActiveDocuments[window];
        TabDocumentDock? tabDocumentDock = tabDocument?.Owner as TabDocumentDock;
        // When replacing, the group goes to the active tab's index, so the old tab moves one place
        // right before it is closed. Example: active tab at index 2 means the group is inserted at
        // 2 and the old tab, now at 3, is closed. A missing strip gives null, which becomes -1.
        int? index = replaceActiveTab ? tabDocumentDock?.VisibleDockables?.IndexOf(tabDocument!) : -1;

        // The active tab's owner must be a TabDocumentDock here.
        AddNewTabGroup(tabDocumentDock!, groupName, index ?? -1);

        if (replaceActiveTab && tabDocument != null)
        {
            // Forced closable because CloseAndDisposeDockable leaves any tab with CanClose false
            // open, and a tab that was alone in its strip is locked.
            tabDocument.CanClose = true;
            CloseAndDisposeDockable(tabDocument);
        }
    }

    /// <summary>
    /// Создать новую групповую вкладку.
    /// </summary>
    /// <param name="tabDocumentDock">Док панель.</param>
    public void AddNewTabGroup(ITabDocumentDock tabDocumentDock, string? groupName, int index)
    {
        // A fresh config supplies the defaults. A given name overrides its GroupName; without one,
        // the default name becomes the tab title.
        TabGroupConfig sourceSettings = new(null);

        if (groupName is not null)
            sourceSettings.GroupName = groupName;
        else if (groupName is null)
            groupName = sourceSettings.GroupName;

        // The group tab starts with no inner dock; UpdateTabGroup builds its contents.
        TabGroupViewModel tabDocumentItem = CreateTabGroupDocument(groupName!);

        if (index >= 0)
            this.InsertDockable(tabDocumentDock, tabDocumentItem, index);
        else
            this.AddDockable(tabDocumentDock, tabDocumentItem);

        this.SetActiveDockable(tabDocumentItem);
        this.SetFocusedDockable(tabDocumentDock, tabDocumentItem);

        // The settings are copied once the tab is placed and focused, and UpdateTabGroup builds
        // from tabDocumentItem.Settings.
        tabDocumentItem.Settings.CopyFrom(sourceSettings);
        // isNewTab lets the V2 builder open the group selector when nothing could be built.
        UpdateTabGroup(tabDocumentItem, true);
    }

    /// <summary>
    /// Обновить групповую вкладку.
    /// </summary>
    /// <param name="tabGroup">Групповая вкладка.</param>
    /// <param name="isNewTab">Создали новую вкладку.</param>
    public void UpdateTabGroup(TabGroupViewModel tabGroup, bool isNewTab = false)
    {
        // Without an active window nothing is rebuilt, and chart indicator layouts are not saved
        // either.
        MainWindowViewModel? window = ProgramCore.DockingManager.ActiveWindow;

        if (window is null)
            return;

        TabGroupConfig config = tabGroup.Settings;

        // Indicator layouts are stored before the rebuild closes and disposes every document in
        // the group.
        foreach (ChartViewModelNew chart in FindAllWindowDocuments(tabGroup).OfType<ChartViewModelNew>())
            chart.SaveTabGroupIndicators();

        // SeparateCharts selects V1: one row of all DOMs stacked against one row of all charts.
        // Otherwise V2 gives each symbol its own column, with its DOM and chart stacked.
        if (config.SeparateCharts)
        {
            UpdateTabGroupV1(window, tabGroup, config, isNewTab);
        }
        else
        {
            UpdateTabGroupV2(window, tabGroup, config, isNewTab);
        }
    }

    /// <summary>
    /// Разгруппировать групповую вкладку.
    /// </summary>
    /// <param name="tabGroup">Групповая вкладка.</param>
    public void UngroupTabGroup(TabGroupViewModel tabGroup)
    {
        if (ProgramCore.DockingManager.ActiveWindow is null)
            return;

        // The group's first DockBase in depth-first order, which is the content tree that will be
        // moved.
        DockBase? tabGroupDock = FindVisibleDockable<DockBase>(tabGroup);
        TabDocumentDock? tabDocumentDock = tabGroup.Owner as TabDocumentDock;
        // The plain tab is created at the group's index, so it takes the group's place in the
        // strip.
        int? index = tabDocumentDock?.VisibleDockables?.IndexOf(tabGroup);

        TabDocumentViewModel? newTab = AddNewTab(tabDocumentDock!, index ?? -1);

        // The content is moved out of the group before the group is disposed. DisposeDockable
        // recurses into children, so moving first keeps the panels alive.
        MoveDockable(tabGroup, newTab!, tabGroupDock!, null!);

        // Unlocked so CloseAndDisposeDockable does not skip it.
        tabGroup.CanClose = true;
        CloseAndDisposeDockable(tabGroup);

        GetMainControl(newTab)?.RemoveEmptyDocumentAdorner();
    }

    /// <summary>
    /// Создать документ.
    /// </summary>
    public WindowDocument? CreateWindowDocument<T>(IDockWindow window)
        where T : WindowDocument
    {
        // A free document is not added to a tab group: the method returns null when the window's
        // active document dock is inside one. With no active dock the check passes.
        if (FindOwner<TabDocumentViewModel>(GetActiveDock(window)) is TabGroupViewModel)
            return null;

        WindowDocument? dockDocument;

        // Matches the exact type of T. A subclass of a listed type falls through to default and
        // throws NotSupportedException.
        switch (typeof(T))
        {
            case var value when value == typeof(DomViewModel):
                // DOM, chart and trade tape panels take a fixed localised title; the table panels
                // get a title made unique across every open document of the same type.
                dockDocument = new DomViewModel
                {
                    Title = ProgramCore.Localizer["DOMButtonTitle"],
                    CanFloat = false,
                    HasOwnCloseButton = true
                };

                break;

            case var value when value == typeof(ChartViewModel):
                dockDocument = new ChartViewModel
                {
                    Title = ProgramCore.Localizer["ChartButtonTitle"],
                    CanFloat = false,
                    HasOwnCloseButton = true
                };

                break;

            case var value when value == typeof(WatchlistViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<WatchlistViewModel>(
                        ProgramCore.Localizer["QuotesButtonTitle"] + " 1");

                    dockDocument = new WatchlistViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(AlertsWindowViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<AlertsWindowViewModel>(
                        ProgramCore.Localizer["AlertsMenuCaption"] + " 1");

                    dockDocument = new AlertsWindowViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(NotificationsTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<NotificationsTableViewModel>(
                        ProgramCore.Localizer["NotificationsMenuCaption"] + " 1");

                    dockDocument = new NotificationsTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(FinResultsTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<FinResultsTableViewModel>(
                        ProgramCore.Localizer["FinResultsMenuCaption"] + " 1");

                    dockDocument = new FinResultsTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(AccountsTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<AccountsTableViewModel>(
                        ProgramCore.Localizer["AccountsMenuCaption"] + " 1");

                    dockDocument = new AccountsTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(PositionsTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<PositionsTableViewModel>(
                        ProgramCore.Localizer["PositionsMenuCaption"] + " 1");

                    dockDocument = new PositionsTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(DealsTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<DealsTableViewModel>(
                        ProgramCore.Localizer["DealsMenuCaption"] + " 1");

                    dockDocument = new DealsTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(OrdersTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<OrdersTableViewModel>(
                        ProgramCore.Localizer["OrdersMenuCaption"] + " 1");

                    dockDocument = new OrdersTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(EquityTableViewModel):
                {
                    string title = UnsafeGenerateUniqueTitle<EquityTableViewModel>(
                        ProgramCore.Localizer["EquityMenuCaption"] + " 1");

                    // The table is created with its constructor flag set to false.
                    dockDocument = new EquityTableViewModel(false)
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(ListingsTableViewModel):
                {
                    // The listings caption has no " 1" suffix, and a null caption becomes an empty
                    // string before the uniqueness check.
                    string title = UnsafeGenerateUniqueTitle<ListingsTableViewModel>(
                        (ProgramCore.Localizer["ListingsMenuCaption"] ?? string.Empty));

                    dockDocument = new ListingsTableViewModel
                    {
                        Title = title,
                        CanFloat = false,
                        HasOwnCloseButton = true
                    };

                    break;
                }

            case var value when value == typeof(TradeTapeViewModel):
                dockDocument = new TradeTapeViewModel
                {
                    Title = ProgramCore.Localizer["TradeTapeCaption"],
                    CanFloat = false,
                    HasOwnCloseButton = true
                };

                break;

            default:
                throw new NotSupportedException(
                    "Вжух. Этот вид докинга не учтен. Его НУЖНо добавить в условия");
        }

        // Placed in the window's active document dock, or in a fallback dock chosen by
        // SetOrCreateActiveDocument. If no target is found, the document is returned without being
        // placed.
        SetOrCreateActiveDocument(window, dockDocument);

        return dockDocument;
    }

    /// <summary>
    /// Создать чарт.
    /// </summary>
    /// <param name="window">Если нет панели динамического документа, то необходим док окно</param>
    public ChartViewModelNew CreateChartNew(IDockWindow window)
    {
        // Unlike CreateWindowDocument, no tab-group check is made here, so the chart goes wherever
        // SetOrCreateActiveDocument finds a dock.
        ChartViewModelNew dockDocument = new()
        {
            Title = ProgramCore.Localizer["ChartButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true
        };

        SetOrCreateActiveDocument(window, dockDocument);

        return dockDocument;
    }

    /// <summary>
    /// Создать список котировок.
    /// </summary>
    /// <param name="window">Если нет панели динамического документа, то необходим док окно</param>
    public WatchlistViewModel CreateWatchlist(IDockWindow window)
    {
        // Title made unique across all open watchlists in every workspace, starting from the
        // caption followed by " 1".
        string title = UnsafeGenerateUniqueTitle<WatchlistViewModel>(
            ProgramCore.Localizer["QuotesButtonTitle"] + " 1");

        WatchlistViewModel dockDocument = new()
        {
            Title = title,
            CanFloat = false,
            HasOwnCloseButton = true
        };

        SetOrCreateActiveDocument(window, dockDocument);

        return dockDocument;
    }

    /// <summary>
    /// Включить следующую вкладку по порядку.
    /// </summary>
    /// <param name="window">Док окно для переключения</param>
    public void NextTab(IDockWindow window)
    {
        // The strip is found through the window's active tab. A missing strip, a null active tab,
        // or a tab not found in the strip leaves the focus as it is.
        TabDocumentDock? tabDocumentDock = GetActiveTabDocumentDock(window);

        if (tabDocumentDock?.VisibleDockables is null)
            return;

        TabDocumentViewModel? tabDocument = TabActiveDocuments[window];

        if (tabDocument is null)
            return;

        int index = tabDocumentDock.VisibleDockables.IndexOf(tabDocument);

        if (index == -1)
            return;

        // Wraps to the first tab. Example: with three tabs and the active one at index 2, index 3
        // is out of range, so the next index is 0.
        int nextIndex = index + 1 >= tabDocumentDock.VisibleDockables.Count ? 0 : index + 1;

        // A strip entry that is not an IDock stops the switch.
        if (tabDocumentDock.VisibleDockables[nextIndex] is not IDock dockable)
            return;

        this.SetActiveDockable(dockable);
        // The current tab is passed as the dock for SetFocusedDockable.
        this.SetFocusedDockable(tabDocument, dockable);
    }

    /// <summary>
    /// Включить предыдущую вкладку по порядку.
    /// </summary>
    /// <param name="window">Док окно для переключения</param>
    public void PrevTab(IDockWindow window)
    {
        TabDocumentDock? tabDocumentDock = GetActiveTabDocumentDock(window);

        if (tabDocumentDock?.VisibleDockables is null)
            return;

        TabDocumentViewModel? tabDocument = TabActiveDocuments[window];

        if (tabDocument is null)
            return;

        int index = tabDocumentDock.VisibleDockables.IndexOf(tabDocument);

        if (index == -1)
            return;

        // Wraps to the last tab. Example: with three tabs and the active one at index 0, the
        // previous index is 2.
        int prevIndex = index - 1 < 0
            ? tabDocumentDock.VisibleDockables.Count - 1
            : index - 1;

        if (tabDocumentDock.VisibleDockables[prevIndex] is not IDock dockable)
            return;

        this.SetActiveDockable(dockable);
        this.SetFocusedDockable(tabDocument, dockable);
    }

    /// <summary>
    /// Найти док окно активного рабочего пространства.
    /// </summary>
    /// <param name="dockable">Доковый элемент.</param>
    /// <returns>Док окно.</returns>
    public IDockWindow? FindWindow(IDockable? dockable)
    {
        // FindRoot with an always-true predicate gives the top of the owner chain, and that root's
        // Window is returned. A dockable not attached under a window's root yields null.
        return dockable is null ? null : FindRoot(dockable, _ => true)?.Window;
    }

    /// <summary>
    /// Найти все документы для определенной рабочего пространства.
    /// </summary>
    /// <param name="specificWorkspace">Корневая док панель определенного рабочего пространства.</param>
    /// <returns>Список документов удовлетворяющее условию.</returns>
    public List<WindowDocument> FindAllWindowDocuments(IRootDock? specificWorkspace = null)
    {
        // Only root docks that are keys of VisibleDockableControls are visited. A null argument
        // takes every such workspace; otherwise only the matching root is used.
        List<WindowDocument> result = new List<WindowDocument>();

        foreach (var view in VisibleDockableControls)
        {
            if (view.Key is IRootDock rootDock)
            {
                if (specificWorkspace is null || rootDock == specificWorkspace)
                {
                    if (rootDock.VisibleDockables is not null)
                    {
                        TabDocumentDock? tabDoc =
                            rootDock.VisibleDockables.FirstOrDefault(x => x is TabDocumentDock) as TabDocumentDock;
                        // Searches every tab in the root's first tab strip, not just the active
                        // tab.
                        result.AddRange(FindAllWindowDocuments(tabDoc));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Получить все главные окна.
    /// </summary>
    public List<MainWindow> GetAllMainWindows()
    {
        // Only MainDockControl instances whose DataContext is a MainWindowViewModel contribute a
        // window; the capacity of 8 is just an initial size.
        List<MainWindow> list = new(8);

        foreach (IDockControl dockControl in DockControls)
        {
            MainWindowViewModel? winContext = (dockControl as MainDockControl)?.DataContext as MainWindowViewModel;

            if (winContext is not null)
                list.Add(winContext.MainWindow);
        }

        return list;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only unsubscribes the ActiveDocuments handler; windows and documents are not disposed
        // here.
        ActiveDocuments.CollectionChanged -= OnActiveDocumentsChanged;
    }

    internal static List<WindowDocument> FindAllWindowDocuments(IDock? dock)
    {
        List<WindowDocument> result = [];

        if (dock?.VisibleDockables is null)
            return result;

        // Iterates over a copy of the child list. Documents are collected depth-first, and only
        // IDocks with a non-null child list are searched further.
        foreach (IDockable? item in dock.VisibleDockables.ToArray())
            switch (item)
            {
                case WindowDocument windowDock:
                    result.Add(windowDock);
                    break;
                case IDock { VisibleDockables: not null } innerDock:
                    result.AddRange(FindAllWindowDocuments(innerDock));
                    break;
            }

        return result;
    }

    internal void SaveToDB(bool applyWal = false) => SaveToDB(applyWal, false);

    internal void SaveToDB(bool applyWal, bool throwOnError)
    {
        // With throwOnError, a save that finds another one running fails loudly instead of being
        // silently skipped.
        if (throwOnError && _saveInProgress)
            throw new InvalidOperationException("A settings save is already running.");

        if (_saveInProgress)
            return;

        // The flag is raised before the lock is entered, so a second SaveToDB arriving meanwhile
        // returns rather than queuing.
        ProgramCore.LogManager.Logging(AppNotification.LayoutSaving, "AppData");
        ProgramCore.TraceCryptoStartup("layout/save.begin", LayoutDBContext.DefaultFilePath);
        _saveInProgress = true;
        LayoutDBContext? context = null;
        IDbContextTransaction? transaction = null;
        using Lock.Scope saveScope = _saveLock.EnterScope();

        try
        {
            ProgramCore.TraceCryptoStartup("layout/save.context.begin");
            // The context is created with a null path; the trace above records it as
            // LayoutDBContext.DefaultFilePath.
            context = new LayoutDBContext(null);
            ProgramCore.TraceCryptoStartup("layout/save.context.end");
            // Everything below runs in one transaction, so a failure rolls back to the last saved
            // layout.
            transaction = context.Database.BeginTransaction();

            // The window, workspace, tab and docking tables are emptied first, so each save stores
            // a full snapshot rather than changes.
            context.WindowConfig.ExecuteDelete();
            context.Windows.ExecuteDelete();
            context.Workspaces.ExecuteDelete();
            context.Tabs.ExecuteDelete();
            context.Dockings.ExecuteDelete();

            // Each part adds its rows to the context; the single SaveChanges writes them all
            // before the commit.
            DOMUserConfig.SaveGlobalToDB(context);
            SaveWorkspaceToDB(context);
            SaveTablesToDB(context);
            PriceLevelsStorage.SaveToDB(context);
            TabGroupConfig.SaveDefaultToDB(context);
            VChartDrawingsStorage.SaveToDB(context);

            context.SaveChanges();
            transaction.Commit();

            // The WAL step runs only on request, after the commit, and reopens the connection if
            // it has been closed.
            if (applyWal)
            {
                if (context.Database.GetDbConnection().State != ConnectionState.Open)
                    context.Database.OpenConnection();

                WalAndSynchronousInterceptor.ApplyWALAndCleanup(context.Database.GetDbConnection());
            }

            ProgramCore.LogManager.Logging(AppNotification.LayoutSaved);
            ProgramCore.TraceCryptoStartup("layout/save.end");
        }
        catch (SqliteException exc) when (exc.ErrorCode == 13)
        {
            // This error code is reported as a full disk, logged and shown as a toast. It is
            // rethrown only when throwOnError is set.
            ProgramCore.LogManager.Logging(AppNotification.DiskIsFull, exc);
            ProgramCore.Notifier.PublishToast(AppNotification.DiskIsFull);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.Layout);
            if (throwOnError)
                throw;
        }
        catch (Exception exc)
        {
            // Any other failure is logged and rolled back the same way, and rethrown only when
            // throwOnError is set.
            ProgramCore.LogManager.Logging(AppNotification.DBSavingLayoutError, exc);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.Layout);
            if (throwOnError)
                throw;
        }
        finally
        {
            // The flag is cleared even after a failure, so later saves are not blocked. The
            // connection is closed before the context is disposed.
            _saveInProgress = false;
            transaction?.Dispose();

            if (context is not null && context.Database.GetDbConnection().State == ConnectionState.Open)
                context.Database.CloseConnection();

            context?.Dispose();
        }
    }

    internal void SaveDomConfigToDB(IEnumerable<DOMUserConfig> userConfigs) => SaveDomConfigToDB(userConfigs, false);

    /// <summary>
    /// Uses the same lock and error handling as SaveToDB, but does not check _saveInProgress and
    /// deletes nothing. It waits for a running save, and each config writes its own rows.
    /// </summary>
    internal void SaveDomConfigToDB(IEnumerable<DOMUserConfig> userConfigs, bool throwOnError)
    {
        LayoutDBContext? context = null;
        IDbContextTransaction? transaction = null;
        using Lock.Scope saveScope = _saveLock.EnterScope();

        try
        {
            context = new LayoutDBContext(null);
            transaction = context.Database.BeginTransaction();

            foreach (DOMUserConfig config in userConfigs)
                config.SaveToDB(context);

            context.SaveChanges();
            transaction.Commit();
        }
        catch (SqliteException exc) when (exc.ErrorCode == 13)
        {
            ProgramCore.LogManager.Logging(AppNotification.DiskIsFull, exc);
            ProgramCore.Notifier.PublishToast(AppNotification.DiskIsFull);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.Layout);
            if (throwOnError)
                throw;
        }
        catch (Exception exc)
        {
            ProgramCore.LogManager.Logging(AppNotification.DBSavingLayoutError, exc);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.Layout);
            if (throwOnError)
                throw;
        }
        finally
        {
            transaction?.Dispose();

            if (context is not null && context.Database.GetDbConnection().State == ConnectionState.Open)
                context.Database.CloseConnection();

            context?.Dispose();
        }
    }

    internal IDockWindow? LoadFromDB(string? filePath)
    {
        // Stays false if the database has no workspaces, and then null is returned and the open
        // windows are left as they are.
        bool hadWorkspaces = false;
        long totalStartedTicks = Stopwatch.GetTimestamp();
        long phaseStartedTicks = totalStartedTicks;

        ProgramCore.TraceCryptoStartup("layout/restore.begin");
        ProgramCore.TraceCryptoStartup("layout/context.begin", filePath ?? LayoutDBContext.DefaultFilePath);
        using LayoutDBContext context = new(filePath);
        // A null path opens the default layout database.
        ProgramCore.TraceCryptoStartup("layout/context.end", startedTicks: phaseStartedTicks);

        try
        {
            phaseStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup("layout/settings.begin");
            // Window configuration, global DOM settings and tab-group defaults are read before any
            // workspace is rebuilt.
            context.LoadWindowConfig();
            DOMUserConfig.LoadGlobalFromDB(context);
            TabGroupConfig.LoadDefaultFromDB(context);
            ProgramCore.TraceCryptoStartup("layout/settings.end", startedTicks: phaseStartedTicks);

            phaseStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup("layout/workspaces.begin");
            // Loading from the default database counts as multi-window and keeps the window that
            // was open before. Loading from an explicit file removes that window once the restored
            // ones are shown.
            hadWorkspaces = LoadWorkspaceFromDB(context, filePath is null);
            ProgramCore.TraceCryptoStartup("layout/workspaces.end", startedTicks: phaseStartedTicks);

            phaseStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup("layout/tables.begin");
            // Table settings load after the windows exist, because LoadTablesFromDB may reopen the
            // tables window.
            LoadTablesFromDB(context);
            ProgramCore.TraceCryptoStartup("layout/tables.end", startedTicks: phaseStartedTicks);

            phaseStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup("layout/levels-drawings.begin");
            PriceLevelsStorage.LoadFromDB(context);
            VChartDrawingsStorage.LoadFromDB(context);
            ProgramCore.TraceCryptoStartup("layout/levels-drawings.end", startedTicks: phaseStartedTicks);
        }
        finally
        {
            // The connection is closed even when a load step throws; the exception still
            // propagates and the context is disposed by its using declaration.
            context.Database.CloseConnection();
        }

        ProgramCore.TraceCryptoStartup("layout/restore.end", startedTicks: totalStartedTicks);

        // Returns the first window attached to MainLayout after a restore, or null when nothing
        // was restored.
        if (hadWorkspaces && MainLayout!.Windows is { Count: > 0 })
            return MainLayout!.Windows[0];

        return null;
    }

    internal void UpdateLocalization()
    {
        // The tab word in the three languages the localiser may produce; any of them in a tab
        // title is replaced by the current language's word.
        List<string> localizedValues = new()
        {
            "Вкладка",
            "Pestaña",
            "Tab"
        };

        // Joined into a regex alternation. Example: in ru-RU, "Tab 3" becomes "Вкладка 3", and in
        // es-LA it becomes "Pestaña 3".
        string toReplaceValues = string.Join('|', localizedValues);
        string toReplaceNewValue = string.Empty;

        // Russian and Ukrainian share one word; any language not listed falls back to English.
        toReplaceNewValue = ProgramCore.Localizer.Language switch
        {
            "ru-RU" => "Вкладка",
            "uk-UA" => "Вкладка",
            "es-LA" => "Pestaña",
            _ => "Tab"
        };

        // Only root docks that are keys of VisibleDockableControls are visited, and only the tabs
        // of their first tab strip.
        foreach (var view in VisibleDockableControls)
        {
            if (view.Key is IRootDock { VisibleDockables: not null } rootDock)
            {
                TabDocumentDock? tabDoc =
                    rootDock.VisibleDockables.FirstOrDefault(x =>
                        x is TabDocumentDock) as TabDocumentDock;

                if (tabDoc?.VisibleDockables is null)
                    continue;

                for (int i = 0; i < tabDoc.VisibleDockables.Count; i++)
                {
                    IDockable dockableIteration = tabDoc.VisibleDockables[i];

                    if (dockableIteration is not TabDocumentViewModel tabDocumentIteration)
                        continue;

                    // Every occurrence anywhere in the title is replaced, so a renamed tab
                    // containing one of the words changes as well.
                    dockableIteration.Title = Regex.Replace(
                        dockableIteration.Title,
                        toReplaceValues,
                        toReplaceNewValue);

                    if (tabDocumentIteration.VisibleDockables is null)
                        continue;

                    foreach (IDockable dockIteration in tabDocumentIteration.VisibleDockables)
                    {
                        if (tabDocumentIteration.VisibleDockables is null)
                            return;

                        foreach (IDockable innerDockable in tabDocumentIteration.VisibleDockables)
                            UpdateDockableTabTitle(innerDockable);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Получить активную док панель вкладки.
    /// </summary>
    /// <param name="window">Док окно.</param>
    /// <returns>Активный док вкладки.</returns>
    internal TabDocumentDock? GetActiveTabDocumentDock(IDockWindow window)
    {
        // Null when the window has no active tab or that tab is not owned by a TabDocumentDock;
        // the window must be registered.
        return TabActiveDocuments[window]?.Owner as TabDocumentDock;
    }

    /// <summary>
    /// Проверяет является ли вкладка активной.
    /// </summary>
    /// <param name="tabDocument">Вкладка.</param>
    /// <returns>Является ли она активной вкладкой.</returns>
    internal bool CheckActiveTabDocument(TabDocumentViewModel? tabDocument)
    {
        // True if the tab is active in any window. Passing null returns true whenever some window
        // has no active tab.
        return TabActiveDocuments.Values.Contains(tabDocument);
    }

    /// <summary>
    /// Получить активную доковую панель.
    /// </summary>
    /// <param name="window">Док окно.</param>
    /// <returns>Активный док.</returns>
    internal DocumentDock? GetActiveDock(IDockWindow window)
    {
        // The owner of the window's active document, if it is a DocumentDock; null when there is
        // no active document.
        return window is null ? null : ActiveDocuments[window]?.Owner as DocumentDock;
    }

    /// <summary>
    /// Клонировать вкладку.
    /// </summary>
    /// <param name="sourceTab">Клонируемая вкладка.</param>
    /// <param name="sourceOwnerTab">Владелец клонируемой вкладки.</param>
    internal void CloneTab(IDockable sourceTab, TabDocumentDock sourceOwnerTab)
    {
        // Deep-copies the tab by serialising it and reading it back with the layout's custom
        // namespace binder.
        string serializeData = new DockSerializer(typeof(ObservableCollection<>)).Serialize(sourceTab);

        IDockable? dockableData = new DockSerializer(
                typeof(ObservableCollection<>),
                new LayoutCustomNamespaceBinder())
            .Deserialize<IDockable>(serializeData);

        DocumentDock documentDockData = CreateSimpleDocumentDock();
        // The clone's document dock and tab get fresh Ids so they cannot collide with the source.
        documentDockData.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
        InitLayout(documentDockData);

        // Example: a source titled "Tab 2" gives "Tab 2 - " followed by the localised copy word.
        string newTitle = sourceTab.Title + " - " + ProgramCore.Localizer["CopyTitle"];

        TabDocumentViewModel newTab = CreateTabDocument(newTitle, documentDockData);
        newTab.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();

        this.AddDockable(newTab, documentDockData);

        // Inserted right after the source; if the source is not in the strip, -1 + 1 puts the
        // clone first.
        this.InsertDockable(
            sourceOwnerTab,
            newTab,
            (sourceOwnerTab.VisibleDockables?.IndexOf(sourceTab) ?? -1) + 1);

        // The placeholder children are dropped; only the first child of the deserialised copy is
        // kept.
        newTab.VisibleDockables!.Clear();

        IDockable? firstDockable = (dockableData as TabDocumentViewModel)?.VisibleDockables?[0];

        if (firstDockable is not null)
            newTab.VisibleDockables.Add(firstDockable);

        newTab.Owner = sourceOwnerTab;

        // Maps each copied document's old Id to its new one. The first pass renumbers and copies
        // state from the originals; the second pass, which needs the complete map, lets each
        // document rewrite its links so they point inside the clone.
        Dictionary<string, string> linkDictionary = new(StringComparer.Ordinal);

        SetDataIdAndRemoveLinks(newTab, dockableData!, ref linkDictionary);
        ResetDataIdAndRemoveLinks(dockableData!, linkDictionary);

        // Rebuilds Owner references in the kept subtree so each node points at its actual parent.
        if (firstDockable is not null)
            GoToChildrens(firstDockable, newTab);

        this.SetActiveDockable(newTab);
        this.SetFocusedDockable(documentDockData, newTab);

        IDockWindow? window = FindWindow(newTab);

        // The window's active-tab entry is reset so OnFocusedDockableChanged sees a new tab and
        // runs the full assignment and adorner update.
        if (window is not null)
            TabActiveDocuments[window] = null;

        OnFocusedDockableChanged(newTab);
    }

    /// <summary>
    /// Заменить старые чарты новыми.
    /// </summary>
    internal void ConvertChartsToVCharts()
    {
        // Iterates over a list taken up front, because closing charts changes the tree. Each old
        // chart is replaced in its own owner by a new chart with the same symbol, time frame, link
        // and connection. The new chart is added before the old one is closed.
        foreach (ChartViewModel chart in FindAllWindowDocuments().OfType<ChartViewModel>().ToList())
        {
            DockBase? owner = FindOwner<DockBase>(chart);

            if (owner is not null)
            {
                ChartViewModelNew newDocument = new()
                {
                    Title = ProgramCore.Localizer["ChartButtonTitle"],
                    CanFloat = false,
                    HasOwnCloseButton = true,
                    Symbol = chart.Symbol,
                    TimeFrame = chart.TimeFrame,
                    LinkedSenderID = chart.LinkedSenderID,
                    ActiveConnection = chart.ActiveConnection
                };

                AddOrSetNewDock(newDocument, owner);
                CloseAndDisposeDockable(chart);
            }
        }
    }

    private static string UnsafeGenerateUniqueTitle<T>(ITabDocumentDock documentDock, string title)
    {
        // Titles of the siblings of type T in the strip; a null child list gives an empty set.
        IEnumerable<string> titles = documentDock.VisibleDockables?
                                         .Where(x => x is T).Select(x => x.Title) ??
                                     [];

        return StringUtility.GenerateUniqueTitle(title, false, true, titles);
    }

    private string UnsafeGenerateUniqueTitle<T>(string title)
        where T : WindowDocument
    {
        // Titles of every open document of type T in all workspaces, not just the current strip.
        IEnumerable<string> titles = FindAllWindowDocuments().OfType<T>().Select(x => x.Title);

        return StringUtility.GenerateUniqueTitle(title, false, false, titles);
    }

    private static DocumentDock CreateSimpleDocumentDock()
    {
        // Inner document docks cannot create documents, so only the tab strip offers "+".
        DocumentDock documentDock = new()
        {
            IsCollapsable = true,
            CanCreateDocument = false
        };

        return documentDock;
    }

    private static void LoadDockablesToDB(LayoutDBContext context, IDockable dockable)
    {
        // Walks the tree and has each WindowDocument write its own rows. Docks are descended into;
        // any other kind of dockable is skipped.
        switch (dockable)
        {
            case WindowDocument windowDocument:
                windowDocument.SaveToDB(context);

                break;
            case DockBase { VisibleDockables: not null } dock:
                foreach (IDockable iterationDockable in dock.VisibleDockables)
                    LoadDockablesToDB(context, iterationDockable);

                break;
        }
    }

    private static void LoadTablesFromDB(LayoutDBContext context)
    {
        TablesWidgetConfig.LoadTableSettingsFromDB(context);
        ProgramCore.ConfigManager.Tables.LoadTableSettinggsFromDB(context);

        // If the tables window was open when the layout was saved, it is reopened through its
        // hotkey command.
        if (TablesWidgetConfig.IsOpened)
            ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command.Execute(default(HotkeyCommandArgs));
    }

    private static DocumentDock? FindPropDock(DockBase dock)
    {
        // Follows the first child at each level and returns the first DocumentDock on that path.
        // Example: ProportionalDock [ProportionalDock [DocumentDock, ...], ...] yields that inner
        // DocumentDock. A first child that is neither kind gives null.
        IDockable? dockable = dock.VisibleDockables?.FirstOrDefault();

        if (dockable is DocumentDock sectionDocumentDock)
            return sectionDocumentDock;

        if (dockable is not DockBase nextDock)
            return null;

        return nextDock.VisibleDockables?.Count > 0 ? FindPropDock(nextDock) : null;
    }

    private static void SaveTablesToDB(LayoutDBContext context)
    {
        ProgramCore.ConfigManager.Tables.SaveTableSettingsToDB(context);
    }

    private static void SaveTabDockablesToBD(LayoutDBContext context, IDockable tabDockable,
        TabDocumentViewModel tabDocument)
    {
        // A tab with no children writes no docking rows.
        if (tabDocument.VisibleDockables == null
            || tabDocument.VisibleDockables.Count == 0)
            return;

        for (int i = 0; i < tabDocument.VisibleDockables.Count; i++)
        {
            IDockable dockable = tabDocument.VisibleDockables[i];
            // Each direct child of the tab gets a fresh Id and one serialised DBDocking row tied
            // to the tab's Id. Its documents' own data is written after that.
            dockable.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
            DBDocking dockingDock = new(dockable, tabDockable.Id);
            context.Dockings.Add(dockingDock);
            LoadDockablesToDB(context, dockable);
        }
    }

    private static void LoadDockablesData(LayoutDBContext context, IDockable dockable)
    {
        long startedTicks;

        // The counterpart of LoadDockablesToDB on restore: documents read their own data, and
        // docks are descended into. Any other kind throws NotSupportedException.
        switch (dockable)
        {
            case WindowDocument windowDocument:
                startedTicks = Stopwatch.GetTimestamp();
                ProgramCore.TraceCryptoStartup(
                    "layout/document.begin",
                    $"{windowDocument.GetType().Name}; id={windowDocument.Id}");
                windowDocument.LoadFromDB(context);
                ProgramCore.TraceCryptoStartup("layout/document.end", windowDocument.Id, startedTicks);

                // Restored documents always show their own close button.
                windowDocument.HasOwnCloseButton = true;

                break;

            case DockBase { VisibleDockables: null }:
                break;

            case DockBase dock:
                {
                    // Restored document docks start inactive; OnActiveDocumentsChanged switches
                    // IsActive on for the dock of the active document.
                    if (dock is DocumentDock documentDock)
                        documentDock.IsActive = false;

                    foreach (IDockable iterationDockable in dock.VisibleDockables!)
                        LoadDockablesData(context, iterationDockable);

                    break;
                }
            default:
                throw new NotSupportedException(
                    "Вжух. Этот вид докинга не учтен. Его НУЖНо добавить в условия и пробежаться по его потомкам");
        }
    }

    private static void GoToChildrens(IDockable dockableTarget, IDockable dockableSource)
    {
        // Sets the Owner of every node to its parent, top-down, so FindOwner and FindWindow can
        // climb from any document after deserialisation or cloning.
        dockableTarget.Owner = dockableSource;

        if (dockableTarget is not DockBase { VisibleDockables: not null } dock)
            return;

        foreach (IDockable item in dock.VisibleDockables)
            GoToChildrens(item, dock);
    }

    private static void UpdateDockableTabTitle(IDockable dockable)
    {
        // IDockTabProvider is tested first, so a provider updates its own title and is not
        // descended into. Plain documents are skipped, docks are descended into, and any other
        // kind throws.
        switch (dockable)
        {
            case IDockTabProvider provider:
                provider.UpdateTabTitle();
                break;
            case WindowDocument:
                break;
            case DockBase { VisibleDockables: null}:
                break;
            case DockBase { VisibleDockables: { } } dock:
                foreach (IDockable iterationDockable in dock.VisibleDockables)
                    UpdateDockableTabTitle(iterationDockable);
                break;
            default:
                throw new NotSupportedException(
                    "Вжух. Этот вид докинга не учтен. Его НУЖНо добавить в условия и пробежаться по его потомкам");
        }
    }

    private static void GoToDockDockablesToDB(LayoutDBContext context, TabDocumentViewModel tabDocument,
        ref List<WindowDocument> focusTabsDocuments)
    {
        // Reads the docking rows saved under this tab's Id. ToList loads them all before the loop
        // runs further queries through LoadDockablesData.
        foreach (DBDocking dbDockingChild in context.Dockings
                     .Where(x => x.TabOwnerID == tabDocument.Id).ToList())
        {
            LayoutCustomNamespaceBinder binder = new();
            long startedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup("layout/deserialize.begin", dbDockingChild.ID);

            IDockable? deserializeChildDock = new DockSerializer(
                    typeof(ObservableCollection<>),
                    binder)
                .Deserialize<IDockable>(dbDockingChild.Data);

            ProgramCore.TraceCryptoStartup("layout/deserialize.end", dbDockingChild.ID, startedTicks);

            // A row whose data does not deserialise is skipped, and the other rows still load.
            if (deserializeChildDock is null)
                continue;

            // The stored row ID becomes the dockable's Id again.
            deserializeChildDock.Id = dbDockingChild.ID;
            tabDocument.VisibleDockables!.Add(deserializeChildDock);
            // Owners are linked before the data loads, so each document is already in place in the
            // tree when LoadFromDB runs.
            GoToChildrens(deserializeChildDock, tabDocument);
            LoadDockablesData(context, deserializeChildDock);

            if (FindActiveDockable<DocumentDock>(deserializeChildDock) is DocumentDock prepDock)
            {
                // The tab's active child becomes the active document of the active document dock,
                // or that dock itself. With several rows, the last one that has an active document
                // dock wins.
                tabDocument.ActiveDockable = prepDock.ActiveDockable ?? prepDock;

                // The focused document is collected and only made active once every window exists
                // (see LoadWorkspaceFromDB).
                if (prepDock.ActiveDockable is WindowDocument focusWindowDocument)
                    focusTabsDocuments.Add(focusWindowDocument);
            }
        }
    }

    private static void DisposeDockable(IDockable dockable)
    {
        bool handled = false;

        // Both the sync and async forms are applied when a dockable implements both.
        if (dockable is IDisposable dispose)
        {
            handled = true;
            dispose.Dispose();
        }

        if (dockable is IAsyncDisposable asyncDispose)
        {
            handled = true;
            asyncDispose.DisposeAsync().AsTask().ConfigureAwait(true);
        }

        if (dockable is DockBase dock)
        {
            handled = true;

            // Children are disposed from last to first, recursively.
            if (dock.VisibleDockables is not null)
                for (int i = dock.VisibleDockables.Count - 1; i >= 0; i--)
                    DisposeDockable(dock.VisibleDockables[i]);
        }

        // A dockable that is not disposable and not a dock throws NotSupportedException.
        if (!handled)
            throw new NotSupportedException(
                "Вжух. Этот вид докинга не учтен. Его НУЖНо добавить в условия и пробежаться по его потомкам");
    }

    /// <summary>
    /// Разделить панели.
    /// </summary>
    /// <param name="symbol">Инструмент.</param>
    /// <param name="connection"></param>
    /// <param name="tabConfig">Конфигурация групповой вкладки</param>
    /// <param name="exchangeType">Тип биржи</param>
    /// <param name="senderID">ID панелей.</param>
    /// <returns>Доковая панель раздельного типа</returns>
    private DocumentDock CreateTabGroupSplitDock(Symbol? symbol, IExchangeUserConnection? connection,
        TabGroupConfig tabConfig,
        string senderID, GroupConnectionRecord record, ExchangeType exchangeType)
    {
        // The chart kind follows the TradingViewCharts setting. The chart is linked to the DOM
        // through senderID, which CreateTabGroupDOMDock filled in just before.
        IDockable chartDock = ProgramCore.ConfigManager.Chart.TradingViewCharts ? new ChartViewModel
        {
            Title = ProgramCore.Localizer["ChartButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true,
            Symbol = symbol,
            ActiveConnection = connection,
            TimeFrame = tabConfig.ChartTimeFrame,
            LinkedSenderID = senderID
        }: new ChartViewModelNew
        {
            Title = ProgramCore.Localizer["ChartButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true,
            Symbol = symbol,
            ActiveConnection = connection,
            TimeFrame = tabConfig.ChartTimeFrame,
            LinkedSenderID = senderID
        };

        // Slot settings apply only to ChartViewModelNew; for a ChartViewModel the call does
        // nothing.
        ApplyTabGroupSlotSettings(chartDock, tabConfig, exchangeType, record.SymbolType);

        DocumentDock documentDock = new()
        {
            IsCollapsable = true,
            ActiveDockable = chartDock,
            VisibleDockables = CreateList(chartDock),
            CanCreateDocument = false
        };

        return documentDock;
    }

    private static void ApplyTabGroupSlotSettings(
        IDockable dockable,
        TabGroupConfig tabConfig,
        ExchangeType exchangeType,
        SymbolType symbolType)
    {
        if (dockable is ChartViewModelNew chart)
        {
            // The slot key combines exchange and symbol type, so each combination keeps its own
            // indicator layout in the group config.
            string slotKey = TabGroupConfig.GetSlotKey(exchangeType, symbolType);
            chart.ApplyTabGroupLayout(slotKey, tabConfig.GetIndicatorLayout(slotKey));
        }
    }

    private DocumentDock CreateTabGroupDOMDock(Symbol? symbol, IExchangeUserConnection? connection,
        TabGroupConfig tabConfig,
        ref string senderID)
    {
        DomViewModel domViewModel = new()
        {
            Title = ProgramCore.Localizer["DOMButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true,
            TimeFrame = tabConfig.ClustersTimeFrame
        };

        // senderID is handed back through ref so the chart created next for the same record links
        // to this DOM.
        senderID = domViewModel.SenderID;
        domViewModel.UpdateSymbol(new SelectedSymbolArgs(connection, symbol), false);

        DocumentDock documentDock = new()
        {
            IsCollapsable = true,
            ActiveDockable = domViewModel,
            VisibleDockables = CreateList<IDockable>(domViewModel),
            CanCreateDocument = false
        };

        return documentDock;
    }

    private DockBase? MergeDomAndChartDocuments(DockBase? dom, DockBase? chart,
        GroupChartLocation chartLocation)
    {
        // With one side missing, the other is returned unchanged; with both missing, the symbol
        // gets no panel.
        if (dom is null || chart is null)
        {
            if (dom is { })
                return dom;

            if (chart is { })
                return chart;

            return null;
        }

        // Any location other than Bottom or Top leaves the array entries null.
        IDockable[] visibleDockables = new IDockable[3];

        // The proportions come from the TabGroupConfig defaults.
        dom.Proportion = TabGroupConfig.DefaultDomPanelPropotions;
        chart.Proportion = TabGroupConfig.DefaultChartsPanelPropotions;

        if (chartLocation == GroupChartLocation.Bottom)
        {
            visibleDockables[0] = dom;
            visibleDockables[1] = new ProportionalDockSplitter();
            visibleDockables[2] = chart;
        }
        else if (chartLocation == GroupChartLocation.Top)
        {
            visibleDockables[0] = chart;
            visibleDockables[1] = new ProportionalDockSplitter();
            visibleDockables[2] = dom;
        }

        // A vertical stack: Bottom puts the DOM above the chart, and Top puts the chart above the
        // DOM.
        return new ProportionalDock
        {
            IsCollapsable = true,
            Orientation = Orientation.Vertical,
            VisibleDockables = CreateList(visibleDockables)
        };
    }

    private DockBase MergeSymbolDocuments(List<IDockable> items)
    {
        // Puts a splitter between each pair. Example: [A, B, C] gives i = 2; k = 1 inserts at 1,
        // giving [A, S, B, C]; k = 2 inserts at 3, giving [A, S, B, S, C].
        if (items.Count > 1)
        {
            for (int i = items.Count - 1, k = 1; k <= i; k++)
                items.Insert(k * 2 - 1, new ProportionalDockSplitter());

            return new ProportionalDock
            {
                IsCollapsable = true,
                Orientation = Orientation.Horizontal,
                VisibleDockables = CreateList<IDockable>([.. items])
            };
        }

        // A single item is returned as it is, with no wrapper. The list must not be empty, and its
        // item must be a DockBase.
        return (DockBase)items[0];
    }

    private void DisposeWindowDockables(IDockWindow window)
    {
        // Only the first tab strip of the window's layout is visited. Each tab's children are
        // disposed, but the tabs themselves are not.
        IDock? windowLayout = window.Layout;

        if (windowLayout?.VisibleDockables is null)
            return;

        TabDocumentDock? workspaceTabDocumentDock =
            windowLayout.VisibleDockables.FirstOrDefault(x => x is TabDocumentDock) as TabDocumentDock;

        if (workspaceTabDocumentDock?.VisibleDockables is null)
            return;

        for (int i = 0; i < workspaceTabDocumentDock.VisibleDockables.Count; i++)
        {
            TabDocumentViewModel? tabDocumentModelIteration =
                workspaceTabDocumentDock.VisibleDockables[i] as TabDocumentViewModel;

            if (tabDocumentModelIteration?.VisibleDockables is null)
                continue;

            foreach (IDockable iterationDockable in tabDocumentModelIteration.VisibleDockables)
                DisposeDockable(iterationDockable);
        }
    }

    private void AssignActiveTabDocument(TabDocumentViewModel? tabDocument)
    {
        IDockWindow? window = FindWindow(tabDocument);

        if (window is null)
            return;

        // Records the tab as the window's active tab and clears its alerted state.
        TabActiveDocuments[window] = tabDocument;
        tabDocument?.ResetAlertedState();

        // Clears the window's active document without removeAll, so _focusedWindow survives for
        // the check below.
        UnregisterWindow(window: window);

        WindowDocument? win = ActiveDocuments[window];

        if (win?.Owner is IDock dock)
            dock.IsActive = true;

        // Brings back the last focused document if it belongs to this tab. Example: a chart in tab
        // A is focused, then tab B is shown and nothing in it is focused; returning to A restores
        // the chart. Focusing a document in B first would replace _focusedWindow.
        if (ActiveDocuments[window] is null && _focusedWindow is not null
                                            && FindOwner<TabDocumentViewModel>(_focusedWindow) == tabDocument)
            AssignActiveWindowDocument(_focusedWindow);
    }

    private void AssignActiveWindowDocument(WindowDocument windowDocument)
    {
        IDockWindow? window = FindWindow(windowDocument);

        // A document with no window, not yet attached under a root, changes nothing.
        if (window is not null)
        {
            ActiveDocuments[window] = windowDocument;
            _focusedWindow = windowDocument;
        }
    }

    private void UnregisterWindow(IDockWindow? window, bool removeAll = false)
    {
        if (window is null)
            return;

        // removeAll also forgets _focusedWindow when it is the document being cleared.
        if (removeAll && _focusedWindow is not null
                      && ActiveDocuments[window] == _focusedWindow)
            _focusedWindow = null;

        // Setting the entry raises CollectionChanged, which OnActiveDocumentsChanged uses to
        // switch off the previous document's dock.
        ActiveDocuments[window] = null;
    }

    private void SetOrCreateActiveDocument(IDockWindow window, IDockable dockable)
    {
        // Prefers the active document's dock, but only while it lies in the window's active tab.
        // Otherwise the first-child path of the active tab's active dock is searched with
        // FindPropDock.
        DocumentDock? documentDock = GetActiveDock(window);

        if (documentDock is null
            || FindOwner<TabDocumentViewModel>(documentDock) != TabActiveDocuments[window])
        {
            if (GetActiveTabDocumentDock(window)?.ActiveDockable is DockBase activeDock)
                documentDock = FindPropDock(activeDock);
        }

        if (documentDock is not null)
        {
            AddOrSetNewDock(dockable, documentDock);
        }
        else
        {
            // As a last resort, the active tab's active child is used if it is an IDock. If that
            // fails too, the dockable is not placed.
            TabDocumentDock? tabDocumentDock = GetActiveTabDocumentDock(window);

            if (tabDocumentDock is not null)
                AddAndSetNewTabDocumentDock(dockable, tabDocumentDock);
        }
    }

    private void AddOrSetNewDock(IDockable dockable, IDock? documentDock)
    {
        // A null dock leaves the dockable unplaced.
        if (documentDock is null)
            return;

        this.AddDockable(documentDock, dockable);
        this.SetActiveDockable(dockable);
        this.SetFocusedDockable(documentDock, dockable);
    }

    private void AddAndSetNewTabDocumentDock(IDockable dockable, TabDocumentDock tabDocumentDock)
    {
        IDock? activeTabDocument =
            (tabDocumentDock?.ActiveDockable as TabDocumentViewModel)?.ActiveDockable as IDock;

        AddOrSetNewDock(dockable, activeTabDocument);
    }

    private void AddEmptyDocDockToActiveTab(IDocumentDock documentDock)
    {
        // Uses the strip's active tab, which may differ from the tab that held the collapsed dock.
        TabDocumentViewModel? tabDocument =
            FindOwner<TabDocumentDock>(documentDock)?.ActiveDockable as TabDocumentViewModel;

        AddEmptyDocDock(tabDocument);
    }

    private void AddEmptyDocDock(TabDocumentViewModel? tabDocument)
    {
        // Acts only on a tab whose child list exists and is empty.
        if (tabDocument?.VisibleDockables is null)
            return;

        if (tabDocument.VisibleDockables.Count != 0)
            return;

        DocumentDock emptyDoc = CreateSimpleDocumentDock();
        this.AddDockable(tabDocument, emptyDoc);
        this.SetActiveDockable(emptyDoc);
        this.SetFocusedDockable(tabDocument, emptyDoc);
    }

    private TabDocumentViewModel CreateTabDocument(string title, IDock? documentDock)
    {
        // A null dock gives a tab with no child list at all; otherwise the dock is its only child
        // and its active one.
        TabDocumentViewModel dockDocument = new()
        {
            Title = title,
            CanFloat = true,
            IsCollapsable = false,
            VisibleDockables = documentDock is null ? null : CreateList<IDockable>(documentDock),
            ActiveDockable = documentDock
        };

        return dockDocument;
    }

    private TabGroupViewModel CreateTabGroupDocument(string title, IDock? documentDock = null)
    {
        TabGroupViewModel dockDocument = new()
        {
            Title = title,
            CanFloat = true,
            IsCollapsable = false,
            VisibleDockables = documentDock is null ? null : CreateList<IDockable>(documentDock),
            ActiveDockable = documentDock
        };

        return dockDocument;
    }

    private void SaveWorkspaceToDB(LayoutDBContext context)
    {
        ProgramCore.LogManager.Logging(AppNotification.WorkspaceSaving);

        // Iterates over a copy. Each root dock with a control becomes one workspace row, under a
        // new Id that its tab rows then refer to.
        foreach (KeyValuePair<IDockable, IDockableControl> view in VisibleDockableControls.ToList())
        {
            if (view.Key is not IRootDock rootDock)
                continue;

            rootDock.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
            // The window's size and position as the user left them are read back from its host
            // first (the start window's own size is never set).
            rootDock.Window?.Save();
            // The row is built after Save, so it carries the geometry just read back.
            DBWorkspace workspace = new(rootDock);
            context.Workspaces.Add(workspace);

            if (rootDock.VisibleDockables is not null)
            {
                TabDocumentDock? workspaceTabDocumentDock =
                    rootDock.VisibleDockables.FirstOrDefault(x => x is TabDocumentDock) as TabDocumentDock;

                SaveWorkspaceTabsToDB(context, rootDock, workspaceTabDocumentDock);
            }
        }

        ProgramCore.LogManager.Logging(AppNotification.WorkspaceSaved);
    }

    private void SaveWorkspaceTabsToDB(LayoutDBContext context, IRootDock rootDock,
        TabDocumentDock? workspaceTabDocumentDock)
    {
        if (workspaceTabDocumentDock?.VisibleDockables is null)
            return;

        // The loop index is stored as the tab's order. Non-tab entries are skipped but still take
        // an index, so orders may have gaps; they are only used for sorting on load.
        for (int i = 0; i < workspaceTabDocumentDock.VisibleDockables.Count; i++)
        {
            IDockable dockable = workspaceTabDocumentDock.VisibleDockables[i];

            if (dockable is not TabDocumentViewModel tabDocument)
                continue;

            dockable.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();

            IDockWindow? window = FindWindow(tabDocument);
            // Marks the tab that is active in its window, so the restore can reactivate it.
            bool isActive = window is not null
                            && TabActiveDocuments.TryGetValue(window, out TabDocumentViewModel? activeTab)
                            && activeTab == tabDocument;

            DBTabDocument dbTabDocument = new(tabDocument, rootDock.Id, isActive, i);
            context.Tabs.Add(dbTabDocument);

            // A group tab also stores its own settings.
            if (tabDocument is TabGroupViewModel tabGroup)
                tabGroup.SaveToDB(context);

            SaveTabDockablesToBD(context, dockable, tabDocument);
        }
    }

    private bool LoadWorkspaceFromDB(LayoutDBContext context, bool isMultiWindow)
    {
        List<WindowDocument> focusTabsDocuments = [];
        long phaseStartedTicks = Stopwatch.GetTimestamp();

        ProgramCore.TraceCryptoStartup("layout/workspaces.read.begin");
        List<DBWorkspace> workspaces = context.Workspaces.ToList();
        ProgramCore.TraceCryptoStartup(
            "layout/workspaces.read.end",
            $"count={workspaces.Count}",
            phaseStartedTicks);

        // With no saved workspaces the current windows stay as they are and false is returned.
        if (workspaces.Count == 0)
            return false;

        IDockWindow? oldWindow = null;

        // Keeps the first registered window and removes the rest, going backwards because
        // RemoveWindow takes entries out of the dictionary.
        if (ActiveDocuments.Count > 0)
        {
            oldWindow = ActiveDocuments.Keys.ElementAt(0);

            for (int j = ActiveDocuments.Count - 1; j >= 1; j--)
                RemoveWindow(ActiveDocuments.Keys.ElementAt(j));
        }

        // Drops the control map, so entries for removed windows' roots are gone.
        VisibleDockableControls.Clear();

        // A window that is never shown here, used only to read the screen list.
        Window tempParent = new();

        foreach (DBWorkspace workspaceDb in workspaces)
        {
            long workspaceStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup(
                "layout/workspace.begin",
                $"id={workspaceDb.ID}; x={workspaceDb.LocationX}; " +
                $"y={workspaceDb.LocationY}");
            IDockWindow wnd = CreateWindow();
            ProgramCore.TraceCryptoStartup(
                "layout/window.create.end",
                workspaceDb.ID,
                workspaceStartedTicks);
            wnd.Title = workspaceDb.Title;
            wnd.X = workspaceDb.LocationX;
            wnd.Y = workspaceDb.LocationY;
            wnd.Width = workspaceDb.Width;
            wnd.Height = workspaceDb.Height;
            // A NaN or near-zero saved scaling becomes 1.0; for example, 0 becomes 1.0.
            workspaceDb.Scaling = double.IsNaN(workspaceDb.Scaling) ||
                                  Math.Abs(workspaceDb.Scaling) < float.Epsilon
                                      ? 1.0
                                      : workspaceDb.Scaling;
            // The saved rectangle in pixels: the position as stored and the size multiplied by the
            // saved scaling.
            PixelRect savedPosition = new(
                (int)wnd.X,
                (int)wnd.Y,
                (int)(wnd.Width * workspaceDb.Scaling),
                (int)(wnd.Height * workspaceDb.Scaling));

            // A window that is neither maximized nor full-screen needs moving if no screen meets
            // either its saved rectangle or the rectangle scaled by that screen's own scaling.
            bool needsRepositioning =
                workspaceDb.WindowState is not (WindowState.Maximized or WindowState.FullScreen) &&
                !tempParent.Screens.All.Any(screen =>
                    screen.Bounds.Intersects(savedPosition) ||
                    screen.Bounds.Intersects(
                        new PixelRect(
                            (int)wnd.X,
                            (int)wnd.Y,
                            (int)(wnd.Width * screen.Scaling),
                            (int)(wnd.Height * screen.Scaling))));
            // Second chance: if the union of all screens still meets the rectangle, for example
            // across a gap between two monitors, the window keeps its place.
            if (needsRepositioning && tempParent.Screens.Primary is { })
            {
                PixelRect combinedBounds = tempParent.Screens.Primary.Bounds;

                foreach (Screen screen in tempParent.Screens.All)
                    combinedBounds = combinedBounds.Union(screen.Bounds);

                needsRepositioning = !combinedBounds.Intersects(savedPosition);
            }

            // Moved to the primary screen's top-left and sized to its full bounds divided by its
            // scaling. Example: 3840×2160 at scaling 2.0 gives 1920×1080.
            if (needsRepositioning && tempParent.Screens.Primary is { })
            {
                wnd.X = tempParent.Screens.Primary.Bounds.X;
                wnd.Y = tempParent.Screens.Primary.Bounds.Y;
                wnd.Width = tempParent.Screens.Primary.Bounds.Width / tempParent.Screens.Primary.Scaling;
                wnd.Height = tempParent.Screens.Primary.Bounds.Height / tempParent.Screens.Primary.Scaling;
            }

            if (wnd is MainWindowViewModel mainWindow)
            {
                // The last position is recorded at scale 1, and the state starts as Normal before
                // the saved state is applied.
                mainWindow.LastPosition = PixelPoint.FromPoint(new Point(wnd.X, wnd.Y), 1);
                mainWindow.WindowState = WindowState.Normal;

                // A window saved as minimized comes back maximized only if its saved geometry
                // matches a maximized frame on some screen. That means the top-left within 2
                // pixels after the frame offset and a maximized size; otherwise it stays Normal.
                if (workspaceDb.WindowState == WindowState.Minimized
                    && !needsRepositioning)
                {
                    foreach (Screen screen in tempParent.Screens.All)
                        if (screen.Bounds.Intersects(savedPosition)
                            && Math.Abs(screen.Bounds.TopLeft.X - workspaceDb.LocationX -
                                        MainWindowViewModel.MaximizedWindowFrame.Left) <= 2
                            && Math.Abs(screen.Bounds.TopLeft.Y - workspaceDb.LocationY -
                                        MainWindowViewModel.MaximizedWindowFrame.Top) <= 2
                            && MainWindowViewModel.IsMaximizedSize(
                                workspaceDb.Width * workspaceDb.Scaling,
                                MainWindowViewModel.MaximizedWindowFrame.Left +
                                MainWindowViewModel.MaximizedWindowFrame.Right,
                                screen.WorkingArea.Width)
                            && MainWindowViewModel.IsMaximizedSize(
                                workspaceDb.Height * workspaceDb.Scaling,
                                MainWindowViewModel.MaximizedWindowFrame.Top +
                                MainWindowViewModel.MaximizedWindowFrame.Bottom,
                                screen.WorkingArea.Height))
                        {
                            mainWindow.WindowState = WindowState.Maximized;
                            break;
                        }
                }
                else
                {
                    // Otherwise a moved window opens maximized, and the others take their saved
                    // state.
                    mainWindow.WindowState = needsRepositioning
                        ? WindowState.Maximized
                        : workspaceDb.WindowState;
                }
            }

            if (wnd.Layout is not null)
            {
                // The root keeps the saved workspace ID, which the tab rows refer to in
                // LoadWorkspaceDocks.
                wnd.Layout.Id = workspaceDb.ID;
                wnd.Layout.Dock = workspaceDb.Dock;
            }

            // Registered before its tabs load, so focus handlers find the window in both
            // dictionaries.
            AddWindow(MainLayout!, wnd);

            // Documents to focus are collected across all workspaces and applied only after every
            // window is shown.
            LoadWorkspaceDocks(context, workspaceDb, wnd, ref focusTabsDocuments);

            phaseStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup("layout/present.begin", workspaceDb.ID);
            wnd.Present(false);
            ProgramCore.TraceCryptoStartup("layout/present.end", workspaceDb.ID, phaseStartedTicks);
            ProgramCore.TraceCryptoStartup("layout/workspace.end", workspaceDb.ID, workspaceStartedTicks);
        }

        phaseStartedTicks = Stopwatch.GetTimestamp();
        ProgramCore.TraceCryptoStartup("layout/focus.begin");
        // Each restored focused document becomes its window's active document now that all windows
        // exist.
        foreach (WindowDocument focusTabDocument in focusTabsDocuments)
            AssignActiveWindowDocument(focusTabDocument);

        // For each window with an active tab, the entry is nulled first, so
        // OnFocusedDockableChanged treats the tab as new and runs the full assignment and adorner
        // update.
        foreach (var tabActiveDocument in TabActiveDocuments)
            if (tabActiveDocument.Value is not null)
            {
                IDockWindow? oldDockWindow = FindWindow(tabActiveDocument.Value);

                if (oldDockWindow is not null)
                    TabActiveDocuments[oldDockWindow] = null;

                OnFocusedDockableChanged(tabActiveDocument.Value);
            }

        // When loading from an explicit file, the window that was open before is removed once the
        // restored windows are up.
        if (oldWindow is not null && !isMultiWindow)
            RemoveWindow(oldWindow);

        ProgramCore.TraceCryptoStartup("layout/focus.end", startedTicks: phaseStartedTicks);

        return true;
    }

    private void LoadWorkspaceDocks(LayoutDBContext context, DBWorkspace dbWorkspace, IDockWindow window,
        ref List<WindowDocument> focusTabsDocuments)
    {
        if (window.Layout?.VisibleDockables is null)
            return;

        // Tab rows for this workspace, in their saved order.
        List<DBTabDocument> dbTabDocuments = context.Tabs.Where(x => x.WorkspaceID.Equals(dbWorkspace.ID))
            .OrderBy(x => x.Order)
            .ToList();

        if (dbTabDocuments.Count == 0)
            return;

        TabDocumentDock? workspaceTabDocumentDock = window.Layout.VisibleDockables.FirstOrDefault(x => x is TabDocumentDock) as TabDocumentDock;

        if (workspaceTabDocumentDock is null) return;

        if (workspaceTabDocumentDock.VisibleDockables is null)
            return;

        // The default tab that CreateWindow put in the strip is removed before the saved tabs are
        // added.
        workspaceTabDocumentDock.VisibleDockables.Clear();

        foreach (DBTabDocument dtb in dbTabDocuments)
        {
            long tabStartedTicks = Stopwatch.GetTimestamp();
            ProgramCore.TraceCryptoStartup(
                "layout/tab.begin",
                $"id={dtb.ID}; workspace={dbWorkspace.ID}; group={dtb.IsGroup}");
            DocumentDock documentDock = CreateSimpleDocumentDock();
            InitLayout(documentDock);

            // Group rows come back as TabGroupViewModel and read their group settings; plain rows
            // become TabDocumentViewModel.
            TabDocumentViewModel tabDocumentItem = dtb.IsGroup ? CreateTabGroupDocument(dtb.Title, documentDock) : CreateTabDocument(dtb.Title, documentDock);
            tabDocumentItem.Id = dtb.ID;

            if (dtb.IsGroup)
                ((TabGroupViewModel)tabDocumentItem).LoadFromDB(context);

            this.AddDockable(workspaceTabDocumentDock, tabDocumentItem);
            // The placeholder document dock is dropped; the saved docking rows supply the tab's
            // children instead.
            tabDocumentItem.VisibleDockables!.Clear();
            tabDocumentItem.Owner = workspaceTabDocumentDock;

            GoToDockDockablesToDB(context, tabDocumentItem, ref focusTabsDocuments);

            // Only a tab saved as active is activated; if several were marked, the last one
            // processed stays active.
            if (dtb.IsActive)
            {
                this.SetActiveDockable(tabDocumentItem);
                // Сочетание 2х действий ниже - для 100% назначения документа в качестве активного.
                this.SetFocusedDockable(documentDock, tabDocumentItem);
            }

            ProgramCore.TraceCryptoStartup("layout/tab.end", dtb.ID, tabStartedTicks);
        }
    }

    private void OnActiveDocumentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Documents leaving the dictionary switch their dock's IsActive off.
        if (e.OldItems is not null)
            foreach (KeyValuePair<IDockWindow, WindowDocument?>? item in e.OldItems)
            {
                WindowDocument? value = item.HasValue ? item.Value.Value : null;

                if (value?.Owner is IDock oldDock)
                    oldDock.IsActive = false;
            }

        // Only the first new entry is used; its document's dock becomes active. The cast tolerates
        // entries that are not key-value pairs by yielding defaults.
        if (e.NewItems is not null)
        {
            (_, WindowDocument? item) =
                (e.NewItems[0] as KeyValuePair<IDockWindow, WindowDocument?>?).GetValueOrDefault();

            if (item?.Owner is IDock dock) dock.IsActive = true;
        }
    }

    private void SetDataIdAndRemoveLinks(TabDocumentViewModel tabDocument, IDockable copiedDock,
        ref Dictionary<string, string> duplicateLinks)
    {
        // Document case: gives the copy a new Id, records the old-to-new pair, and copies state
        // from the original found by its old Id. An old Id seen twice makes Dictionary.Add throw.
        switch (copiedDock)
        {
            case WindowDocument copyWindowDock:
                {
                    string oldDockableId = copyWindowDock.Id;
                    copyWindowDock.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
                    duplicateLinks.Add(oldDockableId, copyWindowDock.Id);

                    //Get origin document and copy from it
                    WindowDocument? search = Find(x => string.Equals(
                            x.Id,
                            oldDockableId,
                            StringComparison.Ordinal))
                        .FirstOrDefault() as WindowDocument;

                    if (search is not null)
                        copyWindowDock.CopyFrom(search);

                    // Owners set to the tab here are provisional; GoToChildrens later points each
                    // node in the kept subtree at its actual parent.
                    copyWindowDock.Owner = tabDocument;
                    break;
                }
            case DockBase { VisibleDockables: null } copyDock:
                copyDock.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
                copyDock.Owner = tabDocument;
                break;
            // Docks are renumbered too, and their children are processed with the same map.
            case DockBase { VisibleDockables: not null } copyDock:
                copyDock.Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
                copyDock.Owner = tabDocument;

                foreach (IDockable iterationCopyDock in copyDock.VisibleDockables)
                    SetDataIdAndRemoveLinks(tabDocument, iterationCopyDock, ref duplicateLinks);

                break;
        }
    }

    private void ResetDataIdAndRemoveLinks(IDockable copiedDock, Dictionary<string, string> duplicateLinks)
    {
        switch (copiedDock)
        {
            case WindowDocument copyWindowDock:
                // Each document rewrites its link Ids through the map built by
                // SetDataIdAndRemoveLinks.
                copyWindowDock.UpdateLink(duplicateLinks);

                break;
            case DockBase { VisibleDockables: null }:
                break;
            case DockBase { VisibleDockables: not null } copyDock:
                {
                    foreach (IDockable iterationCopyDock in copyDock.VisibleDockables)
                        ResetDataIdAndRemoveLinks(iterationCopyDock, duplicateLinks);

                    break;
                }
        }
    }

    private void CloseAndDisposeDockable(IDockable dockable)
    {
        // A tab with CanClose false returns here, neither disposed nor closed. Otherwise its
        // contents are disposed recursively first.
        if (dockable is TabDocumentViewModel)
        {
            if (!dockable.CanClose)
                return;

            DisposeDockable(dockable);
        }

        if (dockable is IDisposable dispose)
            dispose.Dispose();

        if (dockable is IAsyncDisposable asyncDispose)
            asyncDispose.DisposeAsync().AsTask().ConfigureAwait(true);

        // The base close removes the dockable from the layout after disposal.
        base.CloseDockable(dockable);
    }

    private void MergeSymbolItems(List<SymbolPanelItem> items)
    {
        // Merges neighbouring items: same exchange, both with a DOM, equal connection IDs (two
        // nulls count as equal), one spot and one future, and exactly one of them with a chart.
        for (int i = 0; i < items.Count - 1; i++)
        {
            SymbolPanelItem itemOne = items[i];
            SymbolPanelItem itemTwo = items[i + 1];

            if (itemOne.Symbol is null || itemTwo.Symbol is null)
                continue;

            if (itemOne.Symbol.Exchange != itemTwo.Symbol.Exchange)
                continue;

            if (itemOne.DomDock is null
                || itemTwo.DomDock is null)
                continue;

            if (!Equals(itemOne.Connection?.ID, itemTwo.Connection?.ID))
                continue;

            if (!((itemOne.Symbol.Type == SymbolType.Spot
                   && itemTwo.Symbol.Type == SymbolType.Future)
                  || (itemTwo.Symbol.Type == SymbolType.Spot
                      && itemOne.Symbol.Type == SymbolType.Future)))
                continue;

            bool firstHasChart = itemOne.ChartDock is not null;
            bool secondHasChart = itemTwo.ChartDock is not null;

            if (firstHasChart == secondHasChart)
                continue;

            DockBase? chartDock = firstHasChart ? itemOne.ChartDock : itemTwo.ChartDock;

            // Each DOM gets proportion 1, so the pair splits its panel evenly.
            itemOne.DomDock.Proportion = 1;
            itemTwo.DomDock.Proportion = 1;

            ProportionalDock panel = new()
            {
                IsCollapsable = true,
                Orientation = Orientation.Horizontal,
                VisibleDockables = CreateList<IDockable>(itemOne.DomDock,
                    new ProportionalDockSplitter(),
                    itemTwo.DomDock)
            };

            // Example: [spot DOM and chart, future DOM only] becomes one item of weight 2 with
            // [spot DOM | future DOM] and the spot chart. The loop then moves past the merged
            // item, so it is not paired again.
            items[i] = new SymbolPanelItem
            {
                Symbol = itemOne.Symbol,
                Connection = itemOne.Connection,
                DomDock = panel,
                ChartDock = chartDock,
                Weight = itemOne.Weight + itemTwo.Weight
            };

            items.RemoveAt(i + 1);
        }
    }

    private void UpdateTabGroupV1(MainWindowViewModel? window, TabGroupViewModel groupViewModel,
        TabGroupConfig config, bool isNewTab = false)
    {
        List<IDockable> domItems = [];
        List<IDockable> chartItems = [];

        List<GroupConnectionRecord> connectionRecords = config.Connections;
        // The default group name means no connections. Nothing is built, and the tab keeps the
        // default title.
        bool hasConnections =
            !string.Equals(
                config.GroupName,
                TabGroupConfig.DefaultGroupName,
                StringComparison.Ordinal);

        if (hasConnections)
            foreach (GroupConnectionRecord record in connectionRecords)
            {
                // Disabled records are skipped. A record with a connection ID must resolve to a
                // live connection; otherwise the exchange comes from the market-data provider
                // type, and a record with neither is skipped.
                if (!record.IsEnabled)
                    continue;

                IExchangeUserConnection? connection = null;
                IExchange exchange;

                if (record.ConnectionId is not null)
                {
                    connection = TradingCore.ExchangeUserConnectionStorage[record.ConnectionId.Value];

                    if (connection is null)
                        continue;

                    exchange = TradingCore.ExchangeStorage[connection.Type];
                }
                else
                {
                    if (record.ExchangeMarketDataProviderType is null)
                        continue;

                    exchange = TradingCore.ExchangeStorage[(ExchangeType)record.ExchangeMarketDataProviderType];
                }

                // The group's symbol of this record's type; it may be null.
                Symbol? symbol = exchange.SymbolStorage.GetSymbolsGroup(config.GroupName)
                    .Find(item => item.Type == record.SymbolType);

                // With HideEmptyTab on, records without a symbol are dropped; otherwise their
                // panels are created with a null symbol.
                if (config.HideEmptyTab && symbol is null)
                    continue;

                if (record.IsDomChecked)
                    CreateTabGroupUgly(domItems, symbol, connection, config);

                if (record.IsChartChecked)
                    CreateTabGroupUglyChart(chartItems, symbol, connection, config, record, exchange.Type);
            }

        DockBase? dockBase = null;

        // With both kinds present, the DOM row and the chart row are stacked vertically. Bottom
        // puts the DOMs first, and any other location puts the charts first.
        if (domItems.Count > 0 && chartItems.Count > 0)
        {
            DockBase domDock = MergeSymbolDocuments(domItems);
            domDock.Proportion = TabGroupConfig.DefaultDomPanelPropotions;

            DockBase chartDock = MergeSymbolDocuments(chartItems);
            chartDock.Proportion = TabGroupConfig.DefaultChartsPanelPropotions;

            List<IDockable> panels = [];

            if (config.ChartLocation == GroupChartLocation.Bottom)
            {
                panels.Add(domDock);
                panels.Add(new ProportionalDockSplitter());
                panels.Add(chartDock);
            }
            else
            {
                panels.Add(chartDock);
                panels.Add(new ProportionalDockSplitter());
                panels.Add(domDock);
            }

            dockBase = new ProportionalDock
            {
                IsCollapsable = true,
                Orientation = Orientation.Vertical,
                VisibleDockables = CreateList<IDockable>(panels.ToArray())
            };
        }
        else if (domItems.Count > 0)
            dockBase = MergeSymbolDocuments(domItems);
        else if (chartItems.Count > 0)
            dockBase = MergeSymbolDocuments(chartItems);
        else
            hasConnections = false;

        // Every current document of the group is closed and disposed, from a copy of the list,
        // before the new tree is added.
        foreach (WindowDocument item in FindAllWindowDocuments(
                     groupViewModel).ToList()) CloseAndDisposeDockable(item);

        if (groupViewModel.VisibleDockables is not null)
            for (int i = groupViewModel.VisibleDockables.Count - 1; i == 0; i--)
                CloseAndDisposeDockable(groupViewModel.VisibleDockables[i]);

        if (hasConnections)
        {
            groupViewModel.Title = config.GroupName;
            this.AddDockable(groupViewModel, dockBase!);
        }
        else
        {
            groupViewModel.Title = ProgramCore.Localizer[TabGroupConfig.DefaultGroupName];
        }

        GetMainControl(groupViewModel)?.RemoveEmptyDocumentAdorner();

        if (window is not null)
        {
            // The window whose active tab is this group is brought forward at once.
            MainWindowViewModel? focusWindow = TabActiveDocuments
                .FirstOrDefault(item => item.Value == groupViewModel).Key as MainWindowViewModel;

            if (focusWindow is not null)
                focusWindow.MainWindow.Activate();

            // The delay is 100 ms per chart, clamped to 300–500 ms. Examples: 2 charts give 300
            // ms, 4 give 400 ms, and 7 give 500 ms.
            int instruments = chartItems.Count;

            _ = Task.Run(async () =>
            {
                await Task.Delay(Math.Min(500, Math.Max(300, 100 * instruments))).ConfigureAwait(true);
                // Posted back to the UI thread. When nothing was built, the group selector opens
                // there.
                Dispatcher.UIThread.Post(() =>
                {
                    // A window closed meanwhile has no host to activate.
                    window.MainWindow?.Activate();

                    if (hasConnections is false) groupViewModel.OpenGroupsSelector();
                });
            });
        }
    }

    private void UpdateTabGroupV2(MainWindowViewModel? window, TabGroupViewModel groupViewModel,
        TabGroupConfig config, bool isNewTab = false)
    {
        List<SymbolPanelItem> symbolPanelItems = [];

        List<GroupConnectionRecord> connectionRecords = config.Connections;
        bool hasConnections = !string.Equals(
            config.GroupName,
            TabGroupConfig.DefaultGroupName,
            StringComparison.Ordinal);

        if (hasConnections)
        {
            foreach (GroupConnectionRecord record in connectionRecords)
            {
                if (!record.IsEnabled)
                    continue;

                IExchangeUserConnection? connection = null;
                IExchange exchange;

                if (record.ConnectionId is not null)
                {
                    connection = TradingCore.ExchangeUserConnectionStorage[record.ConnectionId.Value];

                    if (connection is null)
                        continue;

                    exchange = TradingCore.ExchangeStorage[connection.Type];
                }
                else
                {
                    if (record.ExchangeMarketDataProviderType is null)
                        continue;

                    exchange = TradingCore.ExchangeStorage[(ExchangeType)record.ExchangeMarketDataProviderType];
                }

                Symbol? symbol = exchange.SymbolStorage.GetSymbolsGroup(config.GroupName)
                    .Find(item => item.Type == record.SymbolType);

                if (config.HideEmptyTab && symbol is null)
                    continue;

                // Filled in when a DOM is created; without one it stays empty, and the chart is
                // not linked.
                string senderID = string.Empty;

                DockBase? domDock = null;
                DockBase? chartDock = null;

                if (record.IsDomChecked)
                    domDock = CreateTabGroupDOMDock(symbol, connection, config, ref senderID);

                if (record.IsChartChecked)
                    chartDock = CreateTabGroupSplitDock(symbol, connection,
                        config, senderID, record, exchange.Type);

                // One item per accepted record. An item with no DOM and no chart gets no panel at
                // the merge step below.
                symbolPanelItems.Add(new SymbolPanelItem
                {
                    Symbol = symbol,
                    Connection = connection,
                    DomDock = domDock,
                    ChartDock = chartDock
                });
            }
        }

        // Spot and future pairs are merged before proportions are worked out.
        MergeSymbolItems(symbolPanelItems);
        int totalWeight = symbolPanelItems.Sum(x => x.Weight);
        List<IDockable> panelItems = [];

        foreach (SymbolPanelItem item in symbolPanelItems)
        {
            DockBase? isBase = MergeDomAndChartDocuments(item.DomDock,
                item.ChartDock, config.ChartLocation);

            if (isBase is null)
                continue;

            // Each column's share is its weight over the total. Example: weights 2 and 1 give 2/3
            // and 1/3.
            isBase.Proportion = totalWeight > 0
                ? (double)item.Weight / totalWeight
                : 1.0 / symbolPanelItems.Count;

            panelItems.Add(isBase);
        }

        DockBase? dockBase = null;

        // Columns go in one horizontal row; with none, the tab returns to its default title.
        if (panelItems.Count > 0)
            dockBase = CreateTabGroupSplit(panelItems);
        else
            hasConnections = false;

        foreach (WindowDocument item in FindAllWindowDocuments(
                     groupViewModel).ToList()) CloseAndDisposeDockable(item);

        if (groupViewModel.VisibleDockables is not null)
            for (int i = groupViewModel.VisibleDockables.Count - 1; i == 0; i--)
                CloseAndDisposeDockable(groupViewModel.VisibleDockables[i]);

        if (hasConnections)
        {
            groupViewModel.Title = config.GroupName;
            this.AddDockable(groupViewModel, dockBase!);
        }
        else
        {
            groupViewModel.Title = ProgramCore.Localizer[TabGroupConfig.DefaultGroupName];
        }

        GetMainControl(groupViewModel)?.RemoveEmptyDocumentAdorner();

        // Only a new tab with nothing built opens the group selector, after 100 ms. UpdateTabGroup
        // has already returned when there is no active window, so window is set here.
        if (hasConnections is false && isNewTab)
            _ = Task.Run(async () =>
            {
                await Task.Delay(100).ConfigureAwait(false);
                Dispatcher.UIThread.Post(() =>
                {
                    window!.MainWindow.Activate();
                    groupViewModel.OpenGroupsSelector();
                });
            });
    }

    private void CreateTabGroupUgly(List<IDockable> items, Symbol? symbol, IExchangeUserConnection? connection, TabGroupConfig config)
    {
        // The V1 DOM panel, created without returning a sender ID, so the V1 charts are not linked
        // to it.
        DomViewModel domViewModel = new()
        {
            Title = ProgramCore.Localizer["DOMButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true,
            TimeFrame = config.ClustersTimeFrame
        };

        domViewModel.UpdateSymbol(new SelectedSymbolArgs(connection, symbol), false);
        DocumentDock documentDock = new()
        {
            IsCollapsable = true,
            ActiveDockable = domViewModel,
            VisibleDockables = CreateList<IDockable>(domViewModel),
            CanCreateDocument = false
        };
        items.Add(documentDock);
    }

    private void CreateTabGroupUglyChart(List<IDockable> items, Symbol? symbol, IExchangeUserConnection? connection, TabGroupConfig config, GroupConnectionRecord record, ExchangeType exchangeType)
    {
        // The V1 chart, created without LinkedSenderID; its kind follows the TradingViewCharts
        // setting.
        IDockable dockable = ProgramCore.ConfigManager.Chart.TradingViewCharts ? new ChartViewModel
        {
            Title = ProgramCore.Localizer["ChartButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true,
            Symbol = symbol,
            ActiveConnection = connection,
            TimeFrame = config.ChartTimeFrame
        } : new ChartViewModelNew
        {
            Title = ProgramCore.Localizer["ChartButtonTitle"],
            CanFloat = false,
            HasOwnCloseButton = true,
            Symbol = symbol,
            ActiveConnection = connection,
            TimeFrame = config.ChartTimeFrame
        };
        ApplyTabGroupSlotSettings(dockable, config, exchangeType, record.SymbolType);
        DocumentDock documentDock = new()
        {
            IsCollapsable = true,
            ActiveDockable = dockable,
            VisibleDockables = CreateList<IDockable>(dockable),
            CanCreateDocument = false
        };
        items.Add(documentDock);
    }

    private ProportionalDock CreateTabGroupSplit(List<IDockable> items)
    {
        // Splitters are interleaved as in MergeSymbolDocuments, but the result is always wrapped
        // in a ProportionalDock, even for a single item.
        if (items.Count > 1)
        {
            for (int i = items.Count - 1, k = 1; k <= i; k++)
                items.Insert(k * 2 - 1, new ProportionalDockSplitter());
        }

        return new ProportionalDock
        {
            IsCollapsable = true,
            Orientation = Orientation.Horizontal,
            VisibleDockables = CreateList<IDockable>(items.ToArray())
        };
    }

    /// <summary>
    /// MainLayout is the non-collapsable root that every window is attached to through AddWindow;
    /// MemberNotNull lets the constructor rely on it being set.
    /// </summary>
    [MemberNotNull(nameof(MainLayout))]
    private void CreateMainLayout()
    {
        MainLayout = CreateRootDock();
        MainLayout.Factory = this;
        MainLayout.IsCollapsable = false;

        InitLayout(MainLayout);
    }

    private MainDockControl? GetMainControl(IDockable? dockable)
    {
        // Finds the control whose view model's layout is the dockable's root; null when that root
        // has no control.
        if (dockable is null)
            return null;

        IRootDock? root = FindRoot(dockable, _ => true);

        return DockControls.FirstOrDefault(item =>
            ((item as MainDockControl)?.DataContext as MainWindowViewModel)?.Layout == root) as MainDockControl;
    }

    /// <summary>
    /// One column of a V2 tab group: a symbol's DOM dock and chart dock, either of which may be
    /// missing.
    /// </summary>
    private sealed record SymbolPanelItem
    {
        public Symbol? Symbol { get; init; }

        public IExchangeUserConnection? Connection { get; init; }

        public DockBase? DomDock { get; set; }

        public DockBase? ChartDock { get; set; }

        /// <summary>
        /// The number of records merged into this column, 1 by default; it sets the column's share
        /// of the width.
        /// </summary>
        public int Weight { get; set; } = 1;
    }
}
