/*
 * Builds in code the cells of a price-level list. Each row's price, thickness and dash-style cells
 * get a read-only preview plus an editor bound to the row's PriceLevelViewModel. Text previews are
 * Borders with the "LevelValuePreview" class, which CreateLevelStyles restyles. The dash preview
 * and the combo-box items draw three stacked lines, and each line shows only while its IsSolid,
 * IsDashed or IsDotted flag is true. Theme brushes go through BindResource so they follow resource
 * changes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Globalization;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using TradeApp.Models;
using TradeApp.ViewModels.Controls.DOM;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.DOM;

public partial class SimpleLevelsControl : UserControl
{
    /// <summary>
    /// Dash-cell preview. The "DashStyle." prefix points the line flags at the row's DashStyle
    /// object, and column 1 (12 px wide) holds a chevron.
    /// </summary>
    private static Control BuildLevelValuePreview()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 6, 6),
            Padding = new Thickness(4, 4, 4, 4)
        };
        border.Classes.Add("LevelValuePreview");
        // This local binding outranks the style's input_bg_brush setter, so this preview keeps
        // alpha_1_brush.
        BindResource(border, Border.BackgroundProperty, "alpha_1_brush");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12")
        };
        border.Child = grid;

        var linePanel = new Panel
        {
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        grid.Children.Add(linePanel);
        AddDashStyleLines(linePanel, "DashStyle.");

        var arrow = new Path
        {
            Width = 8,
            Height = 5,
            Data = Geometry.Parse("M0,0 L4,4 L8,0"),
            StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(arrow, 1);
        BindResource(arrow, Shape.StrokeProperty, "icon_2_brush");
        grid.Children.Add(arrow);

        return border;
    }

    // The preview and editor templates of a level row's cells (see DeferredLevelEditor): the
    // preview shows the value, a click swaps in the editor.
    private static IDataTemplate CreateLevelPricePreview() =>
        new FuncDataTemplate<PriceLevelViewModel>((_, _) => BuildValuePreview("PriceText"));

    private static IDataTemplate CreateLevelPriceEditor() =>
        new FuncDataTemplate<PriceLevelViewModel>((_, _) => BuildValueEditor("Price", 100, 0, null, 0.1m, "#,0.################", NumberStyles.AllowDecimalPoint));

    private static IDataTemplate CreateLevelThickPreview() =>
        new FuncDataTemplate<PriceLevelViewModel>((_, _) => BuildValuePreview("Thick"));

    private static IDataTemplate CreateLevelThickEditor() =>
        new FuncDataTemplate<PriceLevelViewModel>((_, _) => BuildValueEditor("Thick", 68, 1, 4, 1m, "N0", NumberStyles.Integer));

    private static IDataTemplate CreateLevelDashPreview() =>
        new FuncDataTemplate<PriceLevelViewModel>((_, _) => BuildLevelValuePreview());

    private static IDataTemplate CreateLevelDashEditor() => CreatePriceLevelTemplate();

    private static Panel CreateLevelsItemsPanel() => (Panel)LevelsPanelTemplate.Build(null!);

    /// <summary>
    /// Level and scope are ignored, so every row comes from the same BuildLevelRow.
    /// </summary>
    private Control CreateLevelItem(PriceLevelViewModel level, INameScope scope) => BuildLevelRow();

    /// <summary>
    /// The value boxes of the rows take the input background and round corners.
    /// </summary>
    private static Styles CreateLevelStyles()
    {
        var style = new Style(x => x.OfType<Border>().Class("LevelValuePreview"));
        style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(6)));
        // The dynamic resource follows theme changes, just as BindResource does.
        style.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("input_bg_brush")));
        return new Styles { style };
    }

    private static Control BuildValuePreview(string path)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(text, TextBlock.ForegroundProperty, "text_01_brush");
        // Horizontal padding of 8 around the text; clipping cuts long text at the cell edge.
        var border = new Border { Padding = new Thickness(8, 0, 8, 0), ClipToBounds = true, Child = text };
        border.Classes.Add("LevelValuePreview");
        return border;
    }

    private static Control BuildValueEditor(string path, double width, decimal minimum, decimal? maximum, decimal increment, string format, NumberStyles parsing)
    {
        var editor = new NumericUpDownExtended
        {
            Width = width,
            Height = 28,
            CornerRadius = new CornerRadius(6),
            VerticalContentAlignment = VerticalAlignment.Center,
            Minimum = minimum,
            Maximum = maximum ?? decimal.MaxValue,
            ClipValueToMinMax = true,
            Increment = increment,
            ShowButtonSpinner = false,
            FormatString = format,
            ParsingNumberStyle = parsing
        };
        // Two-way, so committed edits write back to the view model property named by path.
        editor.Bind(NumericUpDown.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return editor;
    }

    private static IDataTemplate CreatePriceLevelTemplate()
    {
        return new FuncDataTemplate<PriceLevelViewModel>((_, _) => BuildDashStyleComboBox());
    }

    private static Control BuildDashStyleComboBox()
    {
        var comboBox = new ComboBox
        {
            Width = 76,
            Height = 28,
            ItemsSource = DashStyleModel.DashStylesList
        };
        // The row's DashStyle must equal one of the DashStylesList entries for the box to show a
        // selection.
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("DashStyle"));
        // Each item's data context is a DashStyleModel itself, which is why the preview binds the
        // flags with an empty prefix.
        comboBox.ItemTemplate = new FuncDataTemplate<DashStyleModel>((_, _) => BuildDashStylePreview());
        return comboBox;
    }

    private static Control BuildDashStylePreview()
    {
        var panel = new Panel
        {
            Height = 10
        };
        AddDashStyleLines(panel, string.Empty);
        return panel;
    }

    private static void AddDashStyleLines(Panel panel, string pathPrefix)
    {
        // All three lines overlap at y=5, so the visible style is decided only by which flags are
        // true.
        panel.Children.Add(CreateStyleLine(2, 56, pathPrefix + "IsSolid"));

        var dashedLine = CreateStyleLine(2, 56, pathPrefix + "IsDashed");
        // Dash lengths scale with StrokeThickness 2, giving 12 px dashes and 2 px gaps.
        dashedLine.StrokeDashArray = new AvaloniaList<double> { 6, 1 };
        panel.Children.Add(dashedLine);

        var dottedLine = CreateStyleLine(3, 55, pathPrefix + "IsDotted");
        // Zero-length dashes with round caps draw 2 px dots every 4 px. The 3 to 55 span keeps the
        // 1 px cap radius inside the 2 to 56 extent of the other lines.
        dottedLine.StrokeDashArray = new AvaloniaList<double> { 0, 2 };
        dottedLine.StrokeLineCap = PenLineCap.Round;
        panel.Children.Add(dottedLine);
    }

    private static Line CreateStyleLine(double startX, double endX, string visibilityPath)
    {
        var line = new Line
        {
            StartPoint = new Point(startX, 5),
            EndPoint = new Point(endX, 5),
            StrokeThickness = 2
        };
        BindResource(line, Shape.StrokeProperty, "icon_1_brush");
        line.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return line;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        // The resource observable emits again when the resource changes, for example on a theme
        // switch, so the property updates without rebuilding the control.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
