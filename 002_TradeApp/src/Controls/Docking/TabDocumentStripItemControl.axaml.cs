/*
 * Serves as the header of one document tab in the docking strip. On attach it finds the docking
 * library's host tab item, clears that item's own context menu and listens for its pointer
 * presses, so a right click opens a menu built from the bound TabDocumentViewModel. Each data
 * context change stores that view model, hands it this control through SetupTab and sets the alert
 * background brush; theme changes refresh the brush. Detaching removes the theme and pointer
 * handlers again. While renaming, the title box is selected when shown, and Enter or losing focus
 * ends renaming mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Controls.Docking;

public partial class TabDocumentStripItemControl : UserControl, IHighlghtedTab
{
    /// <summary>
    /// Created in the constructor with this control as its target; alert set, reset and theme
    /// refreshes all go through it.
    /// </summary>
    private readonly TabAlertedAnimationProcessor _tabAlertedAnimationProcessor;

    /// <summary>
    /// Null whenever the data context is not a TabDocumentViewModel, which makes the context menu
    /// and close button do nothing.
    /// </summary>
    private TabDocumentViewModel? _tabDocumentModel;

    /// <summary>
    /// Kept so the pointer handler is removed from the same tab item on detach; null while detached
    /// or when no host tab was found.
    /// </summary>
    private Dock.Avalonia.Controls.DocumentTabStripItem? _hostTab;

    public TabDocumentStripItemControl()
    {
        InitializeComponent();

        _tabAlertedAnimationProcessor = new TabAlertedAnimationProcessor(this);
    }

    #region IHighlghtedTab implementation

    public void HighlightTab(bool isHighlighted)
    {
        // The border is looked up by name on each call; if it is not found, the call does nothing.
        if (this.FindControl<Border>("AlertBorder") is { } alertBorder)
            alertBorder.Background = isHighlighted
                ? ColorsUtility.GetBrush("alpha_3_brush")
                : Brushes.Transparent;
    }

    #endregion

    internal void SetAlertedState() =>
        _tabAlertedAnimationProcessor.SetAlertedState(null);

    internal void ResetAlertedState() =>
        _tabAlertedAnimationProcessor.ResetAlertedState(true);

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Null when this control is not inside a DocumentTabStripItem; then only the theme
        // subscription below is made.
        var tab = this.FindAncestorOfType<Dock.Avalonia.Controls.DocumentTabStripItem>();

        // Each attach adds one subscription, so it must stay paired with the unsubscribe on
        // detach.
        ProgramCore.ThemesManager.OnDOMThemeChanged += OnDomThemeChanged;

        if (tab != null)
        {
            // This menu stands in for the docking library's, which would open over it.
            tab.DocumentContextMenu = null;
            tab.PointerPressed += OnTabPointerPressed;
            _hostTab = tab;
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Without this, the themes manager's event would keep a reference to this control after it
        // leaves the tree.
        ProgramCore.ThemesManager.OnDOMThemeChanged -= OnDomThemeChanged;
        if (_hostTab != null)
        {
            _hostTab.PointerPressed -= OnTabPointerPressed;
            _hostTab = null;
        }
        base.OnDetachedFromVisualTree(e);
    }

    // Handle setting up non-initialized tab document
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        _tabDocumentModel = DataContext as TabDocumentViewModel;

        // Runs on every context change, so each new view model receives this control.
        _tabDocumentModel?.SetupTab(this);

        // Uses the same default-settings brush that the theme handler applies later.
        if (_tabDocumentModel != null)
            _tabAlertedAnimationProcessor.InitAlertedTabBackColor(
                new SolidColorBrush(DomViewModel.DefaultSettings.AlertsTabBackground));
    }

    private void OnTabPointerPressed(object? sender, PointerPressedEventArgs a)
    {
        // The position is relative to this control, so the menu opens where the click landed.
        var mouseArgs = a.GetCurrentPoint(this);

        // Only a click that UserControlUtility judges as a right click, given the modifiers, opens
        // the menu.
        if (UserControlUtility.IsRightButtonClicked(mouseArgs, a.KeyModifiers))
        {
            ProgramCore.ContextMenuManager.ShowContextMenu(
                PrepareContextMenu(), this, mouseArgs.Position);
        }
    }

    private void OnDomThemeChanged(object? sender, DOMThemeChangedEventArgs e)
    {
        _tabAlertedAnimationProcessor.OnThemeChanged(
            new SolidColorBrush(DomViewModel.DefaultSettings.AlertsTabBackground));
    }

    private ContextMenuWindow? PrepareContextMenu()
    {
        // With no view model there are no commands to bind, so no menu is built.
        if (_tabDocumentModel == null)
            return null;

        var controls = new List<Control>();
        // Shared base items come first, and the tab's own items are appended after them.
        controls.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_tabDocumentModel));
        // The tab's own commands: rename, clone and close all (each takes this tab).
        controls.Add(new ContextMenuItem { Name = "RenameTabMenuItem", ItemText = { Text = ProgramCore.Localizer["RenameTabCommand"] },
            Command = _tabDocumentModel.RenameCommand });
        controls.Add(new ContextMenuItem { Name = "CloneTabMenuItem", ItemText = { Text = ProgramCore.Localizer["CloneTabCommand"] },
            Command = _tabDocumentModel.CloneCommand, CommandParameter = _tabDocumentModel });
        controls.Add(new ContextMenuItem { Name = "CloseAllTabsMenuItem", ItemText = { Text = ProgramCore.Localizer["CloseAllTabsCommand"] },
            Command = _tabDocumentModel.CloseAllCommand, CommandParameter = _tabDocumentModel });

        // Manual placement leaves positioning to the caller, which passes the click position.
        var contextMenu = new ContextMenuWindow(controls) { WindowStartupLocation = WindowStartupLocation.Manual };

        return contextMenu;
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs a)
    {
        if (_tabDocumentModel == null)
            return;

        // The docking factory closes the tab, with the view model as the dockable.
        ProgramCore.DockingManager.GetFactory().CloseDockable(_tabDocumentModel);
    }

    private void OnKeyDown(object? sender, KeyEventArgs a)
    {
        // Any key other than Enter leaves renaming mode unchanged.
        if (a.Key != Key.Enter)
            return;

        if (DataContext is IRenameViewModel renameViewModel) 
            renameViewModel.IsRenamingMode = false;
    }

    private void InitializeOnActivated()
    {
        // The caret moves to the end before SelectAll; for "Tab 1" it goes to 5, then the whole
        // title is selected so typing replaces it.
        TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
        TitleTextBox.SelectAll();
        TitleTextBox?.Focus();
    }

    private void OnTabPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a)
    {
        if (TitleTextBox is null)
            return;

        switch (a.Property.Name)
        {
            case "IsVisible" when TitleTextBox.IsVisible:
            {
                // Invoke runs the setup synchronously on the UI thread before the handler returns.
                Avalonia.Threading.Dispatcher.UIThread.Invoke(InitializeOnActivated);
                break;
            }
            // When focus leaves the title box, renaming ends just as it does on Enter.
            case "IsKeyboardFocusWithin" when !TitleTextBox.IsKeyboardFocusWithin:
            {
                if (DataContext is IRenameViewModel renameViewModel)
                    renameViewModel.IsRenamingMode = false;

                break;
            }
        }
    }
}
