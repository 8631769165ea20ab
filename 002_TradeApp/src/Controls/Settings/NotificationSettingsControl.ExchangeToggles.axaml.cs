/*
 * Builds, in code rather than markup, the parts of a notification settings control for picking an
 * exchange, plus event args that carry the chosen exchange type, which may be null. The panel
 * builder returns a one-row grid sized to the bound exchange list, and the toggle builder returns
 * an icon button styled for hover, checked and pressed states. Both return detached controls whose
 * reflection bindings resolve by name only once a data context exposing those members is set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Newtonsoft.Json;
using Braroro.Enums;

namespace TradeApp.Controls.Settings;

/// <summary>Набор данных для передачи события выбора биржи.</summary>
public class OnExchangeSelectedEventArgs : EventArgs
{
    public OnExchangeSelectedEventArgs(ExchangeType? selectedExchangeType)
    {
        SelectedExchangeType = selectedExchangeType;
    }

    /// <summary>Выбранныя биржы.</summary>
    public ExchangeType? SelectedExchangeType { get; set; }
}

/// <summary>Элемент управления настройки уведомлении.</summary>
public partial class NotificationSettingsControl : UserControl
{
    /// <summary>Панель размещения кнопок бирж в одну строку.</summary>
    private static UniformGrid BuildExchangesPanel()
    {
        var panel = new UniformGrid();
        // Template priority sits below a local value, so a row count set directly on the panel
        // still wins.
        panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        // One column per exchange keeps every button in the single row, e.g. four exchanges give
        // four equal-width columns.
        panel.Bind(UniformGrid.ColumnsProperty, new ReflectionBinding("Exchanges.Count"));
        return panel;
    }

    /// <summary>Кнопка выбора биржи с иконкой.</summary>
    private static ToggleButton BuildExchangeToggle()
    {
        var toggle = new ToggleButton
        {
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(10)
        };
        toggle.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsChecked"));
        toggle.Bind(Button.CommandProperty, new ReflectionBinding("ToggleCommand"));
        // The resource observable keeps the background in step if the alpha_1_brush resource is
        // replaced later.
        toggle.Bind(TemplatedControl.BackgroundProperty, toggle.GetResourceObservable("alpha_1_brush"));

        // Hover and checked both give the inner presenter the same alpha_3 background, so a
        // selected exchange looks like a hovered one.
        toggle.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("alpha_3")) }
        });
        toggle.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("alpha_3")) }
        });
        // The identity transform cancels any scaling that the theme applies to pressed buttons.
        toggle.Styles.Add(new Style(x => x.Is<ToggleButton>().Class(":pressed"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Identity) }
        });

        var icon = new Image
        {
            Width = 20,
            Height = 20
        };
        icon.Bind(Image.SourceProperty, new ReflectionBinding("IconPath"));

        // A transparent but non-null brush makes the border hit-testable over its whole area while
        // the toggle's own background shows through.
        toggle.Content = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            Child = icon
        };
        return toggle;
    }
}
