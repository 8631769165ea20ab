/*
 * Shows a button in a document dock's tab strip that opens a popup window listing the dock's tabs.
 * When attached under a DocumentDockControl, it recomputes its own visibility whenever the tab
 * strip is resized or the strip's scroll viewer changes its ScrollBarMaximum; anywhere else it
 * simply hides. The button is visible only when the dock has more than one visible dockable and
 * the window view model's GetTabs returns at least one tab. A click opens
 * DocumentTabsSelectorWindow at the button's bottom-right screen corner and keeps the view model's
 * IsWindowExpanded true until that window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using System;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows;
namespace TradeApp.Controls.Docking
{
    public partial class DocumentTabsSelectorControl : UserControl
    {
        private bool _isDocumentDock;
        public DocumentTabsSelectorControl()
        {
            InitializeComponent();
            DataContext = new DocumentTabsSelectorControlViewModel();
        }
        protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            base.OnAttachedToLogicalTree(e);
            // Decided once per attachment by logical ancestry; detach reads this flag to know
            // whether a SizeChanged handler was attached.
            _isDocumentDock = this.FindLogicalAncestorOfType<DocumentDockControl>() != null;

            if (_isDocumentDock)
            {
                var dock = this.FindLogicalAncestorOfType<DocumentTabStrip>();

                var scrollViewer = dock?.FindDescendantOfType<ScrollViewer>();
                if (scrollViewer != null)
                {
                    scrollViewer.PropertyChanged += ScrollViewer_PropertyChanged;
                }
                if(dock != null)
                {
                    dock.SizeChanged += Dock_SizeChanged;
                    return;
                }
            }
            else
            {
                // Panel: hide button (documents visibility)
                IsVisible = false;
            }
        }

        protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            if (_isDocumentDock)
            {
                // No reference to the tab strip is kept from attach, so it is looked up again here
                // to unsubscribe.
                var dock = this.FindLogicalAncestorOfType<DocumentTabStrip>();
                if (dock != null)
                {
                    dock.SizeChanged -= Dock_SizeChanged;
                }
            }

            base.OnDetachedFromLogicalTree(e);
        }

        private void Dock_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            var result = GetDockAndTabs();

            var dock = result.Dockable;
            var tabStrip = result.DocTabStrip;

            // Set documents visibility
            if (dock == null || tabStrip == null)
                return;

            // A null VisibleDockables makes the lifted comparison false, so the button hides; with
            // two dockables but zero tabs from GetTabs it also hides.
            var visible = dock.VisibleDockables?.Count > 1 && DocumentTabsSelectorWindowViewModel.GetTabs(dock, tabStrip, true).Count > 0;

            if (IsVisible != visible)
            {
                var v = visible;
                // The value is copied into v and the assignment is posted to the UI dispatcher, so
                // visibility changes after the current size or property change handler returns
                // rather than inside it.
                Dispatcher.UIThread.Post(() => IsVisible = v);
            }
        }

        private void ShowList_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var result = GetDockAndTabs();
                var dock = result.Dockable;
                var tabStrip = result.DocTabStrip;

                if (dock == null || tabStrip == null
                || DataContext is not DocumentTabsSelectorControlViewModel vm)
                    return;

                vm.IsWindowExpanded = true;

                // Set the window position based on the button's bounds
                var buttonBounds = this.Bounds;
                // The bottom-right corner is converted to screen pixels, and that same point is
                // passed to the window and used as its manual position.
                var buttonScreenPos = this.PointToScreen(new Avalonia.Point(buttonBounds.Right, buttonBounds.Bottom));

                var window = new DocumentTabsSelectorWindow(dock, tabStrip, buttonScreenPos);
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Position = new PixelPoint(buttonScreenPos.X, buttonScreenPos.Y);

                // Clears the expanded flag only when the window closes, so the view model reflects
                // the window's lifetime.
                window.Closed += (s, a) => vm.IsWindowExpanded = false;
                window.Show();
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the window is logged here instead of
                // leaving the click handler.
                TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex);
            }
        }

        // Helper for finding the Dock control
        (DocumentDock? Dockable, DocumentTabStrip? DocTabStrip) GetDockAndTabs()
        {
            // Uses visual ancestors here, while attach and detach use logical ancestors.
            var tabStrip = this.FindAncestorOfType<DocumentTabStrip>(); 
            var documentControl = this.FindAncestorOfType<DocumentControl>();

            if (documentControl?.DataContext is DocumentDock dock)
                return (dock, tabStrip);

            // A tab strip found without a DocumentControl whose DataContext is a DocumentDock
            // still yields (null, null), so callers do nothing.
            return (null, null);
        }

        private void ScrollViewer_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // ScrollBarMaximum changes when the tabs start or stop overflowing the strip, such as
            // when tabs are added or the strip narrows.
            if (e.Property == ScrollViewer.ScrollBarMaximumProperty)
            {
                UpdateVisibility();
            }
        }
    }
}
