/*
 * Registers app-wide resources: solid brushes whose colors follow theme color resources looked up
 * by key, three font families resolved lazily from bundled assets, and a shared ControlRecycling
 * instance under a fixed key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TradeApp.Core;

namespace TradeApp;

public partial class App : Application
{
    private void AddSharedResources()
    {
        Resources["order_counter_bg_brush"] = CreateThemeBrush("order_counter_bg");
        Resources["primary_brush"] = CreateThemeBrush("primary");
        Resources["tiker_cell_copy_bg_brush"] = CreateThemeBrush("tiker_cell_copy_bg");
        Resources["yellow_brush"] = CreateThemeBrush("yellow");
        Resources["inline_notification_bg_brush"] = CreateThemeBrush("inline_notification_bg");
        Resources["inline_notification_bg_hover_brush"] = CreateThemeBrush("inline_notification_bg_hover");
        Resources["inline_notification_bg_pressed_brush"] = CreateThemeBrush("inline_notification_bg_pressed");
        Resources["inline_notification_text_brush"] = CreateThemeBrush("inline_notification_text");

        // Deferred entries build the font only on first lookup, passing in the service provider
        // that resolving the avares path needs.
        Resources.AddDeferred("RobotoFont", provider => CreateFontFamily("Assets/Fonts/Roboto#Roboto", provider));
        Resources.AddDeferred("RobotoMonoFont", provider => CreateFontFamily("Assets/Fonts/RobotoMono#Roboto Mono", provider));
        Resources.AddDeferred("RobotoCondensedFont", provider => CreateFontFamily("Assets/Fonts/RobotoCondensed#Roboto Condensed", provider));

        Resources["ControlRecyclingKey"] = new ControlRecycling();
    }

    private SolidColorBrush CreateThemeBrush(string colorKey)
    {
        var brush = new SolidColorBrush();
        // Binding to the resource observable keeps the brush in step with the color under
        // colorKey, so a later change of that resource, such as a theme switch, updates the brush.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        return brush;
    }

    private static object? CreateFontFamily(string path, IServiceProvider? serviceProvider)
    {
        return new AvaresResourceExtension { Path = path, AsType = typeof(FontFamily) }.ProvideValue(serviceProvider!);
    }
}
