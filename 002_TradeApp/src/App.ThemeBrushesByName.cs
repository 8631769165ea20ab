/*
 * Builds solid color brushes whose Color tracks named color resources through Avalonia dynamic
 * resource bindings. Each public builder takes a service provider, passes it with one fixed
 * resource key to a shared helper, and returns the new brush typed as object. Every call creates a
 * separate brush with its own binding, so no brush instance is shared between callers.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TradeApp
{
    public partial class App
    {
        private static class ThemeBrushes
        {
            /// <summary>
            /// Creates an empty brush, then binds its Color property to the value the dynamic
            /// resource extension provides for the key; because the binding is dynamic, the color
            /// follows later changes to that resource instead of being read once.
            /// </summary>
            private static SolidColorBrush BuildResourceBrush(IServiceProvider serviceProvider, string colorKey)
            {
                var brush = new SolidColorBrush();
                var colorResource = new DynamicResourceExtension(colorKey);
                // The same service provider passed to the public builder is forwarded here, giving
                // the extension the context in which it resolves the key.
                brush.Bind(SolidColorBrush.ColorProperty, colorResource.ProvideValue(serviceProvider));
                return brush;
            }

            /// <summary>
            /// Each builder differs from the others only in its key; for example, this one yields a
            /// brush bound to the primary resource.
            /// </summary>
            public static object BuildPrimaryBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "primary");

            public static object BuildDropdownBackgroundBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "dropdown_bg");

            public static object BuildDropdownBorderBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "dropdown_border");

            public static object BuildDividerBorderBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "divider_border");

            public static object BuildAlpha1Brush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "alpha_1");

            public static object BuildAlpha2Brush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "alpha_2");

            public static object BuildMainBackgroundBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "main_bg");

            public static object BuildGreenBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "green");

            public static object BuildYellowBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "yellow");

            public static object BuildRedBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "red");

            public static object BuildScrollBackgroundBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "scroll_bg");

            public static object BuildScrollHoverBackgroundBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "scroll_hover_bg");

            public static object BuildScrollPressedBackgroundBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "scroll_pressed_bg");

            public static object BuildConnectionInactiveBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "connection_inactive");

            /// <summary>
            /// The key must match the resource name exactly.
            /// </summary>
            public static object BuildYelllowBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "yellow");

            /// <summary>
            /// Like every builder, this returns a new brush per call, so two callers asking for the
            /// same key get two independent brushes bound to one resource.
            /// </summary>
            public static object BuildLevelSignalDefaultBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "level_signal_default");

            public static object BuildPingGoodBackgroundBrush(IServiceProvider serviceProvider)
                => BuildResourceBrush(serviceProvider, "ping_good_bg");
        }
    }
}
