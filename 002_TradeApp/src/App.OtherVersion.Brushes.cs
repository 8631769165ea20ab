/*
 * Builds one brush per key in the colour key list, each bound to the application resource of that
 * key so its colour tracks that resource as it changes. CreateThemeBrushes returns the brushes in
 * key order.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TradeApp;

public partial class App : Application
{
    // Colour resource keys of the theme brushes, in declaration order.
    private static readonly string[] ThemeBrushColorKeys =
    {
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
        "alpha_3",
        "primary",
        "dropdown_bg",
        "dropdown_border",
        "divider_border",
    };

    private static SolidColorBrush CreateDynamicBrush(IResourceHost host, string colorKey)
    {
        var brush = new SolidColorBrush();
        // The binding reads the resource through the host observable, so the brush takes its
        // colour from that resource rather than from a fixed value.
        brush.Bind(SolidColorBrush.ColorProperty, host.GetResourceObservable(colorKey));
        return brush;
    }

    internal IReadOnlyList<SolidColorBrush> CreateThemeBrushes()
    {
        var brushes = new List<SolidColorBrush>(ThemeBrushColorKeys.Length);
        // Order follows the key list and duplicates get separate brushes, so "main_bg" yields
        // brushes at indexes 13 and 15.
        foreach (var key in ThemeBrushColorKeys)
            brushes.Add(CreateDynamicBrush(this, key));
        return brushes;
    }
}
