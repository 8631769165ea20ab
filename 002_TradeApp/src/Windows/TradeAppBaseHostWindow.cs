using Avalonia;
using Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using ReactiveUI;

namespace TradeApp.Windows;

/// <summary>
/// A themed window that hosts a view model and, as the docking host of a dock window (the factory's
/// host window locator makes these), shows that window's layout: ViewModel and DataContext follow
/// each other, as in ReactiveUI's ReactiveWindow.
/// </summary>
public class TradeAppBaseHostWindow<TViewModel> : BaseWindow, IViewFor<TViewModel>, IHostWindow where TViewModel : class
{
    public static readonly StyledProperty<TViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<TradeAppBaseHostWindow<TViewModel>, TViewModel?>(nameof(ViewModel));

    public TradeAppBaseHostWindow()
    {
        // A view model set in either place shows in the other.
        this.GetObservable(DataContextProperty).Subscribe(value => ViewModel = value as TViewModel);
        this.GetObservable(ViewModelProperty).Subscribe(value =>
        {
            if (value is not null && !ReferenceEquals(DataContext, value))
                DataContext = value;
        });
    }

    public TViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (TViewModel?)value;
    }

    #region IHostWindow

    public IHostWindowState? HostWindowState => null;

    public bool IsTracked { get; set; }

    public IDockWindow? Window { get; set; }

    public void Present(bool isDialog)
    {
        // A presented host is one of its factory's host windows (the docking manager finds the active window among them).
        if (Window?.Factory is { } factory && !factory.HostWindows.Contains(this))
            factory.HostWindows.Add(this);
        if (!IsVisible)
            Show();
    }

    public void Exit()
    {
        Window?.Factory?.HostWindows.Remove(this);
        IsTracked = false;
        Close();
    }

    public void SetPosition(double x, double y)
    {
        if (!double.IsNaN(x) && !double.IsNaN(y))
            Position = new PixelPoint((int)x, (int)y);
    }

    public void GetPosition(out double x, out double y)
    {
        x = Position.X;
        y = Position.Y;
    }

    public void SetSize(double width, double height)
    {
        if (!double.IsNaN(width))
            Width = width;
        if (!double.IsNaN(height))
            Height = height;
    }

    public void GetSize(out double width, out double height)
    {
        width = Bounds.Width;
        height = Bounds.Height;
    }

    public void SetTitle(string? title) => Title = title;

    /// <summary>The markup binds the dock window's Layout, so the dock window is the view model.</summary>
    public void SetLayout(IDock layout)
    {
        if (Window is TViewModel viewModel)
            ViewModel = viewModel;
    }

    public void SetActive() => Activate();

    public DockWindowState GetWindowState() => WindowState switch
    {
        Avalonia.Controls.WindowState.Minimized => DockWindowState.Minimized,
        Avalonia.Controls.WindowState.Maximized => DockWindowState.Maximized,
        Avalonia.Controls.WindowState.FullScreen => DockWindowState.FullScreen,
        _ => DockWindowState.Normal,
    };

    public void SetWindowState(DockWindowState windowState) => WindowState = windowState switch
    {
        DockWindowState.Minimized => Avalonia.Controls.WindowState.Minimized,
        DockWindowState.Maximized => Avalonia.Controls.WindowState.Maximized,
        DockWindowState.FullScreen => Avalonia.Controls.WindowState.FullScreen,
        _ => Avalonia.Controls.WindowState.Normal,
    };

    #endregion
}
