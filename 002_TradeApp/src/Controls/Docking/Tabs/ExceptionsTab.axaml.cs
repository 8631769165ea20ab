/*
 * A dock tab view that works on a NotificationsTableViewModel taken from its DataContext. When
 * attached, it subscribes to pointer presses on its enclosing tab header so that a right-click
 * opens a context menu built from that view model. It removes that subscription when detached. It
 * also ends inline title renaming through IRenameViewModel when Return is pressed or the title box
 * loses keyboard focus. The close button closes the view model's dockable through the docking
 * factory.
 */
namespace TradeApp.Controls.Docking.Tabs;

using Avalonia;
using Avalonia.Input;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.ViewModels.Docking;
using System;
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Threading;

using Dock.Model;
using Dock.Avalonia.Controls;

#pragma warning disable CA1416

public partial class ExceptionsTab : UserControl
{
    #region Fields

    /// <summary>
    /// Null whenever DataContext is another type, which turns the context menu and close button
    /// into no-ops.
    /// </summary>
    private NotificationsTableViewModel? _notificationsTableViewModel;

    /// <summary>
    /// Kept so the PointerPressed handler can be removed from the same header on detach.
    /// </summary>
    private DocumentTabStripItem? _documentTabStripItem;

    #endregion


    #region Constructors, Destructors

    public ExceptionsTab()
    {
        this.InitializeComponent();
    }

    #endregion


    #region Override methods

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // The tab header is an ancestor of this control; if none is found, right-click shows no
        // menu.
        var dockableChild = this.FindAncestorOfType<DocumentTabStripItem>() ;

        if (dockableChild != null)
        {
            dockableChild.PointerPressed += OnPointerPressed ;
            _documentTabStripItem = dockableChild;
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_documentTabStripItem != null)
        {
            // Unsubscribing stops the header from calling into a detached control and prevents a
            // second subscription on re-attach.
            _documentTabStripItem.PointerPressed -= OnPointerPressed;
            _documentTabStripItem = null;
        }

        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        _notificationsTableViewModel = this.DataContext as NotificationsTableViewModel;
    }

    #endregion


    #region Event handlers

    private void OnPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // The position is relative to this control and becomes the menu's location.
        var point = args.GetCurrentPoint(this);

        if (UserControlUtility.IsRightButtonClicked(point, args.KeyModifiers))
        {
            ProgramCore.ContextMenuManager.ShowContextMenu(CreateContextMenu(), this, point.Position);
        }
    }

    /// <summary>
    /// Returns null when no NotificationsTableViewModel is set, otherwise a menu holding only the
    /// base items.
    /// </summary>
    private ContextMenuWindow? CreateContextMenu()
    {
        if (_notificationsTableViewModel == null)
        {
            return null;
        }

        var contextMenuItems = new List<Control>();

        contextMenuItems.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_notificationsTableViewModel));

        // Manual startup location keeps the window from placing itself, leaving positioning to the
        // caller.
        return new ContextMenuWindow(contextMenuItems)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
    }

    private void TitleTextBox_KeyDown(object? sender, KeyEventArgs args)
    {
        // Only Return commits a rename; other keys fall through untouched.
        if (args.Key != Key.Return)
        {
            return;
        }

        if (DataContext is IRenameViewModel renamingViewModel)
        {
            renamingViewModel.IsRenamingMode = false;
        }
    }

    private void TitleTextBox_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (TitleTextBox == null)
        {
            return;
        }

        if (string.Equals(args.Property.Name, nameof(IsVisible)) == true
           && TitleTextBox.IsVisible == true)
        {
            // For text "Errors", the caret moves to 6, the whole text is then selected, and focus
            // lets typing replace it.
            Dispatcher.UIThread.Invoke(() =>
            {
                TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
                TitleTextBox.SelectAll();
                TitleTextBox?.Focus();
            });
        }

        // Losing focus ends renaming the same way Return does.
        if (string.Equals(args.Property.Name, nameof(TitleTextBox.IsKeyboardFocusWithin)) == true
            && TitleTextBox.IsKeyboardFocusWithin == false)
        {
            if (DataContext is IRenameViewModel renamingViewModel)
            {
                renamingViewModel.IsRenamingMode = false;
            }
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs args)
    {
        if (_notificationsTableViewModel == null)
        {
            return;
        }

        // The view model itself is the dockable that the factory closes.
        ProgramCore.DockingManager.GetFactory().CloseDockable(_notificationsTableViewModel);
    }

    #endregion
}
