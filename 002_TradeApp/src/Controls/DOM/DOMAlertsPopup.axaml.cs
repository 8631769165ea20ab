/*
 * A popup for the DOM view that sends team alerts and lets the user pick the target team from a
 * nested menu window. The constructor builds a DOMAlertsPopupViewModel from the DomViewModel, and
 * OnDataContextChanged caches it for the handlers. Pressing an alert button sends that alert for
 * the selected team, then closes the popup through the shared ContextMenuManager using
 * TeamAlertsMenuId. The Teams button toggles a child ContextMenuWindow filled from the view
 * model's Teams and placed beside this control. The ":open" pseudo-class and MenuOpenedEvent mark
 * when that submenu is shown.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.ViewModels.Controls.DOM.TeamAlerts;
using TradeApp.ViewModels.Docking.Documents;

namespace  TradeApp.Controls.DOM;

internal sealed partial class DOMAlertsPopup : UserControl, IContextMenuRoot
{
    /// <summary>
    /// Bubbles up from this control each time the teams submenu is shown, so ancestors can react;
    /// OpenMenu raises it as its last step.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> MenuOpenedEvent =
        RoutedEvent.Register<ContextMenuRoot, RoutedEventArgs>(nameof(OnMenuOpened), RoutingStrategies.Bubble);

    private DomViewModel _domViewModel;
    private TradeApp.ViewModels.Controls.DOM.TeamAlerts.DOMAlertsPopupViewModel _viewModel;
    private ContextMenuWindow? _contextMenu;
    private List<Control> _controls;

    public DOMAlertsPopup(DomViewModel domViewModel)
    {
        InitializeComponent();
        _domViewModel = domViewModel;
        // Setting DataContext runs OnDataContextChanged, which stores this same instance in
        // _viewModel.
        DataContext = new DOMAlertsPopupViewModel(domViewModel);
        Controls = [];
    }

    public event EventHandler<RoutedEventArgs> OnMenuOpened
    {
        add => AddHandler(MenuOpenedEvent, value);
        remove => RemoveHandler(MenuOpenedEvent, value);
    }

    public List<Control> Controls { get => _controls; private set => _controls = value; }
    /// <summary>
    /// False both when no submenu has been created and when one exists but is hidden.
    /// </summary>
    private bool IsMenuWindowOpened => _contextMenu?.IsVisible == true;

    public void HideContextMenu()
    {
        // Removing the pseudo-class lets styles show the closed state; the window is only hidden
        // here.
        PseudoClasses.Remove(":open");
        _contextMenu?.HideMenu();
    }

    public void CloseMenuWindow()
    {
        _contextMenu?.CloseMenuWindow();
    }

    public bool CheckContextMenuActive()
    {
        // Returns false while no submenu has been created yet.
        return _contextMenu is not null && _contextMenu.CheckActive();
    }

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The as-cast yields null for any other type, so the handlers read _viewModel with
        // null-conditional access.
        _viewModel = DataContext as DOMAlertsPopupViewModel;
    }

    private void OnSwitchTeam(object sender, KeyEventArgs a)
    {
        if (a.Key == Key.Escape)
        {
            // Escape closes the whole alerts popup through the shared manager, not just the
            // submenu; marking it handled stops further key processing.
            TradeApp.Core.ProgramCore.ContextMenuManager.CloseContextMenu(_domViewModel.TeamAlertsMenuId);
            a.Handled = true;
        }
    }

    /// <summary>
    /// Send team command
    /// </summary>
    private void SendTeamCommand(object sender, RoutedEventArgs a)
    {
        if (sender is not Button btn)
        {
            return;
        }

        // Null when there is no view model or no team is selected; the alert is then skipped, but
        // the popup still closes below.
        var teamId = _viewModel?.SelectedTeam?.TeamUuid;
        if (teamId is not null)
        {
            // Each alert button carries the template it was generated for as its DataContext.
            if (btn.DataContext is BraroroTeamAlertTemplate teamAlert)
            {
                _domViewModel.SendTeamAlert(teamAlert, teamId);
            }
        }

        TradeApp.Core.ProgramCore.ContextMenuManager.CloseContextMenu(_domViewModel.TeamAlertsMenuId);
    }

    /// <summary>
    /// Open Teams Menu
    /// </summary>
    private void OpenTeamsMenu(object sender, RoutedEventArgs a)
    {
        // A second press on the Teams button hides an open submenu instead of opening another.
        if (IsMenuWindowOpened)
        {
            HideContextMenu();
            return;
        }

        OpenMenu();
    }

    private void OpenMenu()
    {
        // The popup must be hosted in a ContextMenuWindow, whose background and foreground the
        // submenu copies.
        if (TopLevel.GetTopLevel(this) is not ContextMenuWindow root)
            return;

        if (IsMenuWindowOpened)
            return;

        // The items are rebuilt on every open, so the check mark follows the current selection.
        FillControls();
        _contextMenu = new ContextMenuWindow(Controls, root) 
        { 
            WindowStartupLocation = WindowStartupLocation.Manual, 
            Background = root.Background,
            SizeToContent = SizeToContent.WidthAndHeight,
            Foreground = root.Foreground, 
        };

        // Example: with a width of 200 and TeamsBtn at Y 40, the local point is (201, 35), one
        // pixel past the right edge, then converted to screen coordinates.
        var point = this.PointToScreen(new Point(Bounds.Width + 1, TeamsBtn.Bounds.Y - 5));
        _contextMenu.ShowWindow(point);
        PseudoClasses.Add(":open");
        RaiseEvent(new RoutedEventArgs(MenuOpenedEvent));
    }

    private void FillControls()
    {
        var dataContext = _viewModel;
        // Clearing first keeps items from piling up across opens; without a view model the list
        // stays empty.
        Controls.Clear();
        if (dataContext is not null)
        {
            foreach(var t in dataContext.Teams)
            {
                // The selected team gets the text_01 brush and a check icon; the others get
                // text_03 and no icon.
                var selected = t == dataContext.SelectedTeam;
                var block = new ContextMenuItem
                {
                    ItemText = { Text = t.Title, Foreground = selected ? ColorsUtility.GetBrush("text_01_brush") : ColorsUtility.GetBrush("text_03_brush") },
                    IconPath = { Data = selected ? PathsProvider.GetPath("check") as Geometry: null, Fill = ColorsUtility.GetBrush("text_01_brush") },
                    Command = dataContext.SelectAlertTeamCommand,
                    CommandParameter = t,
                    CloseContextMenuOnClick = false
                };

                Controls.Add(block);
            }
        }
    }
}
