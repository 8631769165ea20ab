/*
 * Supplies minimize, maximize/restore and close buttons for a custom window header, acting on
 * whichever Window hosts the control. The constructor reads two icon geometries from application
 * resources for the current theme and wraps them in Path shapes. The maximize button's content
 * swaps between these shapes whenever the host window's WindowState changes. Each click first
 * clears docking focus, then changes the window state or closes the window. Theme changes refill
 * both paths with the current icon brush, and the theme and window subscriptions are removed when
 * the control leaves the logical tree.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;

using Avalonia.Markup.Xaml;
using CommunityToolkit.HighPerformance;
using System.Diagnostics.CodeAnalysis;
using TradeApp.Core.Docking;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.LogicalTree;


namespace TradeApp.Controls;

public partial class HeaderWinButtonPanel : UserControl
{
    /// <summary>
    /// Built from the "window-minimize" geometry and shown in the maximize button while the host
    /// window is maximized.
    /// </summary>
    private readonly Path _maximizedButtonPath;
    /// <summary>
    /// Built from the "window-maximize" geometry and shown in every other window state.
    /// </summary>
    private readonly Path _minimizedButtonPath;

    public HeaderWinButtonPanel()
    {
        InitializeComponent();
        ThemesManager.OnAppThemeChanged += ThemesManager_OnAppThemeChanged;

        // Uses the configured theme when one is set, otherwise the variant the application
        // currently shows, so the resources resolve for the matching theme.
        var theme = ConfigManager.General.Theme is { } value
            ? TradeApp.Core.Configuration.ConfigManager.GetAvaloniaTheme(value)
            : Application.Current.ActualThemeVariant;

        // The boolean results are not checked, so the null-forgiving casts below depend on both
        // keys resolving to Geometry values.
        Application.Current.Resources.TryGetResource("window-minimize", theme, out var headerWinMinimized);
        Application.Current.Resources.TryGetResource("window-maximize", theme, out var headerWinMaximized);

        _maximizedButtonPath = new Path { Data = (Avalonia.Media.Geometry)headerWinMinimized! };
        _maximizedButtonPath.Fill = ColorsUtility.GetBrush("icon_1_brush");

        _minimizedButtonPath = new Path { Data = (Avalonia.Media.Geometry)headerWinMaximized! };
        _minimizedButtonPath.Fill = ColorsUtility.GetBrush("icon_1_brush");
    }

    public string CloseButtonAutomationId
    {
        get => GetValue(CloseButtonAutomationIdProperty);
        set => SetValue(CloseButtonAutomationIdProperty, value);
    }

    public static readonly StyledProperty<string?> CloseButtonAutomationIdProperty =
        AvaloniaProperty.Register<HeaderWinButtonPanel, string?>(nameof(CloseButtonAutomationId));

    /// <summary>
    /// Resolved on each access through the top level, and null while the control is not hosted in a
    /// Window.
    /// </summary>
    private Window? AssocWindow => TopLevel.GetTopLevel(this) as Window;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // The window subscription is made only if a host window is found at attach time.
        if (AssocWindow != null)
            AssocWindow.PropertyChanged += OnAssocWindowPropertyChanged;
    }

    /// <summary>
    /// Removes both the theme handler added in the constructor and the window handler added on
    /// attach.
    /// </summary>
    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        ThemesManager.OnAppThemeChanged -= ThemesManager_OnAppThemeChanged;

        if (AssocWindow != null)
            AssocWindow.PropertyChanged -= OnAssocWindowPropertyChanged;

        base.OnDetachedFromLogicalTree(e);
    }

    [SuppressMessage("Code Style", "IDE0060:Remove unused parameter", Justification = "Обработчик")]
    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (AssocWindow == null)
            return;

        ClearFocus(sender, e);
        // Maximized goes to Normal, while Normal or Minimized goes to Maximized.
        AssocWindow.WindowState = AssocWindow.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    [SuppressMessage("Code Style", "IDE0060:Remove unused parameter", Justification = "Обработчик")]
    private void OnAssocWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Reacts only to WindowState, matched by property name, and ignores every other window
        // property change.
        if (!string.Equals(e.Property.Name, nameof(Window.WindowState), StringComparison.Ordinal))
            return;

        if (AssocWindow == null)
            return;

        MaximizeButton.Content = AssocWindow.WindowState == WindowState.Maximized
            ? _maximizedButtonPath
            : _minimizedButtonPath;
    }

    [SuppressMessage("Code Style", "IDE0060:Remove unused parameter", Justification = "Обработчик")]
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        ClearFocus(sender, e);

        if (AssocWindow != null)
        {
            AssocWindow.WindowState = WindowState.Minimized;
        }
    }

    [SuppressMessage("Code Style", "IDE0060:Remove unused parameter", Justification = "Обработчик")]
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        ClearFocus(sender, e);

        AssocWindow?.Close();
    }

    /// <summary>
    /// sender and e are not used, and focus is cleared through DockingManager for this control.
    /// </summary>
    private void ClearFocus(object? sender, RoutedEventArgs e) => Core.Docking.DockingManager.ClearFocus(this);

    private void ThemesManager_OnAppThemeChanged(object? sender, EventArgs e)
    {
        // Only the brush is re-read when the theme changes, so the geometries loaded in the
        // constructor stay as they were.
        _maximizedButtonPath.Fill = ColorsUtility.GetBrush("icon_1_brush");
        _minimizedButtonPath.Fill = ColorsUtility.GetBrush("icon_1_brush");
    }
}
