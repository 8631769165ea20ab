/*
 * Turns named colour resources into brushes whose colour keeps tracking the resource. Each
 * numbered Build method passes its service provider and a fixed key to BuildColorBrush, which
 * returns a new SolidColorBrush with its Color bound to a dynamic resource of that key. Several
 * keys appear more than once, for example "green" in four methods. Each call still makes a
 * separate brush object, so the callers never share one instance. The order of steps in
 * BuildColorBrush matters, because the context carries parent and target state between them.
 */
using System;

using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TradeApp
{
    public partial class App : Avalonia.Application
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// Returns object rather than the brush type. The key is the only thing that differs
            /// between these methods, so changing a colour means editing the resource, not this
            /// code.
            /// </summary>
            public static object Build_144(global::System.IServiceProvider param) => BuildColorBrush(param, "green");

            public static object Build_145(global::System.IServiceProvider param) => BuildColorBrush(param, "yellow");

            public static object Build_146(global::System.IServiceProvider param) => BuildColorBrush(param, "red");

            public static object Build_147(global::System.IServiceProvider param) => BuildColorBrush(param, "scroll_bg");

            public static object Build_148(global::System.IServiceProvider param) => BuildColorBrush(param, "scroll_hover_bg");

            public static object Build_149(global::System.IServiceProvider param) => BuildColorBrush(param, "scroll_pressed_bg");

            /// <summary>
            /// Same key as Build_144. It returns a distinct brush bound to the same resource, so
            /// both change together when "green" changes.
            /// </summary>
            public static object Build_150(global::System.IServiceProvider param) => BuildColorBrush(param, "green");

            public static object Build_151(global::System.IServiceProvider param) => BuildColorBrush(param, "yellow");

            public static object Build_152(global::System.IServiceProvider param) => BuildColorBrush(param, "connection_inactive");

            public static object Build_153(global::System.IServiceProvider param) => BuildColorBrush(param, "red");

            public static object Build_154(global::System.IServiceProvider param) => BuildColorBrush(param, "primary");

            public static object Build_155(global::System.IServiceProvider param) => BuildColorBrush(param, "green");

            public static object Build_156(global::System.IServiceProvider param) => BuildColorBrush(param, "yellow");

            public static object Build_157(global::System.IServiceProvider param) => BuildColorBrush(param, "primary");

            public static object Build_158(global::System.IServiceProvider param) => BuildColorBrush(param, "level_signal_default");

            public static object Build_159(global::System.IServiceProvider param) => BuildColorBrush(param, "green");

            public static object Build_160(global::System.IServiceProvider param) => BuildColorBrush(param, "ping_good_bg");

            public static object Build_161(global::System.IServiceProvider param) => BuildColorBrush(param, "yellow");

            public static object Build_162(global::System.IServiceProvider param) => BuildColorBrush(param, "red");

            public static object Build_163(global::System.IServiceProvider param) => BuildColorBrush(param, "order_counter_bg");

            public static object Build_164(global::System.IServiceProvider param) => BuildColorBrush(param, "primary");

            public static object Build_165(global::System.IServiceProvider param) => BuildColorBrush(param, "tiker_cell_copy_bg");

            public static object Build_166(global::System.IServiceProvider param) => BuildColorBrush(param, "yellow");

            public static object Build_167(global::System.IServiceProvider param) => BuildColorBrush(param, "inline_notification_bg");

            public static object Build_168(global::System.IServiceProvider param) => BuildColorBrush(param, "inline_notification_bg_hover");

            public static object Build_169(global::System.IServiceProvider param) => BuildColorBrush(param, "inline_notification_bg_pressed");

            /// <summary>
            /// Last of the Build methods. Each one is a one-line forward to BuildColorBrush with
            /// its own key.
            /// </summary>
            public static object Build_170(global::System.IServiceProvider param) => BuildColorBrush(param, "inline_notification_text");

            // Creates a brush whose colour follows the given dynamic colour resource.
            private static global::Avalonia.Media.SolidColorBrush BuildColorBrush(global::System.IServiceProvider param, string colorKey)
            {
                // Every brush gets a fresh context built from the caller's service provider.
                // Parent and target state pushed onto it therefore stay local to this call.
                CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeApp.App> xamlIlContext = CreateContext(param);
                global::Avalonia.Media.SolidColorBrush solidColorBrush = new global::Avalonia.Media.SolidColorBrush();
                // The brush must be on the context's parent stack before ProvideValue runs. It
                // then serves as the anchor from which the dynamic resource lookup starts.
                xamlIlContext.PushParent(solidColorBrush);

                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension colorResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(colorKey);
                // Tells the extension which property the value is meant for. It can then produce a
                // binding for a Color value rather than an untyped one.
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                BindingBase colorBinding = colorResource.ProvideValue(xamlIlContext);
                // Cleared straight after use so the target property is not left set on the context
                // once the binding has been produced.
                xamlIlContext.ProvideTargetProperty = null;

                // Binding instead of assigning a value lets the brush colour update whenever the
                // resource for colorKey changes.
                solidColorBrush.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, colorBinding);
                // Pops the brush pushed earlier, so the parent stack is balanced again before the
                // brush is returned.
                xamlIlContext.PopParent();
                return solidColorBrush;
            }
        }
    }
}
