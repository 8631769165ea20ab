/*
 * Builds an array of solid color brushes, one for each entry in a fixed list of theme resource
 * keys. Each brush stays bound to the application resource of its key, so its color follows later
 * changes to that resource.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TradeApp;

public partial class App : Application
{
    private static readonly string[] ThemeBrushColorKeys =
    {
        "alpha_2",
        "alpha_3",
        "success_button_bg",
        "success_button_hover_bg",
        "success_button_pressed_bg",
        "button_alt_primary_bg",
        "button_alt_primary_bg_hover",
        "button_alt_primary_bg_pressed",
        "icon_1",
        "icon_2",
        "alpha_2",
        "green",
        "red",
        "primary",
        "primary_hov",
        "primary_act",
        "popup_border",
        "main_bg",
        "popup_bg_2",
        "main_bg",
        "tooltip_bg",
        "alpha_1",
        "alpha_2",
        "input_active_bg",
        "primary",
        "red",
        "alpha_3"
    };

    private SolidColorBrush CreateThemeBrush(string colorKey)
    {
        var brush = new SolidColorBrush();
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        return brush;
    }

    /// <summary>
    /// The result keeps the key order, so index i follows key i. Repeated keys such as alpha_2
    /// still get separate brush instances.
    /// </summary>
    private SolidColorBrush[] CreateThemeBrushes() => ThemeBrushColorKeys.Select(CreateThemeBrush).ToArray();
}
