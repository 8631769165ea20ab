/*
 * Window title buttons that find the hosting Window through the visual tree, clear docking focus,
 * then close, minimize or toggle full screen on that window.
 */
namespace TradeApp.Controls;

using Avalonia.Controls;
using Avalonia.Interactivity;

/// <summary>
/// macOS-style window buttons (close, minimize, maximize).
/// </summary>
public partial class HeaderMacButtonPanel : UserControl
{
    public HeaderMacButtonPanel()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Gets the parent window.
    /// </summary>
    private Window? ParentWindow => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Toggles only between FullScreen and Normal, so a click from Maximized or Minimized goes to
    /// FullScreen; it returns before clearing focus when no Window hosts the control.
    /// </summary>
    private void OnMaximizeButtonClick(object sender, RoutedEventArgs a)
    {
        if (this.ParentWindow is not { } window)
        {
            return;
        }

        this.ClearFocus(sender, a);
        window.WindowState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    }

    private void OnHideButtonClick(object sender, RoutedEventArgs a)
    {
        this.ClearFocus(sender, a);

        if (this.ParentWindow is { } window)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs a)
    {
        this.ClearFocus(sender, a);
        // Does nothing when the top level is not a Window.
        this.ParentWindow?.Close();
    }

    /// <summary>
    /// Both parameters are ignored; only this control is passed to the docking manager.
    /// </summary>
    private void ClearFocus(object sender, RoutedEventArgs a)
    {
        TradeApp.Core.Docking.DockingManager.ClearFocus(this);
    }
}
