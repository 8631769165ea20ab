/*
 * Code-behind for a control hosting a NotificationsTable. ViewModel follows DataContext, and
 * detaching from the visual tree triggers Dispose. Dispose clears the view model's OwnerControl
 * when it is this control, then disposes the table.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using System;
using TradeApp.Controls.Tables.Notifications.Notifications;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Windows.Tables.Notifications;

internal sealed partial class NotificationsWindow : UserControl, IWindow, IDisposable
{
    public NotificationsWindow()
    {
        InitializeComponent();
    }

    public NotificationsTable TableControl => NotificationsTable;
    public HotkeyType HotkeyType => HotkeyType.NotificationsTable;
    private NotificationsTableViewModel? ViewModel { get; set; }

    public void Dispose()
    {
        // An OwnerControl that points elsewhere is left as it is, and ViewModel stays set in that
        // case.
        if (ViewModel != null && Equals(ViewModel?.OwnerControl, this))
        {
            ViewModel.OwnerControl = null;
            ViewModel = null;
        }
        NotificationsTable.Dispose();
        GC.SuppressFinalize(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Any DataContext of another type sets ViewModel to null.
        ViewModel = DataContext as NotificationsTableViewModel;
        base.OnDataContextChanged(e);
    }
}
