/*
 * Starts the Avalonia application by registering the light theme and shared styles when none are
 * present yet. Under a classic desktop lifetime, it then creates the main window through
 * AppBootstrap and shows it before the base initialization runs. It also builds solid colour
 * brushes, one per entry of DynamicBrushColorKeys, each bound to its colour resource so it follows
 * theme changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TradeApp;

public partial class App : Application
{
    // Colour resource keys of the theme brushes, in declaration order.
    private static readonly string[] DynamicBrushColorKeys =
    {
        "text_02",
        "text_03",
        "text_white",
        "text_black",
        "text_green",
        "text_red",
        "divider_border",
        "tabheader_bg",
        "tabheader_active_bg",
        "alpha_1",
        "tabheader_notification_bg",
        "primary",
        "primary_hov",
        "primary_act",
        "alpha_1",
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
        "green"
    };

    public override void OnFrameworkInitializationCompleted()
    {
        // Manually load styles as a workaround for AvaloniaResourcesIndex issues
        if (this.Styles.Count == 0)
        {
            // Any exception while adding the includes is swallowed, so startup continues with
            // whatever styles were added before it.
            try
            {
                // Styles added later take precedence, so adding the theme first lets Styles.axaml
                // override it.
                this.Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://TradeApp/UI/Avalonia/Themes/LightTheme.axaml")) 
                { 
                    Source = new System.Uri("avares://TradeApp/UI/Avalonia/Themes/LightTheme.axaml") 
                });
                
                this.Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new System.Uri("avares://TradeApp/UI/Avalonia/Styles.axaml")) 
                { 
                    Source = new System.Uri("avares://TradeApp/UI/Avalonia/Styles.axaml") 
                });
            }
            catch { /* Fallback if absolute path fails */ }
        }

        // Other lifetimes, such as single-view, get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = AppBootstrap.Create();
            desktop.MainWindow.Show();
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Builds the theme brushes, each following its colour resource dynamically.
    private static List<object> CreateDynamicBrushes(IServiceProvider serviceProvider)
    {
        // Repeated keys such as alpha_1 and alpha_2 each get their own brush, so brush indices
        // match array positions (27 keys give 27 brushes).
        var brushes = new List<object>(DynamicBrushColorKeys.Length);
        foreach (var colorKey in DynamicBrushColorKeys)
        {
            brushes.Add(BuildDynamicColorBrush(serviceProvider, colorKey));
        }
        return brushes;
    }

    private static object BuildDynamicColorBrush(IServiceProvider serviceProvider, string colorKey)
    {
        var brush = new SolidColorBrush();
        // Binding the resolved resource value to ColorProperty makes the brush colour update
        // whenever that resource changes.
        var colorBinding = new DynamicResourceExtension(colorKey).ProvideValue(serviceProvider);
        brush.Bind(SolidColorBrush.ColorProperty, colorBinding);
        return brush;
    }
}
