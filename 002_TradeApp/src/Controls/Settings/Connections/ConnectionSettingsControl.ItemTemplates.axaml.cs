/*
 * Builds in code the item templates for the connection settings control: an enum value item, a
 * connection item for the combo box, and a row for the connections list. The two enum builders
 * display the bound item through the "enumConverter" resource found on this control. The row
 * builder binds only to properties of its own item. The connection item also reads a wallet flag
 * from the enclosing ItemsControl's DataContext, and shows that flag only in the combo box's
 * selection box. Localized text is applied by SetLocalizedText.
 */
using System;
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TradeApp.Controls.Settings.Connections;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Controls.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.Settings.Connections;

internal sealed partial class ConnectionSettingsControl : TradeAppReactiveUserControl<ConnectionSettingsViewModel>
{
    /// <summary>
    /// Looked up through the resource tree on every read, so it yields null if "enumConverter" is
    /// not found or is not an IValueConverter.
    /// </summary>
    private IValueConverter? EnumConverter => this.FindResource("enumConverter") as IValueConverter;

    /// <summary>
    /// The binding has no path, so it takes the item itself and passes it through the enum
    /// converter to get the displayed text.
    /// </summary>
    private Control BuildEnumValueItem()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding
            {
                Converter = EnumConverter,
                Mode = BindingMode.OneWay
            }
        };
    }

    /// <summary>
    /// Shows the enum text and, below it, a check mark with the public wallet state.
    /// </summary>
    private Control BuildConnectionItem()
    {
        var checkMark = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 4, 0),
            [!Shape.FillProperty] = new DynamicResourceExtension("green"),
            Data = this.FindResource("ConnectedWalletCheckGeometry") as Geometry
        };

        var walletState = new TextBlock
        {
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("text_02")
        };
        SetLocalizedText(walletState, "ConnectedPublicWalletState");

        // The binding walks up to the nearest ItemsControl and reads IsPublicWalletConnected from
        // that control's DataContext rather than from the item, so every item sees the same flag.
        var walletStatePanel = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Orientation = Orientation.Horizontal,
            [!Visual.IsVisibleProperty] = new Binding("DataContext.IsPublicWalletConnected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            }
        };
        walletStatePanel.Children.Add(checkMark);
        walletStatePanel.Children.Add(walletState);

        // Binds to the nearest ComboBoxItem ancestor, and IsNull makes the panel visible only when
        // there is none. The dropdown entries sit inside ComboBoxItems, so the wallet state shows
        // only for the selected value in the closed box.
        var selectionBoxPanel = new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ComboBoxItem)
                },
                Converter = ObjectConverters.IsNull
            }
        };
        selectionBoxPanel.Children.Add(walletStatePanel);

        var root = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        // This is the same path-less enum binding as in BuildEnumValueItem. It relies on the text
        // property's default binding mode.
        root.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding
            {
                Converter = EnumConverter
            }
        });
        root.Children.Add(selectionBoxPanel);

        return root;
    }

    /// <summary>
    /// One row of the connections list, as ConnectionSettingsControl.axaml lays it out: the
    /// connection's colour strip, exchange icon with its status dot, name, and the switch that
    /// connects or disconnects it.
    /// </summary>
    private static Control BuildConnectionRow()
    {
        // Image and dot share a Panel, so they overlap. The 18.5 and 16 margin puts the 8.57-wide
        // dot at the lower right of the 28-wide icon.
        var icon = new Panel { Children = { new Image { Width = 28, [!Image.SourceProperty] = new Binding("Icon") },
            new Ellipse { Width = 8.57, Height = 8.57, Margin = new Thickness(18.5, 16, 0, 0), [!Shape.FillProperty] = new Binding("StatusBrush") } } };
        var name = new TextBlock { Classes = { "T2" }, Width = 118, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Name") };
        // The switch is off limits until the credentials allow a connection (the view model
        // ignores it then), so it cannot slide on over empty keys.
        var toggle = new ToggleSwitch { Classes = { "Switch" }, HorizontalAlignment = HorizontalAlignment.Right, [Grid.ColumnProperty] = 1,
            [!ToggleButton.IsCheckedProperty] = new Binding("IsConnected"), [!Avalonia.Input.InputElement.IsEnabledProperty] = new Binding("IsAllowConnection") };
        // The "*,40" columns give the icon and name whatever width is left. The toggle gets a
        // fixed 40-pixel column at the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,40"), Margin = new Thickness(4, 0, 0, 0),
            Children = { new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { icon, name } }, toggle } };
        // With its -4 left margin, the 4-wide strip sits just outside the row's left edge. The
        // grid's 4-pixel inset keeps the icon clear of it.
        return new Panel { Height = 26, Children = { new Border { Width = 4, Height = 20, Margin = new Thickness(-4, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, [!Border.BackgroundProperty] = new Binding("ColorBrush") }, grid } };
    }

    private static void SetLocalizedText(TextBlock textBlock, string key)
    {
        // The localize extension is called by hand, with a minimal service provider. It may return a
        // binding that tracks language changes or a plain value, and both cases are handled below.
        var value = new LocalizeExtension(key).ProvideValue(new LocalizationTarget(textBlock, TextBlock.TextProperty));
        // Only the binding branch keeps updating. The else branch sets the string, or null, once
        // as a local value.
        if (value is BindingBase binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }
}
