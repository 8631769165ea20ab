/*
 * Builds in code the templates this settings control uses for displaying items. An enum converter
 * is stored in the control's resources and read back by the enum template. A single-row grid lays
 * out the exchanges, and each exchange is shown as an icon toggle pill. RegisterEnumConverter has
 * to run before any enum item is built.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI;
using System;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TradeApp.Core.Converters.XAML;

namespace TradeApp.Controls.Settings.DOM
{
    public partial class DOMSettingsControl : UserControl
    {
        /// <summary>
        /// Shared by registration and lookup, so both always use the same key.
        /// </summary>
        private const string EnumConverterKey = "enumConverter";

        private void RegisterEnumConverter()
        {
            // Setting through the indexer replaces any earlier entry under this key.
            Resources[EnumConverterKey] = new EnumDescriptionConverter();
        }

        /// <summary>
        /// The binding has no path, so it converts the item itself. The converter is looked up each
        /// time an item is built; if it is missing, the `as` cast gives null and the binding runs
        /// without a converter.
        /// </summary>
        private FuncDataTemplate<object> CreateEnumDescriptionTemplate() =>
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding
                {
                    Converter = this.FindResource(EnumConverterKey) as IValueConverter
                }
            });

        /// <summary>
        /// Rows is fixed at 1, and Columns follows Exchanges.Count on the panel's DataContext. With
        /// 4 exchanges, for example, the pills get 4 equal-width cells in one row.
        /// </summary>
        private static FuncTemplate<Panel?> CreateExchangesPanelTemplate() =>
            new FuncTemplate<Panel?>(() => new UniformGrid
            {
                Rows = 1,
                [!UniformGrid.ColumnsProperty] = new Binding("Exchanges.Count")
            });

        private static FuncDataTemplate<object> CreateExchangePillTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                // IsChecked follows the item's IsChecked while clicks also run ToggleCommand; the
                // item must expose both.
                var toggle = new ToggleButton
                {
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked"),
                    [!Button.CommandProperty] = new Binding("ToggleCommand"),
                    Content = new Border
                    {
                        Background = Brushes.Transparent,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Padding = new Thickness(0),
                        CornerRadius = new CornerRadius(10),
                        Child = new Image
                        {
                            [!Image.SourceProperty] = new Binding("IconPath"),
                            Width = 20,
                            Height = 20
                        }
                    }
                };
                // The class lets styles select these pills.
                toggle.Classes.Add("ExchangePill");
                return toggle;
            });
    }
}
