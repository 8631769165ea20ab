/*
 * A user control that pops up a ContextMenuWindow holding its Controls list, either at once on
 * click or after the pointer hovers for 250 ms. Leaving the control before the delay cancels the
 * pending show. The popup window is created on first show and reused afterwards. Showing it sets
 * the :open pseudo-class and raises MenuOpened, and detaching cancels any pending timer and closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.Core.Interfaces;

namespace TradeApp.Controls;

[PseudoClasses(":open")]
public partial class ContextMenuRoot : UserControl, IContextMenuRoot
{
    /// <summary>
    /// Bubbling routed event raised after the popup is shown, so ancestors can react to the menu
    /// opening.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> MenuOpenedEvent =
    RoutedEvent.Register<ContextMenuRoot, RoutedEventArgs>(nameof(OnMenuOpened), RoutingStrategies.Bubble);

    public event EventHandler<RoutedEventArgs> OnMenuOpened
    {
        add => AddHandler(MenuOpenedEvent, value);
        remove => RemoveHandler(MenuOpenedEvent, value);
    }

    /// <summary>
    /// Hover-delay timer source; null when no hover show is pending.
    /// </summary>
    private CancellationTokenSource cts;

    /// <summary>
    /// Built on first show with the Controls list of that moment, then reused.
    /// </summary>
    private ContextMenuWindow ctWindow;

    List<Control> _controls;

    public List<Control> Controls {
        get { return _controls; }
        private set { _controls = value; }
    }

    public ContextMenuRoot() : base()
    {
        this.InitializeComponent();
        Controls = new List<Control>();
    }

    private bool IsVisibleMenu() => ctWindow != null && ctWindow.IsVisible;

    public void HideContextMenu()
    {
        PseudoClasses.Remove(":open");
        ctWindow?.HideMenu();
    }

    public void CloseMenuWindow()
    {
        ctWindow?.CloseMenuWindow();
    }

    public bool CheckContextMenuActive()
    {
        return ctWindow != null && ctWindow.CheckActive();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
        }
        Controls = null;
        ctWindow?.CloseMenuWindow();
        base.OnDetachedFromVisualTree(e);
    }

    private void ShowMenu()
    {
        // Shows nothing unless this control's top level is a ContextMenuWindow, which also becomes
        // the popup's parent.
        if (TopLevel.GetTopLevel(this) is not ContextMenuWindow window)
            return;

        if (IsVisibleMenu())
            return;

        if (ctWindow == null)
        {
            ctWindow = new ContextMenuWindow(Controls, window)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Background = window.Background,
                Foreground = window.Foreground,
            };
        }

        // Anchors the popup at this control's right edge, 5 px above RootButton's top, in screen
        // coordinates; e.g. Width 200 and RootButton.Y 10 give local point (199, 5).
        var pos = this.PointToScreen(new Point(Bounds.Width-1, RootButton.Bounds.Y - 5));
        ctWindow.ShowWindow(pos);
        PseudoClasses.Add(":open");
        this.RaiseEvent(new RoutedEventArgs(MenuOpenedEvent));
    }

    private void OnPointerClick(object sender, RoutedEventArgs a)
    {
        if (Controls.Count == 0)
            return;
        // Drops a pending hover show so the menu opens immediately.
        cts?.Cancel();
        ShowMenu();
    }

    private void OnPointerEntered(object sender, PointerEventArgs a)
    {
        if (Controls.Count == 0)
            return;
        
        if (IsVisibleMenu())
            return;

        cts = new CancellationTokenSource();
        var token = cts.Token;
        // Sleeps off the UI thread, rechecks the token after the delay, then posts ShowMenu back
        // to the UI thread where window work must run.
        var t = new Task(() =>
        {
            System.Threading.Thread.Sleep(250);
            if (!token.IsCancellationRequested)
                Dispatcher.UIThread.Post(ShowMenu);
        }, token);
        t.Start();
    }

    private void OnPointerLeave(object sender, PointerEventArgs a)
    {
        if (Controls.Count == 0)
            return;

        // No hover show is pending, so there is nothing to cancel.
        if (cts == null)
            return;
        cts.Cancel();
        cts.Dispose();
        cts = null;
    }
}
