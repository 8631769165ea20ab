/*
 * Builds this chart control's visual tree in code. A grid layers the chart scene under a canvas
 * that carries a floating toolbar, and the toolbar's controls bind to SaveAsTrendAllLinesModel
 * properties resolved through the DataContext. InitializeLayout creates the controls and registers
 * the named ones in a NameScope, which it attaches and completes at the end. Static helpers supply
 * theme-tracking resource bindings, vector icons scaled from a 20x20 canvas, a style that hides a
 * ComboBox's toggle button, and item templates for the thickness and dash-style pickers.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Render;
using TradeApp.Models;

namespace TradeApp.Windows.ChartNew;

public partial class ChartWindowNew : UserControl, IRenderObject, IDisposable
{
    /// <summary>
    /// Elements registered by name here can only be found through this control's scope after the
    /// final SetNameScope and Complete calls, so those two steps must stay last.
    /// </summary>
    private void InitializeLayout()
    {
        // Collects every named element as it is created and is attached to the control only at the
        // end.
        var nameScope = new NameScope();

        IsHitTestVisible = true;
        // A one-time lookup: if the key is missing, Background keeps its value, and if the
        // resource is not an IBrush the cast gives null. Unlike BindResource, the value is read
        // once and not tracked afterwards.
        if (this.TryFindResource("ButtonBorderBrush", out var buttonBorderBrush))
        {
            Background = buttonBorderBrush as IBrush;
        }

        // The setter value is a dynamic resource reference, so the border brush follows the
        // ButtonBorderBrush resource instead of holding a captured brush.
        Styles.Add(new Style(x => x.OfType<ColorPicker>().Class("ColorPickerStyled").Template().OfType<Border>())
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ButtonBorderBrush")) }
        });

        // The grid has no row or column definitions, so all its children share one cell and later
        // children draw on top: the canvas lies over the scene control.
        var grid = new Grid();
        Content = grid;

        var sceneControl = new SceneControl { Name = "SceneControl" };
        grid.Children.Add(sceneControl);
        nameScope.Register("SceneControl", sceneControl);

        var canvas = new Canvas();
        grid.Children.Add(canvas);
        // Binding the whole overlay's visibility hides the floating toolbar and every control in
        // it at once when ShowSaveAsTemplateButton is false.
        canvas.Bind(Visual.IsVisibleProperty, new Binding("SaveAsTrendAllLinesModel.ShowSaveAsTemplateButton"));

        // Canvas.Left and Canvas.Top are not set here, so the panel starts at the canvas origin.
        // The max sizes cap the toolbar at 300 by 28.
        var floatingPanel = new Border
        {
            Name = "FloatingPanel",
            MaxWidth = 300,
            MaxHeight = 28,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(0, 0, 0, 0)
        };
        canvas.Children.Add(floatingPanel);
        nameScope.Register("FloatingPanel", floatingPanel);

        var panelBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        // Resource bindings keep the panel's background and border in step with theme resource
        // changes.
        BindResource(panelBorder, Border.BackgroundProperty, "main_bg_brush");
        BindResource(panelBorder, Border.BorderBrushProperty, "divider_border_brush");
        floatingPanel.Child = panelBorder;

        // Children are added in the order they appear left to right: drag handle, color,
        // thickness, dash style, the two signal toggles, the save button, then the angle editor.
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        panelBorder.Child = toolbar;

        // The transparent background makes the whole 24x24 area respond to the pointer, not just
        // the painted icon pixels.
        var dragHandle = new StackPanel
        {
            Name = "DragHandle",
            Background = Brushes.Transparent,
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 24,
            Height = 24,
            Spacing = 2,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        toolbar.Children.Add(dragHandle);
        nameScope.Register("DragHandle", dragHandle);

        // The six path figures share one fill brush and are scaled from the 20x20 icon canvas to
        // 24 pixels.
        dragHandle.Children.Add(CreateIcon(24, "text_03_brush",
            "M7.29183 11.4635C8.09724 11.4635 8.75016 10.8106 8.75016 10.0052C8.75016 9.19979 8.09724 8.54688 7.29183 8.54688C6.48641 8.54688 5.8335 9.19979 5.8335 10.0052C5.8335 10.8106 6.48641 11.4635 7.29183 11.4635Z",
            "M7.29183 5.6276C8.09724 5.6276 8.75016 4.97469 8.75016 4.16927C8.75016 3.36386 8.09724 2.71094 7.29183 2.71094C6.48641 2.71094 5.8335 3.36386 5.8335 4.16927C5.8335 4.97469 6.48641 5.6276 7.29183 5.6276Z",
            "M7.29183 17.2917C8.09724 17.2917 8.75016 16.6387 8.75016 15.8333C8.75016 15.0279 8.09724 14.375 7.29183 14.375C6.48641 14.375 5.8335 15.0279 5.8335 15.8333C5.8335 16.6387 6.48641 17.2917 7.29183 17.2917Z",
            "M13.1248 11.4635C13.9303 11.4635 14.5832 10.8106 14.5832 10.0052C14.5832 9.19979 13.9303 8.54688 13.1248 8.54688C12.3194 8.54688 11.6665 9.19979 11.6665 10.0052C11.6665 10.8106 12.3194 11.4635 13.1248 11.4635Z",
            "M13.1248 5.6276C13.9303 5.6276 14.5832 4.97469 14.5832 4.16927C14.5832 3.36386 13.9303 2.71094 13.1248 2.71094C12.3194 2.71094 11.6665 3.36386 11.6665 4.16927C11.6665 4.97469 12.3194 5.6276 13.1248 5.6276Z",
            "M13.1248 17.2917C13.9303 17.2917 14.5832 16.6387 14.5832 15.8333C14.5832 15.0279 13.9303 14.375 13.1248 14.375C12.3194 14.375 11.6665 15.0279 11.6665 15.8333C11.6665 16.6387 12.3194 17.2917 13.1248 17.2917Z"));

        // A 22x22 frame around the 16x16 picker gives the swatch a 3 pixel rim on each side,
        // tinted with the alpha_1_brush resource.
        var colorPickerBorder = new Border
        {
            Margin = new Thickness(6, 0, 0, 0),
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(4)
        };
        colorPickerBorder.Classes.Add("ColorPickerStyled");
        BindResource(colorPickerBorder, Border.BackgroundProperty, "alpha_1_brush");
        toolbar.Children.Add(colorPickerBorder);

        var colorPicker = new ColorPicker
        {
            IsAlphaEnabled = true,
            Width = 16,
            Height = 16
        };
        colorPicker.Classes.Add("Styled");
        colorPicker.Bind(ColorView.ColorProperty, new Binding("SaveAsTrendAllLinesModel.Color"));
        colorPickerBorder.Child = colorPicker;

        // Focusable and IsTabStop are off, so clicking or tabbing does not move keyboard focus
        // onto it. SelectedItem shows a selection only when the model's LineThickness equals one
        // of the ThicksList items.
        var thicknessComboBox = new ComboBox
        {
            MinWidth = 30,
            Height = 24,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 0),
            Focusable = false,
            IsTabStop = false,
            ItemsSource = EditPanelSettings.ThicksList
        };
        toolbar.Children.Add(thicknessComboBox);
        thicknessComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SaveAsTrendAllLinesModel.LineThickness"));

        // Hide header
        thicknessComboBox.Styles.Add(CreateHiddenToggleStyle());

        // Hide thickness number inside dropdown
        thicknessComboBox.Styles.Add(new Style(x => x.OfType<ComboBox>().Descendant().OfType<Border>().Name("LineGraphic"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // Added after the hiding style so that, for LineGraphic borders inside a ComboBoxItem,
        // this later setter takes precedence and the graphic stays visible in the dropdown rows.
        thicknessComboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Descendant().OfType<Border>().Name("LineGraphic"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });
        // The template ignores its data argument and builds a fresh chooser, which picks up the
        // item through its own empty binding to DataContext.
        thicknessComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateThicknessItem());

        // Uses the same hidden-toggle style and a per-item template as the thickness box. Its
        // visibility follows the model's CreateLineRenderObjectType.
        var dashStyleComboBox = new ComboBox
        {
            Width = 34,
            Height = 24,
            Margin = new Thickness(8, 0, 4, 0),
            ItemsSource = DashStyleModel.DashStylesList
        };
        toolbar.Children.Add(dashStyleComboBox);
        dashStyleComboBox.Bind(Visual.IsVisibleProperty, new Binding("SaveAsTrendAllLinesModel.CreateLineRenderObjectType"));
        dashStyleComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SaveAsTrendAllLinesModel.LineStyle"));
        dashStyleComboBox.Styles.Add(CreateHiddenToggleStyle());
        dashStyleComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateDashStyleItem());

        var signalLevelToggle = new SignalLevelToggle
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0)
        };
        signalLevelToggle.Classes.Add("Ghost");
        toolbar.Children.Add(signalLevelToggle);
        // Rebinding DataContext to SignalSettings makes the toggle's own bindings resolve against
        // that object instead of the window model. The notification toggle below does the same.
        signalLevelToggle.Bind(DataContextProperty, new Binding("SaveAsTrendAllLinesModel.SignalSettings"));

        var signalNotificationToggle = new SignalNotificationToggle
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0)
        };
        signalNotificationToggle.Classes.Add("Ghost");
        toolbar.Children.Add(signalNotificationToggle);
        signalNotificationToggle.Bind(DataContextProperty, new Binding("SaveAsTrendAllLinesModel.SignalSettings"));

        var saveTemplateButton = new Button
        {
            Width = 24,
            Height = 24,
            IsTabStop = false,
            Focusable = false
        };
        toolbar.Children.Add(saveTemplateButton);
        // The command comes from the model, so the button's enabled state follows the command's
        // CanExecute.
        saveTemplateButton.Bind(Button.CommandProperty, new Binding("SaveAsTrendAllLinesModel.SaveObjectAsTemplateCommand"));
        saveTemplateButton.Classes.Add("Ghost");
        saveTemplateButton.Content = CreateIcon(20, "icon_1_brush",
            "M16.6666 7.25H3.33325C3.25118 7.25 3.1699 7.23383 3.09407 7.20243C3.01825 7.17102 2.94935 7.12498 2.89131 7.06694C2.83327 7.00891 2.78724 6.94001 2.75583 6.86418C2.72442 6.78835 2.70825 6.70708 2.70825 6.625C2.70825 6.54292 2.72442 6.46165 2.75583 6.38582C2.78724 6.30999 2.83327 6.2411 2.89131 6.18306C2.94935 6.12502 3.01825 6.07898 3.09407 6.04758C3.1699 6.01617 3.25118 6 3.33325 6H16.6666C16.8323 6 16.9913 6.06585 17.1085 6.18306C17.2257 6.30027 17.2916 6.45924 17.2916 6.625C17.2916 6.79076 17.2257 6.94973 17.1085 7.06694C16.9913 7.18415 16.8323 7.25 16.6666 7.25Z",
            "M13.6998 17.293H6.29984C6.03575 17.3111 5.7707 17.2766 5.52006 17.1914C5.26942 17.1063 5.03818 16.9722 4.83973 16.797C4.64129 16.6219 4.4796 16.409 4.36404 16.1709C4.24847 15.9327 4.18133 15.674 4.1665 15.4097V6.66805C4.1665 6.50229 4.23235 6.34332 4.34956 6.22611C4.46677 6.1089 4.62574 6.04305 4.7915 6.04305C4.95726 6.04305 5.11624 6.1089 5.23345 6.22611C5.35066 6.34332 5.4165 6.50229 5.4165 6.66805V15.4097C5.4165 15.7514 5.80817 16.043 6.24984 16.043H13.6498C14.1165 16.043 14.4832 15.7514 14.4832 15.4097V6.66805C14.4832 6.48903 14.5543 6.31734 14.6809 6.19075C14.8075 6.06416 14.9791 5.99305 15.1582 5.99305C15.3372 5.99305 15.5089 6.06416 15.6355 6.19075C15.7621 6.31734 15.8332 6.48903 15.8332 6.66805V15.4097C15.8183 15.674 15.7512 15.9327 15.6356 16.1709C15.5201 16.409 15.3584 16.6219 15.1599 16.797C14.9615 16.9722 14.7303 17.1063 14.4796 17.1914C14.229 17.2766 13.9639 17.3111 13.6998 17.293ZM13.7998 6.45971C13.7175 6.46084 13.6357 6.44543 13.5593 6.41442C13.483 6.38341 13.4137 6.33742 13.3554 6.27915C13.2971 6.22089 13.2511 6.15155 13.2201 6.07521C13.1891 5.99888 13.1737 5.9171 13.1748 5.83471V4.59305C13.1748 4.25138 12.7748 3.95971 12.3415 3.95971H7.68317C7.22484 3.95971 6.84984 4.25138 6.84984 4.59305V5.83471C6.84984 6.00047 6.78399 6.15945 6.66678 6.27666C6.54957 6.39387 6.3906 6.45971 6.22484 6.45971C6.05908 6.45971 5.90011 6.39387 5.7829 6.27666C5.66569 6.15945 5.59984 6.00047 5.59984 5.83471V4.59305C5.6321 4.06914 5.8682 3.57869 6.25758 3.22669C6.64696 2.87469 7.15867 2.68912 7.68317 2.70971H12.3165C12.8452 2.68237 13.3633 2.8649 13.7582 3.21759C14.153 3.57028 14.3926 4.06461 14.4248 4.59305V5.83471C14.4259 5.91749 14.4106 5.99966 14.3797 6.07645C14.3488 6.15324 14.3029 6.22313 14.2448 6.28205C14.1866 6.34098 14.1173 6.38776 14.041 6.41969C13.9646 6.45162 13.8826 6.46806 13.7998 6.46805V6.45971Z",
            "M8.5166 14.1695C8.35151 14.1674 8.19379 14.1008 8.07705 13.9841C7.9603 13.8673 7.89376 13.7096 7.8916 13.5445V9.76953C7.8916 9.60377 7.95745 9.4448 8.07466 9.32759C8.19187 9.21038 8.35084 9.14453 8.5166 9.14453C8.68236 9.14453 8.84133 9.21038 8.95854 9.32759C9.07575 9.4448 9.1416 9.60377 9.1416 9.76953V13.5362C9.14271 13.619 9.12735 13.7011 9.09644 13.7779C9.06552 13.8547 9.01966 13.9246 8.96152 13.9835C8.90337 14.0425 8.8341 14.0892 8.75772 14.1212C8.68134 14.1531 8.59938 14.1695 8.5166 14.1695Z",
            "M11.4832 14.1695C11.3174 14.1695 11.1584 14.1037 11.0412 13.9865C10.924 13.8693 10.8582 13.7103 10.8582 13.5445V9.76953C10.8582 9.60377 10.924 9.4448 11.0412 9.32759C11.1584 9.21038 11.3174 9.14453 11.4832 9.14453C11.6489 9.14453 11.8079 9.21038 11.9251 9.32759C12.0423 9.4448 12.1082 9.60377 12.1082 9.76953V13.5362C12.1082 13.7027 12.0426 13.8626 11.9256 13.9811C11.8086 14.0996 11.6497 14.1673 11.4832 14.1695Z");

        var angleNumericUpDown = new NumericUpDownExtended
        {
            Width = 68,
            Height = 24,
            MinHeight = 24,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        toolbar.Children.Add(angleNumericUpDown);
        BindResource(angleNumericUpDown, TemplatedControl.BackgroundProperty, "main_bg_brush");
        angleNumericUpDown.MaxHeight = 20;
        angleNumericUpDown.CornerRadius = new CornerRadius(4);
        angleNumericUpDown.Margin = new Thickness(6, 0, 4, 0);
        angleNumericUpDown.Bind(NumericUpDown.ValueProperty, new Binding("SaveAsTrendAllLinesModel.AngleDegrees"));
        // Listening for both Direct and Bubble routing also catches focus loss that bubbles up
        // from the inner text box. Events already marked handled are not delivered, because
        // handledEventsToo is not set.
        angleNumericUpDown.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(AngleNumericUpDown_LostFocus), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // With ClipValueToMinMax on, an entry below the minimum is clipped to it, so typing -5
        // yields 0. Each step of the increment changes the value by 0.1.
        angleNumericUpDown.Minimum = 0m;
        angleNumericUpDown.ClipValueToMinMax = true;
        angleNumericUpDown.Increment = 0.1m;
        angleNumericUpDown.IsNegative = false;
        angleNumericUpDown.Bind(Visual.IsVisibleProperty, new Binding("SaveAsTrendAllLinesModel.EnableAngleFixing"));
        angleNumericUpDown.ShowButtonSpinner = false;
        // The format prints group separators, at least one integer digit and up to sixteen
        // fractional digits, dropping trailing zeros. For example, 1234.5 shows as 1,234.5 and 45
        // as 45 in an invariant-style culture.
        angleNumericUpDown.FormatString = "#,0.################";
        // Parsing accepts digits and a decimal point only, with no sign.
        angleNumericUpDown.ParsingNumberStyle = NumberStyles.AllowDecimalPoint;

        // Attaches the collected scope to this control, then Complete finalizes it after every
        // registration above.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binds to the resource's observable, so the property updates whenever the resource found for
    /// the key changes, for example on a theme switch, rather than holding a one-time value.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// The path coordinates are laid out for a 20x20 canvas, and the Viewbox scales that canvas to
    /// the requested size. Size 24 scales by 1.2, and size 20 draws at 1:1.
    /// </summary>
    private static Viewbox CreateIcon(double size, string fillKey, params string[] pathData)
    {
        var viewbox = new Viewbox
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = size,
            Height = size
        };

        var iconCanvas = new Canvas
        {
            Width = 20,
            Height = 20
        };
        viewbox.Child = iconCanvas;

        foreach (var data in pathData)
        {
            // Each figure becomes its own Path with the same resource-bound fill, so all parts of
            // the icon recolor together.
            var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data) };
            BindResource(path, Shape.FillProperty, fillKey);
            iconCanvas.Children.Add(path);
        }

        return viewbox;
    }

    /// <summary>
    /// Returns a new Style on every call, so each combo box gets its own instance. It hides the
    /// template part named "toggle", leaving only the selection content visible.
    /// </summary>
    private static Style CreateHiddenToggleStyle()
    {
        return new Style(x => x.OfType<ComboBox>().Template().OfType<ToggleButton>().Name("toggle"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        };
    }

    /// <summary>
    /// Builds one dropdown entry. The chooser's Thickness comes from the list item, and
    /// TextBlockWidth of 0 leaves no room for a number label.
    /// </summary>
    private static Control CreateThicknessItem()
    {
        var chooser = new LineThicksChooser
        {
            Height = 20,
            Width = 100,
            TextBlockWidth = 0
        };
        // An empty Binding targets the whole DataContext, which is the list item this template is
        // rendering.
        chooser.Bind(LineThicksChooser.ThicknessProperty, new Binding());
        chooser.Template = new FuncControlTemplate<LineThicksChooser>((_, scope) =>
        {
            // The rectangle and the LineGraphic border sit in one Panel, so they overlap rather
            // than lie side by side.
            var graphicRectangle = new Rectangle
            {
                Name = "GraphicRectangle",
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = Brush.Parse("#FF5500"),
                RadiusX = 6,
                RadiusY = 6,
                StrokeThickness = 1
            };
            graphicRectangle.Classes.Add("Fill");
            scope.Register("GraphicRectangle", graphicRectangle);

            // The name LineGraphic is what the thickness combo box's styles select on to hide this
            // border in the closed box and show it in the dropdown rows.
            var lineGraphic = new Border
            {
                Name = "LineGraphic",
                Background = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 64,
                Height = 6,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(3),
                Margin = new Thickness(8, 0, 0, 0)
            };
            // The border color follows the green_border_brush resource, while the background stays
            // fixed white.
            BindResource(lineGraphic, Border.BorderBrushProperty, "green_border_brush");
            scope.Register("LineGraphic", lineGraphic);

            return new Panel { Children = { graphicRectangle, lineGraphic } };
        });
        return chooser;
    }

    private static Control CreateDashStyleItem()
    {
        // The "Rect" class added below decides which of the template's styles apply to the line
        // graphic.
        var chooser = new DashStyleChooser
        {
            Width = 24,
            Height = 20
        };
        chooser.Classes.Add("Rect");
        // As with thickness, the empty binding hands the list item, here a dash style, to the
        // chooser.
        chooser.Bind(DashStyleChooser.DashStyleProperty, new Binding());
        chooser.Template = new FuncControlTemplate<DashStyleChooser>((_, scope) =>
        {
            var lineGraphic = new Border
            {
                Name = "LineGraphic",
                Width = 24,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(8, 0, 0, 0)
            };
            BindResource(lineGraphic, Border.BorderBrushProperty, "green_border_brush");
            // These selectors start from a DashStyleChooser's template, so they act on the
            // LineGraphic border according to the chooser's class: Rect gives height 8, Thin gives
            // height 2, both with a 3 pixel border.
            lineGraphic.Styles.Add(new Style(x => x.OfType<DashStyleChooser>().Class("Rect").Template().OfType<Border>().Name("LineGraphic"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(Border.BorderThicknessProperty, new Thickness(3))
                }
            });
            lineGraphic.Styles.Add(new Style(x => x.OfType<DashStyleChooser>().Class("Thin").Template().OfType<Border>().Name("LineGraphic"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 2d),
                    new Setter(Border.BorderThicknessProperty, new Thickness(3))
                }
            });
            lineGraphic.Styles.Add(new Style(x => x.OfType<DashStyleChooser>().Class("Rect").Template().OfType<Border>().Name("RectFill"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Brush.Parse("#FF5500")) }
            });
            // For Rect choosers the border brush is replaced by a fixed color, overriding the
            // resource binding made above while the style matches.
            lineGraphic.Styles.Add(new Style(x => x.OfType<DashStyleChooser>().Class("Rect").Template().OfType<Border>().Name("LineGraphic"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, Brush.Parse("#FF5500")) }
            });
            scope.Register("LineGraphic", lineGraphic);

            // The empty 24-wide border and the line graphic overlap in the panel, so the root is
            // at least 24 pixels wide.
            var rootPanel = new Panel
            {
                Name = "RootPanel",
                Children = { new Border { Width = 24 }, lineGraphic }
            };
            scope.Register("RootPanel", rootPanel);

            return rootPanel;
        });
        return chooser;
    }
}
