using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Tables.Notifications;
using static TradeApp.Core.ProgramCore;
using static TradeApp.Core.ContextMenuManager;
using static TradeApp.Core.Utils.UserControlUtility;
using static TradeApp.ViewModels.Docking.Documents.DomViewModel;

namespace TradeApp.Controls.Docking.Tabs;

/// <summary>
/// Таб окна оповещений
/// </summary>
public partial class AlertsTab : UserControl
{
    #region [ СОБЫТИЯ ]

    private readonly TabAlertedAnimationProcessor _alertedTabManager;

    #endregion

    #region [ ЗАКРЫТЫЕ ]

    private AlertsWindowViewModel? _viewModel;

    private DocumentTabStripItem? _documentTabStripItem;

    #endregion

    #region [ ПУБЛИЧНЫЕ МЕТОДЫ ]

    /// <summary>
    /// Установка состояния события
    /// </summary>
    internal void SetAlertedState()
    {
        _alertedTabManager.SetAlertedState();
    }

    /// <summary>
    /// Сброс состояния события
    /// </summary>
    internal void ResetAlertedState()
    {
        _alertedTabManager.ResetAlertedState();
    }

    /// <summary>
    /// Восстановление состояния события
    /// </summary>
    internal void RestoreAlertedState()
    {
        _alertedTabManager.RestoreAlertedState();
    }

    #endregion

    #region [ ЗАКРЫТЫЕ ]

    /// <summary>
    /// [ ПЕРЕГРУЗКА ] Инициализация компонентов при отображении
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // подключение обработчика события "Сменилась тема..."
        ThemesManager.OnDOMThemeChanged += ThemeChangedEventHandler;

        // The link to the view model, cleared on detach, is set again on re-attach.
        _viewModel?.SetupTab(this);

        // поиск и подключение обработчика события "Необходимо показать контекстное меню"
        DocumentTabStripItem? documentTabStripItem = this.FindAncestorOfType<DocumentTabStripItem>();
        // The tab strip item is a templated ancestor, so it may be absent when attached outside a
        // dock; then no context menu is wired. The handler is unsubscribed on detach.
        if (documentTabStripItem is not null)
            documentTabStripItem.PointerPressed += PointerPressedEventHandler;
        _documentTabStripItem = documentTabStripItem;
    }

    /// <summary>
    /// [ ПЕРЕГРУЗКА ] Инициализация компонентов при закрытии
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // отключение обработчика события "Сменилась тема..."
        ThemesManager.OnDOMThemeChanged -= ThemeChangedEventHandler;

        if (_documentTabStripItem is not null)
            _documentTabStripItem.PointerPressed -= PointerPressedEventHandler;
        _documentTabStripItem = null;

        // отключение ViewModel
        _viewModel?.SetupTab(null);

        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// [ ПЕРЕГРУЗКА ] Установка DataContext
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        _viewModel = DataContext as AlertsWindowViewModel;
        // The view model gets a back reference to this tab; it is cleared with null on detach so a
        // closed tab is not kept alive by it.
        _viewModel?.SetupTab(this);

        // The highlight colour is read again on every DataContext change, so a new view model
        // starts with the current theme's alert background.
        _alertedTabManager.InitAlertedTabBackColor(new SolidColorBrush(DefaultSettings.AlertsTabBackground));
    }

    /// <summary>
    /// Событие "Была нажата кнопка мышью"
    /// Нужно для отображения контекстного меню
    /// </summary>
    private void PointerPressedEventHandler(object? sender, PointerPressedEventArgs a)
    {
        // события нужно обработать только для нажатия правой кнопки мыши
        PointerPoint p = a.GetCurrentPoint(this);
        // Left clicks fall through here, so tab selection and dragging by the dock are left
        // untouched.
        if (!p.IsRightButtonClicked(a.KeyModifiers))
            return;

        // показать контекстное меню
        ContextMenuManager.ShowContextMenu(GetContextMenu(), this, p.Position);
    }

    /// <summary>
    /// Получение контекстного меню таба
    /// </summary>
    private ContextMenuWindow? GetContextMenu()
    {
        // проверка для безопасности
        if (_viewModel is null)
            return null;

        // получение моделей контекстных меню таба
        List<Control> viewModels = new();
        viewModels.AddRange(InitializeBaseContextMenuItems(_viewModel));

        // Manual placement lets the menu manager position the window at the click point instead of
        // centring it.
        return new ContextMenuWindow(viewModels, null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual
        };
    }

    /// <summary>
    /// Событие "Была нажата клавиша"
    /// </summary>
    private void KeyDownEventHandler(object? sender, KeyEventArgs a)
    {
        // введение нового имени
        if (a.Key != Key.Enter) return;

        // выход из режима редактирования имени
        if (DataContext is IRenameViewModel viewModel)
            viewModel.IsRenamingMode = false;
    }

    /// <summary>
    /// Событие "Значение свойства изменилось..."
    /// </summary>
    private void PropertyChangedEventHandler(object? sender, AvaloniaPropertyChangedEventArgs a)
    {
        // проинициализированы ли объекты
        if (TitleTextBox is null)
            return;

        // установка фокуса на текстовое поле, когда оно отображается
        if (a.Property.Name == nameof(IsVisible) && TitleTextBox.IsVisible)
        {
            // Focus and selection run only when the text box becomes visible, i.e. when renaming
            // mode turns on; the caret is placed at the end of the title first, then the whole
            // title is selected.
            Dispatcher.UIThread.Invoke(() =>
            {
                TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
                TitleTextBox.SelectAll();
                TitleTextBox.Focus();
            });
        }

        // выход из режима редактирования имени
        if (a.Property.Name == nameof(IsKeyboardFocusWithin) && !TitleTextBox.IsKeyboardFocusWithin)
        {
            // Losing keyboard focus ends renaming the same way Enter does, so clicking elsewhere
            // commits the typed title.
            if (DataContext is IRenameViewModel viewModel)
                viewModel.IsRenamingMode = false;
        }
    }

    /// <summary>
    /// Событие "Сменилась тема..."
    /// </summary>
    private void ThemeChangedEventHandler(object? sender, TradeApp.Core.DOMThemeChangedEventArgs a)
    {
        // Theme changes pass a fresh brush built from the current settings, so an active highlight
        // follows the new theme.
        _alertedTabManager.OnThemeChanged(new SolidColorBrush(DefaultSettings.AlertsTabBackground));
    }

    /// <summary>
    /// Нажалась кнопка закрытия окна
    /// </summary>
    private void ButtonClick(object? sender, RoutedEventArgs e)
    {
        // Without a view model there is no dockable to close, so the click is ignored.
        if (_viewModel is null) return;

        // закрытие окна таба
        DockingManager.GetFactory().CloseDockable(_viewModel);
    }

    #endregion

    public AlertsTab()
    {
        InitializeComponent();
        // Created after InitializeComponent, so the animation processor sees the named borders
        // already built.
        _alertedTabManager = new TabAlertedAnimationProcessor(this);
    }
}
