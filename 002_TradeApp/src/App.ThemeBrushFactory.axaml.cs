/*
 * Creates theme brushes whose color follows a dynamic resource instead of staying fixed. ColorKeys
 * lists color resource keys in brush declaration order, and a key may appear more than once. Build
 * creates one brush for a given key.
 */
using System;

using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TradeApp;

public partial class App : Application
{
    /// <summary>
    /// Кисти темы приложения, цвет которых берётся из динамических ресурсов.
    /// </summary>
    private static class ThemeBrushFactory
    {
        /// <summary>
        /// Ключи цветовых ресурсов в порядке объявления кистей.
        /// </summary>
        internal static readonly string[] ColorKeys =
        {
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
            "inline_notification_bg",
            "inline_notification_bg_hover",
            "inline_notification_bg_pressed",
            "inline_notification_text",
            "alpha_1",
            "alpha_3",
            "alpha_5",
            "red"
        };

        /// <summary>
        /// Создаёт кисть, цвет которой привязан к динамическому ресурсу <paramref name="colorKey"/>.
        /// </summary>
        internal static object Build(IServiceProvider serviceProvider, string colorKey)
        {
            var brush = new SolidColorBrush();
            // The extension resolves colorKey through the supplied service provider.
            var colorResource = new DynamicResourceExtension(colorKey);
            // The provided value is a binding rather than a fixed color.
            var binding = colorResource.ProvideValue(serviceProvider);
            // Binding ColorProperty instead of setting Color lets the brush recolor whenever the
            // resource changes, such as on a theme switch.
            brush.Bind(SolidColorBrush.ColorProperty, binding);
            // The returned brush keeps this binding.
            return brush;
        }
    }
}
