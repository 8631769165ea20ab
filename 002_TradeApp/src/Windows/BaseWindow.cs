/*
 * Window base that follows app theme changes by repainting its background from the shared main
 * brush, and drops its theme subscription when closing so the manager no longer references it.
 */
using System;
using Avalonia.Media;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;

namespace TradeApp.Windows;

public class BaseWindow : Avalonia.Controls.Window
{
    public BaseWindow()
    {
        ThemesManager.OnAppThemeChanged += OnThemesChangedHandler;
    }
    
    protected override void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
    {
        ThemesManager.OnAppThemeChanged -= OnThemesChangedHandler;
        base.OnClosing(e);
    }

    private void OnThemesChangedHandler(object sender, EventArgs a)
    {
        Background = ColorsUtility.GetBrush("main_bg_brush");
    }
}
