/*
 * Provides the header of a deals table tab in a docking layout. When attached, it finds the
 * enclosing tab strip item and listens for pointer presses there to show a right-click context
 * menu built from the cached view model. When detached, it removes that handler. Data context
 * changes refresh the cached view model, which the close button and the menu both depend on. A
 * title text box handles renaming: when it appears it takes focus with its text selected, and
 * pressing Enter or losing focus ends renaming mode.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Docking.Tabs.Tables.TradingTables;

public partial class DealsTableTab : UserControl
{
    // Члены
    private DealsTableViewModel _vm;
    /// <summary>
    /// Tab strip item the press handler was added to, kept so the same instance can be unsubscribed
    /// on detach.
    /// </summary>
    private DocumentTabStripItem _parentTab;

    // Конструктор
    public DealsTableTab()
    {
        InitializeComponent();
    }

    ///<summary>Действия при присоединении дочерних элементов</summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Обработка нажатия на вкладке
        DocumentTabStripItem parent = this.FindAncestorOfType<DocumentTabStripItem>();
        // If the control is not inside a tab strip item, no right-click menu is wired.
        if (parent is not null)
            parent.PointerPressed += OnParentPointerPressed;
        _parentTab = parent;
    }

    ///<summary>Действия при отсоединении от визуального дерева</summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        // Each attach adds the handler again, so without this removal a detach followed by a
        // reattach would show two menus per click.
        if (_parentTab is not null)
            _parentTab.PointerPressed -= OnParentPointerPressed;
        _parentTab = null;
    }

    ///<summary>Действия при изменении контекста данных</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // This is null when the context is of another type, and the close button and context menu
        // then do nothing.
        _vm = DataContext as DealsTableViewModel;
    }

    ///<summary>Обработка нажатия на контроле вкладки</summary>
    private void OnParentPointerPressed(object sender, PointerPressedEventArgs a)
    {
        // Обработка события ПКМ
        PointerPoint pointer = a.GetCurrentPoint(this);
        // The position is taken relative to this control, so the menu opens where the tab was
        // clicked.
        if (UserControlUtility.IsRightButtonClicked(pointer, a.KeyModifiers))
            ProgramCore.ContextMenuManager.ShowContextMenu(GetContextMenu(), this,
                pointer.Position, null);
    }

    ///<summary>Нажатие на клавишу на поле заголовка вкладки</summary>
    private void OnTextBoxKeyDown(object sender, KeyEventArgs a)
    {
        // Only Enter ends renaming; other keys reach the text box as normal input.
        if (a.Key != Key.Enter) return;
        if (DataContext is IRenameViewModel viewModel)
            viewModel.IsRenamingMode = false;
    }

    ///<summary>Изменение вида поля заголовка вкладки</summary>
    private void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs a)
    {
        if (TitleTextBox is null) return;

        // One handler serves two property changes, told apart by property name.
        if (string.Equals(a.Property.Name, "IsVisible", StringComparison.Ordinal))
        {
            if (TitleTextBox.IsVisible)
            {
                // When the box appears, the caret moves to the end, all text is selected and the
                // box takes focus, so typing replaces the whole title.
                Dispatcher.UIThread.Invoke(() =>
                {
                    TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
                    TitleTextBox.SelectAll();
                    TitleTextBox?.Focus();
                });
            }
        }
        else if (string.Equals(a.Property.Name, "IsKeyboardFocusWithin", StringComparison.Ordinal))
        {
            // Losing keyboard focus, for example by clicking elsewhere, ends renaming just as
            // Enter does.
            if (!TitleTextBox.IsKeyboardFocusWithin)
            {
                if (DataContext is IRenameViewModel viewModel)
                    viewModel.IsRenamingMode = false;
            }
        }
    }

    ///<summary>Нажатие на кнопку закрытия вкладки</summary>
    private void OnCloseButtonClick(object sender, RoutedEventArgs a)
    {
        if (_vm is null) return;
        // Closing goes through the dock factory, so the layout itself removes the document.
        ProgramCore.DockingManager.GetFactory().CloseDockable(_vm);
    }

    ///<summary>Получить контекстное меню для вкладки</summary>
    private ContextMenuWindow GetContextMenu()
    {
        // Обработка значений
        if (_vm is null) return null;

        List<Control> items = [];
        // The menu holds only the base items built for the view model.
        items.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_vm));

        // Формирование конечного меню
        ContextMenuWindow contextMenu = new(items);
        // Manual placement means the window's position is set explicitly rather than by a startup
        // rule.
        contextMenu.WindowStartupLocation = WindowStartupLocation.Manual;

        return contextMenu;
    }
}
