/*
 * Builds, in code, one row of the price-level list: a 28-pixel-high grid of editors and action
 * buttons above a thin divider. No data context is set here, so every binding path (Color,
 * IsSignal, IsPushSupported and so on) resolves against whatever level object the row inherits
 * when it is placed. "Self" bindings hand that same level object to button Tags and editor
 * contents, so the click handlers and templates can reach it directly. Themes, icon geometries and
 * templates are looked up once from this control's resources while the row is built. Brushes use
 * dynamic resources and keep following resource changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using TradeApp.Core;
using TradeApp.Core.Localization;
using AvaloniaGridLength = Avalonia.Controls.GridLength;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.DOM;

public partial class SimpleLevelsControl : UserControl
{
    /// <summary>
    /// Each call creates a complete, independent set of controls and its own name scope, so it can
    /// run once per level. This control's resources must be reachable when it runs. Every
    /// FindResource result is cast with "as", so a missing or mistyped key leaves a null theme,
    /// geometry or template instead of throwing.
    /// </summary>
    private Control BuildLevelRow()
    {
        // A separate scope per row lets each row register the same two names. If rows shared one
        // scope, registering "ColorPreviewButton" a second time for a different control would
        // throw.
        var nameScope = new NameScope();

        // The 16×16 swatch sits inside a 22×22 styled frame in column 1. With zero padding and
        // stretched content alignment, the inner border fills the whole button, so the swatch
        // shows the full level colour. It neither takes focus nor joins tab order, so clicking it
        // does not pull keyboard focus away from an editor.
        var colorPreviewButton = new Button
        {
            Name = "ColorPreviewButton",
            Classes = { "Ghost" },
            Theme = this.FindResource("LevelActionButtonTheme") as ControlTheme,
            Width = 16,
            Height = 16,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(1),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Focusable = false,
            IsTabStop = false,
            [!Button.TagProperty] = new Avalonia.Data.Binding("Self"),
            Content = new Border
            {
                CornerRadius = new Avalonia.CornerRadius(1),
                // A brush has no data context of its own: the border takes the level's colour as a brush.
                [!Border.BackgroundProperty] = new Avalonia.Data.Binding("Color") { Converter = new FuncValueConverter<Color, IBrush>(c => new SolidColorBrush(c)) }
            }
        };
        // The handler is added with handledEventsToo set to false, so it runs only while Click is
        // unhandled. Tag is bound to "Self", so the handler can tell which level was clicked
        // without walking up to the row's data context.
        colorPreviewButton.AddHandler(Button.ClickEvent, OpenLevelColorPicker, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        // The registered key matches the control's Name, so a lookup through this row's scope
        // finds this row's swatch and not another row's.
        nameScope.Register("ColorPreviewButton", colorPreviewButton);

        // The signal toggle sits in column 5. FallbackValue false hides it when CanChangeType
        // cannot be resolved, for example while the data context is null. Hit testing is turned
        // off while IsChangingType is true, so a second click cannot start a new change before the
        // current one ends.
        var signalButton = new ToggleButton
        {
            [Grid.ColumnProperty] = 5,
            Theme = this.FindResource("LevelActionToggleTheme") as ControlTheme,
            [!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("secondary_button_bg_brush"),
            Width = 28,
            Height = 28,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            Padding = new Avalonia.Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Focusable = false,
            [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("CanChangeType") { FallbackValue = false },
            [!InputElement.IsHitTestVisibleProperty] = new Avalonia.Data.Binding("!IsChangingType"),
            [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsSignal") { Mode = BindingMode.OneWay },
            Classes = { "LevelSignalAction" },
            [Avalonia.Controls.ToolTip.TipProperty] = ProgramCore.Localizer["MakeLevelSignal"],
            [Avalonia.Controls.ToolTip.PlacementProperty] = PlacementMode.Bottom,
            [Avalonia.Controls.ToolTip.VerticalOffsetProperty] = 6.0,
            [Avalonia.Controls.ToolTip.ShouldUseOverlayLayerProperty] = true,
            [AutomationProperties.AutomationIdProperty] = "SignalLevel",
            [Avalonia.Automation.AutomationProperties.NameProperty] = ProgramCore.Localizer["MakeLevelSignal"],
            Content = new Viewbox
            {
                Width = 18,
                Height = 18,
                Stretch = Avalonia.Media.Stretch.Uniform,
                Child = new Canvas
                {
                    Width = 20,
                    Height = 20,
                    Children =
                    {
                        new Path
                        {
                            // The bell geometry is laid out on a 20×20 canvas, and the Viewbox
                            // scales it uniformly to 18×18. That is a factor of 0.9, so the 1.498
                            // stroke draws at about 1.35 pixels. No Stroke brush is set here, so
                            // the bell shows only if a style supplies one.
                            Data = this.FindResource("level-bell") as Geometry,
                            StrokeThickness = 1.498,
                            StrokeLineCap = Avalonia.Media.PenLineCap.Round,
                            StrokeJoin = Avalonia.Media.PenLineJoin.Round
                        }
                    }
                }
            }
        };
        // IsChecked is bound one way, so clicking the toggle never writes IsSignal back; the
        // click handler decides the new state. The "Active" class follows the same property, so
        // styles track the bound value, not the local check state the click leaves behind.
        signalButton.BindClass("Active", new Avalonia.Data.Binding("IsSignal"), null);
        // This handler is also registered with handledEventsToo false. While IsChangingType is true, the
        // "!IsChangingType" hit-test binding keeps the click from arriving at all.
        signalButton.AddHandler(Button.ClickEvent, LevelType_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        // The button is visible when the level can change type and either its exchange has no
        // server alerts (IsPushSupported false) or pushes are on in the settings (IsPushAvailable).
        // It is enabled only when IsPushSupported is true. For example, a level on an exchange
        // without server alerts shows a disabled button, so its tooltip can explain why; on a
        // supported exchange with pushes off in the settings the button is hidden.
        var pushButton = new Button
        {
            [Grid.ColumnProperty] = 6,
            Name = "LevelPushButton",
            Theme = this.FindResource("LevelActionButtonTheme") as ControlTheme,
            Width = 28,
            Height = 28,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            Padding = new Avalonia.Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Focusable = false,
            [!InputElement.IsEnabledProperty] = new Avalonia.Data.Binding("IsPushSupported") { FallbackValue = false },
            [!InputElement.IsHitTestVisibleProperty] = new Avalonia.Data.Binding("!IsChangingType"),
            Classes = { "LevelPushAction" },
            [Avalonia.Controls.ToolTip.PlacementProperty] = PlacementMode.Right,
            [Avalonia.Controls.ToolTip.VerticalOffsetProperty] = 0.0,
            [Avalonia.Controls.ToolTip.ShouldUseOverlayLayerProperty] = true,
            [Avalonia.Controls.ToolTip.ShowOnDisabledProperty] = true,
            [AutomationProperties.AutomationIdProperty] = "SignalMobileNotification",
            [Avalonia.Automation.AutomationProperties.NameProperty] = ProgramCore.Localizer["SignalMobileNotification"],
            [!Avalonia.Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Avalonia.Data.Binding("CanChangeType") { FallbackValue = false },
                    new MultiBinding
                    {
                        Converter = BoolConverters.Or,
                        Bindings =
                        {
                            new Avalonia.Data.Binding("!IsPushSupported") { FallbackValue = false },
                            new Avalonia.Data.Binding("IsPushAvailable") { FallbackValue = false }
                        }
                    }
                }
            },
            [Avalonia.Controls.ToolTip.TipProperty] = new Avalonia.Controls.Panel
            {
                IsHitTestVisible = false,
                Children =
                {
                    new Avalonia.Controls.Panel
                    {
                        // The tooltip holds two branches, and the bound IsPushSupported value
                        // picks which one shows. When it is true, one of the Enable/Disable texts
                        // appears, depending on IsServerAlert (a push level). When it is false,
                        // the fixed notice appears. ShowOnDisabled above is what lets this notice
                        // appear while the button is disabled.
                        [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsPushSupported"),
                        Children =
                        {
                            new TextBlock
                            {
                                // The two texts are bound to IsServerAlert and its negation, so
                                // exactly one of them is visible once the binding resolves. The
                                // tooltip therefore describes the action a click would take, not
                                // the current state.
                                Text = ProgramCore.Localizer["EnableSignalMobileNotification"],
                                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("!IsServerAlert")
                            },
                            new TextBlock
                            {
                                Text = ProgramCore.Localizer["DisableSignalMobileNotification"],
                                [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsServerAlert")
                            }
                        }
                    },
                    new TextBlock
                    {
                        Text = ProgramCore.Localizer["SignalMobileNotificationBinanceOnly"],
                        [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("!IsPushSupported")
                    }
                }
            },
            Content = new Viewbox
            {
                Width = 18,
                Height = 18,
                Stretch = Avalonia.Media.Stretch.Uniform,
                Child = new Canvas
                {
                    Width = 20,
                    Height = 20,
                    Children =
                    {
                        new Path
                        {
                            // Neither Fill nor Stroke is set on this path, so the icon's look
                            // depends entirely on the theme and the "LevelPushAction" styles.
                            // Without them it draws nothing.
                            Data = this.FindResource("smartphone") as Geometry
                        }
                    }
                }
            }
        };
        // As with the signal toggle, "Active" mirrors IsServerAlert, so the highlight reflects the
        // bound state, not the press.
        pushButton.BindClass("Active", new Avalonia.Data.Binding("IsServerAlert"), null);
        // The button is disabled when IsPushSupported is false, and it ignores hits while
        // IsChangingType is true. In either case Click never fires, and the handler only runs when
        // a push change is actually possible.
        pushButton.AddHandler(Button.ClickEvent, TogglePushButton_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        // The button is registered by the same name as its Name property, so a lookup through the
        // row's scope returns this row's button.
        nameScope.Register("LevelPushButton", pushButton);

        // The delete button goes in column 8, an Auto column placed after the star column. It
        // therefore stays pinned to the row's right edge however wide the row is. Its Tag is bound
        // to the level object, so the handler knows which level to remove.
        var deleteButton = new Button
        {
            [Grid.ColumnProperty] = 8,
            Theme = this.FindResource("LevelActionButtonTheme") as ControlTheme,
            CornerRadius = new Avalonia.CornerRadius(6),
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.TagProperty] = new Avalonia.Data.Binding("Self"),
            Padding = new Avalonia.Thickness(0),
            Focusable = false,
            Content = new Path
            {
                Width = 12,
                Height = 12,
                Stretch = Avalonia.Media.Stretch.Uniform,
                [!Shape.FillProperty] = new DynamicResourceExtension("icon_2_brush"),
                Data = this.FindResource("delete") as Geometry
            }
        };
        // Like the other handlers, this one is registered for direct and bubbling Click and skips
        // events already marked handled.
        deleteButton.AddHandler(Button.ClickEvent, OnDeleteLevelClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        // The outer panel stacks the control row above a one-pixel divider, whose vertical margins
        // give 8 pixels of space on each side. The 16-pixel right margin keeps the delete button
        // clear of whatever sits to the right of the list.
        var root = new StackPanel
        {
            Margin = new Avalonia.Thickness(0, 0, 16, 0),
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Children =
            {
                new Grid
                {
                    // The fixed height matches the 28-pixel editors and buttons. Columns 0–6 and 8
                    // are Auto, and column 7 is an empty star column that soaks up spare width.
                    // With everything visible, the content needs 100 + (8+22) + (8+68) + (8+76) +
                    // 3×(8+28) + 28 = 426 pixels. Hidden signal or push buttons take no space,
                    // margins included, so their Auto columns collapse to zero. The repeat toggle
                    // in column 4 binds IsRepeatable without the OneWay mode given to the signal
                    // toggle, so it uses IsChecked's default binding mode.
                    Height = 28,
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(AvaloniaGridLength.Auto),
                        new ColumnDefinition(new AvaloniaGridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(AvaloniaGridLength.Auto)
                    },
                    Children =
                    {
                        new DeferredLevelEditor
                        {
                            // The price cell is the widest at 100 pixels and shows an I-beam
                            // cursor to suggest it can be edited. Its content is bound to the
                            // level object, so both the preview and editor templates receive that
                            // level; DeferredLevelEditor decides which template is shown. The
                            // thickness and dash cells follow the same pattern with their own
                            // templates.
                            [Grid.ColumnProperty] = 0,
                            Width = 100,
                            Height = 28,
                            Cursor = new Cursor(StandardCursorType.Ibeam),
                            [!ContentPresenter.ContentProperty] = new Avalonia.Data.Binding("Self"),
                            ContentTemplate = this.FindResource("LevelPricePreview") as Avalonia.Controls.Templates.IDataTemplate,
                            EditorTemplate = this.FindResource("LevelPriceEditor") as Avalonia.Controls.Templates.IDataTemplate
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "ColorPickerStyled" },
                            Width = 22,
                            Height = 22,
                            Margin = new Avalonia.Thickness(8, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = colorPreviewButton
                        },
                        new DeferredLevelEditor
                        {
                            [Grid.ColumnProperty] = 2,
                            Width = 68,
                            Height = 28,
                            Margin = new Avalonia.Thickness(8, 0, 0, 0),
                            [!ContentPresenter.ContentProperty] = new Avalonia.Data.Binding("Self"),
                            ContentTemplate = this.FindResource("LevelThickPreview") as Avalonia.Controls.Templates.IDataTemplate,
                            EditorTemplate = this.FindResource("LevelThickEditor") as Avalonia.Controls.Templates.IDataTemplate
                        },
                        new DeferredLevelEditor
                        {
                            [Grid.ColumnProperty] = 3,
                            Width = 76,
                            Height = 28,
                            Margin = new Avalonia.Thickness(8, 0, 0, 0),
                            [!ContentPresenter.ContentProperty] = new Avalonia.Data.Binding("Self"),
                            ContentTemplate = this.FindResource("LevelDashPreview") as Avalonia.Controls.Templates.IDataTemplate,
                            EditorTemplate = this.FindResource("LevelDashEditor") as Avalonia.Controls.Templates.IDataTemplate
                        },
                        new ToggleButton
                        {
                            [Grid.ColumnProperty] = 4,
                            Classes = { "LevelRepeat" },
                            Theme = this.FindResource("LevelActionToggleTheme") as ControlTheme,
                            Width = 28,
                            Height = 28,
                            Margin = new Avalonia.Thickness(8, 0, 0, 0),
                            Padding = new Avalonia.Thickness(0),
                            CornerRadius = new Avalonia.CornerRadius(6),
                            BorderThickness = new Avalonia.Thickness(0),
                            [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsRepeatable"),
                            Content = new Path
                            {
                                Width = 16,
                                Height = 16,
                                Stretch = Avalonia.Media.Stretch.Uniform,
                                Data = this.FindResource("undo") as Geometry
                            }
                        },
                        signalButton,
                        pushButton,
                        deleteButton
                    }
                },
                new Border
                {
                    Classes = { "LevelDivider" },
                    Height = 1,
                    Margin = new Avalonia.Thickness(0, 8, 0, 8),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("divider_border_brush")
                }
            }
        };

        // The scope is attached to the root so that a name lookup starting from any control in
        // this row climbs to the root and finds this row's registrations. The two registrations
        // above only become findable through this attachment.
        NameScope.SetNameScope(root, nameScope);
        // The row comes back without a data context, so all its bindings stay unresolved, and
        // their fallbacks apply, until it is placed under a level object.
        return root;
    }
}
