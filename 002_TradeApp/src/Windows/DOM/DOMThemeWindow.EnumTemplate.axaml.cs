/*
 * Shows enum values by their converted text: a converter is stored in the window's resources under
 * a key, and each templated item's TextBlock looks it up by that key when built. Adding the
 * resource must come before any items are built.
 */
using Avalonia.Media;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Text.Json.Serialization;
using Avalonia.Controls.Shapes;
using Avalonia;
using TradeApp.Core.Converters.XAML;

namespace TradeApp.Windows.DOM;

internal sealed partial class DOMThemeWindow : Window
{
    private const string EnumConverterKey = "enumConverter";

    private void AddEnumConverterResource()
    {
        Resources[EnumConverterKey] = new EnumDescriptionConverter();
    }

    private IDataTemplate CreateEnumItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            // The path "." binds to the item itself; if the lookup finds nothing, the converter is
            // null.
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding(".")
            {
                Converter = this.FindResource(EnumConverterKey) as IValueConverter
            });
            return textBlock;
        });
    }
}
