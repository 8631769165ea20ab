/*
 * Builds resource brushes whose colors track dynamic color resources, alongside the XAML loading
 * of App. BuildResourceBrush maps an index through BrushColorResourceKeys to a palette key, and
 * CreateDynamicColorBrush binds a new brush's Color to that key, so the brush recolors when the
 * resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;

namespace TradeApp;

public partial class App : Application
{
    /// <summary>
    /// Палитровые ключи цветов для кистей ресурсов приложения, в порядке их объявления.
    /// </summary>
    private static readonly string[] BrushColorResourceKeys =
    {
        "alpha_1",
        "alpha_2",
        "main_bg",
        "primary",
        "green",
        "yellow",
        "red",
        "scroll_bg",
        "scroll_hover_bg",
        "scroll_pressed_bg",
        "green",
        "yellow",
        "connection_inactive",
        "red",
        "primary",
        "green",
        "yellow",
        "primary",
        "level_signal_default",
        "green",
        "ping_good_bg",
        "yellow",
        "red",
        "order_counter_bg",
        "primary",
        "tiker_cell_copy_bg",
        "yellow",
    };

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Создаёт кисть ресурса по её порядковому номеру.
    /// </summary>
    private static object BuildResourceBrush(IServiceProvider serviceProvider, int index)
    {
        // Valid indexes are 0 to 26. Keys repeat, so index 4 and index 10 both give "green", but
        // each call returns a separate brush. An out-of-range index throws
        // IndexOutOfRangeException.
        return CreateDynamicColorBrush(serviceProvider, BrushColorResourceKeys[index]);
    }

    /// <summary>
    /// Создаёт кисть, цвет которой привязан к динамическому ресурсу.
    /// </summary>
    private static SolidColorBrush CreateDynamicColorBrush(IServiceProvider serviceProvider, string colorKey)
    {
        var brush = new SolidColorBrush();
        // The service provider supplies the lookup context that the dynamic resource resolves
        // against.
        var colorBinding = new DynamicResourceExtension(colorKey).ProvideValue(serviceProvider);
        // Binding the property, rather than assigning a color once, keeps the brush following
        // later changes to the resource.
        brush.Bind(SolidColorBrush.ColorProperty, colorBinding);
        return brush;
    }
}
