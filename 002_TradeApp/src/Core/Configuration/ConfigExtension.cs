/*
 * A XAML markup extension that binds a target property two-way to a property of one settings
 * object held by the program's config manager. It finds that object by name through reflection and
 * wraps it in a reflection binding.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;

namespace TradeApp.Core.Configuration
{
    internal sealed class ConfigExtension : MarkupExtension
    {
        public ConfigExtension(string propertyName)
        {
            PropertyName = propertyName;
            ConfigName = string.Empty;
        }

        public string PropertyName { get; set; }
        public string ConfigName { get; set; }

        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            // ConfigName starts empty, and it or any name that ConfigManager lacks as a public
            // property makes GetProperty return null, so the binding gets a null source.
            var source = typeof(ConfigManager).GetProperty(ConfigName)?.GetValue(ProgramCore.ConfigManager);

            var binding = new ReflectionBindingExtension(PropertyName ?? "")
            {
                Source = source,
                Mode = BindingMode.TwoWay
            };
            // As LocalizeExtension: a window that builds its markup in code asks without a provider.
            return serviceProvider is null ? binding : binding.ProvideValue(serviceProvider);
        }
    }
}
