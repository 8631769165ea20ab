/*
 * A settings window opened from a chart window that edits a LazyScalpSettings object through a
 * view model built from it. The constructor sizes the window for the screen at the owner's
 * position. When the window leaves the visual tree, the view model is disposed. The instruments
 * button shows a symbols selector inside a ContextMenuWindow. The popup's Opened and OnHide
 * handlers keep the view model's IsSymbolsSelectorOpen flag in step and then unsubscribe
 * themselves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Linq;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels.Controls.VChart.Settings;
using TradeApp.Windows.ChartNew;

namespace TradeApp.Controls.VChart.Settings;

internal sealed partial class VChartLazyScalpSettingsWindow : Window
{
    private readonly ChartWindowNew chartOwner;

    public VChartLazyScalpSettingsWindow(ChartWindowNew chartOwner, LazyScalpSettings settings, PixelPoint ownerPosition) : base()
    {
        InitializeComponent();

        this.chartOwner = chartOwner;


        // The screen is found from the owner's position, so the height adapts to the monitor the
        // chart window is on.
        var screen = UserControlUtility.GetScreen(this, ownerPosition);
        UserControlUtility.SetAdaptiveHeight(this, screen, MinHeight, MaxHeight, 0.8);

        DataContext = new VChartLazyScalpSettingsWindowViewModel(settings);
    }

    private VChartLazyScalpSettingsWindowViewModel? ViewModel => DataContext as VChartLazyScalpSettingsWindowViewModel;


    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Switching to Manual first means the assignment to Height is a real change, which makes
        // the window re-fit its height to the loaded content.
        this.SizeToContent = SizeToContent.Manual;
        this.SizeToContent = SizeToContent.Height;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        // The view model created in the constructor is released here.
        ViewModel?.Dispose();
    }

    #region handlers

    private void PanelPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs _) => BeginMoveDrag(_);

    private void OnWindowKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            // Posting defers Close until the key event has finished being handled.
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }
    }

    private void InstrumentsSelectorButton_OnClick(object? sender, RoutedEventArgs _)
    {
        var viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        // Both coordinates come from the bottom edge, so with a bottom-left of (100, 400) the menu
        // is placed at (115, 405).
        var pointX = Bounds.BottomLeft.X + 15;
        var pointY = Bounds.BottomRight.Y + 5;
        var point = new Avalonia.Point(pointX, pointY);

        TradeApp.Core.ProgramCore.ContextMenuManager.ShowContextMenu(a =>
        {
            // The view model is read again because the factory may run after it has been cleared.
            var viewModel = ViewModel;
            if (viewModel is null)
            {
                return null;
            }

            var control = new Controls.SymbolsSelector.SymbolsSelectorControl
            {
                DataContext = viewModel.SymbolsSelectorViewModel,
            };

            viewModel.SymbolsSelectorViewModel.UpdateOwner(control);

            var window = new ContextMenuWindow(
                [control],
                this,
                chartOwner.ViewModel,
                a)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                AllowVerticalResizing = true,
                SizeToContent = SizeToContent.Width,
                MinHeight = 66,
                Height = ConfigManager.General.SymbolsSelectorHeight,
            };

            window.SetZeroPadding();

            // These subscriptions are removed in OnWindowHide.
            window.Opened += OnWindowOpened;
            window.OnHide += OnWindowHide;

            return window;
        }, this, point, viewModel.SymbolsSelectorId);
    }

    private void OnWindowOpened(object? sender, EventArgs _)
    {
        if (ViewModel is not null)
        {
            ViewModel.IsSymbolsSelectorOpen = true;
        }
        var window = (ContextMenuWindow)sender!;
        // The panel may hold other controls, so the selector is found by type, and nothing happens
        // if it is absent.
        var control = window.ControlsPanel.Children.FirstOrDefault(item => item is Controls.SymbolsSelector.SymbolsSelectorControl) as Controls.SymbolsSelector.SymbolsSelectorControl;
        control?.OnOpen();
    }

    private void OnWindowHide(object? sender, RoutedEventArgs a)
    {
        var window = (ContextMenuWindow)sender!;
        // Unsubscribing here stops a hidden popup from keeping this window's handlers attached.
        window.Opened -= OnWindowOpened;
        window.OnHide -= OnWindowHide;

        if (ViewModel is not null)
        {
            ViewModel.IsSymbolsSelectorOpen = false;
        }
    }

    #endregion
}
