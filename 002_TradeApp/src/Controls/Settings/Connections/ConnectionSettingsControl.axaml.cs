/*
 * Builds the whole connection-settings view in code. alfZFvG9rOa takes a service provider and an
 * existing ConnectionSettingsControl and fills in its resources, styles, data templates and a
 * two-row, two-column grid of controls. One XamlIlContext carries shared state through every step:
 * a parent stack that PushParent/PopParent keep balanced so dynamic-resource, localization and
 * binding extensions resolve against the element being built, a ProvideTargetProperty slot that is
 * set just before each ProvideValue and cleared just after, and a name scope that collects named
 * elements. Key presses, clicks and the add-connection control's OnExchangeSelected event go to
 * handler methods on the root, and the name scope is attached and completed only after the tree is
 * done.
 */
#pragma warning disable CS1591, CS0169, CS0414, CS0649
namespace TradeApp.Controls.Settings.Connections;

internal sealed partial class ConnectionSettingsControl : TradeAppReactiveUserControl<global::TradeApp.ViewModels.Controls.Settings.ConnectionSettingsViewModel> {
    /// <summary>
    /// Takes the service provider used for markup-extension lookups and the control instance to
    /// populate. It creates no new root, so every property, style and child it sets lands on root
    /// itself. The unsafe modifier is needed for the function-pointer casts handed to the deferred
    /// factories that build resources and template content later.
    /// </summary>
    private static unsafe void alfZFvG9rOa(global::System.IServiceProvider serviceProvider, global::TradeApp.Controls.Settings.Connections.ConnectionSettingsControl root)
    {
        // The context is the one piece of state shared by every step: it wraps serviceProvider,
        // holds the parent stack and the name scope, and is passed to every ProvideValue call and
        // deferred factory below. The object array adds one extra provider entry, and the string
        // identifies the markup resource this tree belongs to.
        global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeApp.Controls.Settings.Connections.ConnectionSettingsControl> context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TradeApp.Controls.Settings.Connections.ConnectionSettingsControl>(serviceProvider, new object[] { global::CompiledAvaloniaXaml.dbg.dfq.Singleton }, "avares://Braroro.terminal/Controls/Settings/Connections/ConnectionSettingsControl.axaml");
        // Every event-handler delegate below is created on context.RootObject, so each handler it
        // names is a method of this same root instance. IntermediateRoot is set to the same
        // object.
        context.RootObject = root;
        context.IntermediateRoot = root;
        // These three locals are all root under different names. One later receives Content and
        // the final EndInit, one is tested when the name scope is attached at the end, and one
        // receives the opening BeginInit just below. That BeginInit starts an initialization batch
        // that stays open until every child has been built.
        var rootComingFromTheTopDown_1 = root;
        var objectCreatedFromTheTopDown_2 = root;
        var objectCreatedFromTheTopDown_1 = root;
        ((global::System.ComponentModel.ISupportInitialize)(objectCreatedFromTheTopDown_1)).BeginInit();
        var obj3 = root;
        // Root is pushed as the first parent, so resource and style lookups made while its own
        // resources and styles are filled start from root. The matching PopParent is the last one
        // in the method, and it runs just before root's EndInit.
        context.PushParent(obj3);
        var add_0_0 = obj3;
        var add1_0 = (add_0_0).Resources as global::Avalonia.Controls.ResourceDictionary;
        if ((object)add1_0 != null) {
            // Resources is read through an as-cast, so the capacity reservation is skipped when
            // the result is not a ResourceDictionary. The +5 reserves room for exactly the five
            // AddDeferred entries that follow. For an empty dictionary the capacity becomes 0 + 5
            // = 5, so inserting them needs no regrowth. Each of those entries maps a key to a
            // factory reached through a function pointer plus the context. The object is built
            // only when the key is first looked up, so a failure inside a factory surfaces at
            // lookup time rather than here.
            add1_0.EnsureCapacity(add1_0.Count + 5);
        }
        // The KeyDown handler fupZFkgNv7p is attached to root itself with Direct and Bubble
        // routing and handledEventsToo false. It therefore sees key presses raised on root or
        // bubbling up from any descendant, except those already marked handled lower in the tree.
        add_0_0.AddHandler<global::Avalonia.Input.KeyEventArgs>(global::Avalonia.Input.InputElement.KeyDownEvent, new global::System.EventHandler<global::Avalonia.Input.KeyEventArgs>(context.RootObject.fupZFkgNv7p), global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        ((global::Avalonia.Controls.ResourceDictionary)(add_0_0.Resources)).AddDeferred("enumConverter", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_1), context));
        ((global::Avalonia.Controls.ResourceDictionary)(add_0_0.Resources)).AddDeferred("autoIdConverter", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_2), context));
        ((global::Avalonia.Controls.ResourceDictionary)(add_0_0.Resources)).AddDeferred("ClearGlyphGeometry", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_3), context));
        ((global::Avalonia.Controls.ResourceDictionary)(add_0_0.Resources)).AddDeferred("ClearGlyphGeometryAlt", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_4), context));
        ((global::Avalonia.Controls.ResourceDictionary)(add_0_0.Resources)).AddDeferred("ConnectedWalletCheckGeometry", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_5), context));
        // Three style objects returned by dbg helpers are added first, each given its own root
        // service provider built from the context. The styles declared locally below are appended
        // after them, so the collection keeps this order: helper styles first, then the local
        // ones.
        add_0_0.Styles.Add((global::Avalonia.Styling.IStyle)global::CompiledAvaloniaXaml.dbg.vej(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        add_0_0.Styles.Add((global::Avalonia.Styling.IStyle)global::CompiledAvaloniaXaml.dbg.ved(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        add_0_0.Styles.Add((global::Avalonia.Styling.IStyle)global::CompiledAvaloniaXaml.dbg.veh(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
        var add5_0 = add_0_0;
        var target6_0 = add5_0.Styles;
        // This style targets FlyoutPresenter elements that carry the TooltipLike class. Its
        // setters apply only to flyouts that add this class, not to every flyout presenter.
        var get9_0 = new global::Avalonia.Styling.Style();
        var __inst10_0 = get9_0;
        // The style is pushed as parent while its setters are built, so the dynamic-resource
        // extensions inside it resolve with the style as their nearest parent. It is popped before
        // the finished style is added to Styles.
        context.PushParent(__inst10_0);
        __inst10_0.Selector = (global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.FlyoutPresenter)), "TooltipLike"));
        var __inst10_0_arg = __inst10_0;
        ((global::Avalonia.Styling.StyleBase)(__inst10_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            // Opacity is fixed at 1.0 for every presenter this style matches.
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Visual.OpacityProperty,
            Value = (object)1.0000000d
        }));
        var __inst11_0 = __inst10_0_arg;
        // Setters whose value comes from a dynamic resource are built step by step rather than
        // with an initializer. The setter must exist and be pushed as parent before ProvideValue
        // runs, and Property is assigned before Value is obtained.
        var get12_0 = new global::Avalonia.Styling.Setter();
        var __inst13_0 = get12_0;
        context.PushParent(__inst13_0);
        __inst13_0.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
        var __inst13_0_Value_1 = __inst13_0;
        // ProvideValue of a DynamicResourceExtension yields a binding-like object rather than a
        // brush. The setter therefore keeps following the tooltip_bg_brush key and picks up a
        // replacement when that resource changes.
        var get15_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"tooltip_bg_brush");
        // ProvideTargetProperty is set only for the length of the ProvideValue call and cleared
        // right after, so the next extension never sees a stale target. The same set, call, clear
        // pattern repeats around every extension in this method.
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet15_0 = get15_0.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst13_0_Value_1.Value = tmpGet15_0;
        // This pops the setter pushed above. The setter joins the style only after its Value is in
        // place, so the style never holds a setter without a value.
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(get12_0));
        var __inst16_0 = __inst10_0_arg;
        var get17_0 = new global::Avalonia.Styling.Setter();
        var __inst18_0 = get17_0;
        context.PushParent(__inst18_0);
        __inst18_0.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
        var __inst18_0_Value_1 = __inst18_0;
        // The border colour comes from tooltip_border_brush. The BorderThickness of 1 set further
        // down is what makes it visible.
        var get19_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"tooltip_border_brush");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet19_0 = get19_0.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst18_0_Value_1.Value = tmpGet19_0;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(get17_0));
        var __inst20_0 = __inst10_0_arg;
        var get21_0 = new global::Avalonia.Styling.Setter();
        var __inst22_0 = get21_0;
        context.PushParent(__inst22_0);
        // Foreground uses the general text_01_brush key, while background and border use
        // tooltip-specific keys.
        __inst22_0.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
        var __inst22_0_Value_1 = __inst22_0;
        var get23_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"text_01_brush");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet23_0 = get23_0.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst22_0_Value_1.Value = tmpGet23_0;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(get21_0));
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            // Corners are rounded by 4 on all sides, and Padding is 12 left and right and 4 top
            // and bottom. These fixed values do not depend on any resource.
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
            Value = (object)new global::Avalonia.CornerRadius(4.0000000d, 4.0000000d, 4.0000000d, 4.0000000d)
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
            Value = (object)new global::Avalonia.Thickness(12.000000d, 4.0000000d, 12.000000d, 4.0000000d)
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
            Value = (object)new global::Avalonia.Thickness(1.0000000d, 1.0000000d, 1.0000000d, 1.0000000d)
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            // Width is fixed at 300 for TooltipLike presenters. After a 1 px border and 12 px
            // padding on each side, the content gets 300 − 2×1 − 2×12 = 274 px.
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty,
            Value = (object)300.00000d
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst10_0_arg)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            // Horizontal scrolling is disabled through the attached ScrollViewer property. Content
            // is therefore measured against the 274 px available width instead of an unlimited
            // width.
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty,
            Value = (object)global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        }));
        // The style's parent is popped, and only then is the style added, so Styles never receives
        // a half-built style.
        context.PopParent();
        target6_0.Add(get9_0);
        var target9_0 = add5_0.Styles;
        // TextBox elements with class SettingsField get height 28, width 282, left alignment and a
        // 4 px top margin. These values need no resource lookup, so this style is built with
        // initializers and is never pushed as parent.
        var get27_0 = new global::Avalonia.Styling.Style
        {
            Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBox)), "SettingsField")
        };
        var __inst28_0 = get27_0;
        ((global::Avalonia.Styling.StyleBase)(__inst28_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty,
            Value = (object)28.000000d
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst28_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty,
            Value = (object)282.00000d
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst28_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty,
            Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst28_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty,
            Value = (object)new global::Avalonia.Thickness(0.0000000d, 4.0000000d, 0.0000000d, 0.0000000d)
        }));
        // The TextBox style is added now, before the matching ComboBox style is built.
        target9_0.Add(get27_0);
        var target27_0 = add5_0.Styles;
        // ComboBox elements with class SettingsField get the same four values as the TextBox
        // style. The two styles are separate objects, so changing one leaves the other as it is.
        var get28_0 = new global::Avalonia.Styling.Style
        {
            Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.ComboBox)), "SettingsField")
        };
        var __inst29_0 = get28_0;
        ((global::Avalonia.Styling.StyleBase)(__inst29_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty,
            Value = (object)28.000000d
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst29_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty,
            Value = (object)282.00000d
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst29_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty,
            Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left
        }));
        ((global::Avalonia.Styling.StyleBase)(__inst29_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty,
            Value = (object)new global::Avalonia.Thickness(0.0000000d, 4.0000000d, 0.0000000d, 0.0000000d)
        }));
        target27_0.Add(get28_0);
        var target29_0 = add5_0.Styles;
        // This style matches Border elements with class InfoIconHost, which includes
        // MarketDataViewModeHint further down. Its Background setter uses a dynamic resource, so
        // the style is pushed as parent while it is built.
        var get31_0 = new global::Avalonia.Styling.Style();
        var __inst32_0 = get31_0;
        context.PushParent(__inst32_0);
        __inst32_0.Selector = (global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "InfoIconHost"));
        var __inst32_0_arg = __inst32_0;
        ((global::Avalonia.Styling.StyleBase)(__inst32_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            // BorderBrush is set to null, so these host borders draw no border line.
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty,
            Value = null
        }));
        var __inst33_0 = __inst32_0_arg;
        var get35_0 = new global::Avalonia.Styling.Setter();
        var __inst36_0 = get35_0;
        context.PushParent(__inst36_0);
        __inst36_0.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty;
        var __inst36_0_Value_1 = __inst36_0;
        // Background uses main_bg_brush, the same key bound on the outer grid and on the list, so
        // the icon host blends with the page background.
        var get37_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"main_bg_brush");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet37_0 = get37_0.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst36_0_Value_1.Value = tmpGet37_0;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst32_0_arg)).Add((global::Avalonia.Styling.SetterBase)(get35_0));
        context.PopParent();
        target29_0.Add(get31_0);
        var target33_0 = add5_0.Styles;
        // Path elements with class InfoIconGlyph get their geometry, fill and margin from this
        // style. The path inside MarketDataViewModeHint sets nothing but this class and relies on
        // these setters.
        var get38_0 = new global::Avalonia.Styling.Style();
        var __inst39_0 = get38_0;
        context.PushParent(__inst39_0);
        __inst39_0.Selector = (global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Shapes.Path)), "InfoIconGlyph"));
        var __inst39_0_arg = __inst39_0;
        var target38_0 = __inst39_0;
        var get41_0 = new global::Avalonia.Styling.Setter();
        var __inst42_0 = get41_0;
        context.PushParent(__inst42_0);
        __inst42_0.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Shapes.Path.DataProperty;
        var __inst42_0_Value_1 = __inst42_0;
        // Unlike the dynamic lookups around it, the StaticResource extension looks up info-circle
        // once, when ProvideValue runs here, against the current parent chain. A later replacement
        // of that resource is not reflected in the setter.
        var get43_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"info-circle");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet43_0 = get43_0.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst42_0_Value_1.Value = tmpGet43_0;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst39_0_arg)).Add((global::Avalonia.Styling.SetterBase)(get41_0));
        // __inst44_0 is the same style object as __inst39_0_arg, so the fill and margin setters
        // both land on the InfoIconGlyph style.
        var __inst44_0 = __inst39_0_arg;
        var get45_0 = new global::Avalonia.Styling.Setter();
        var __inst46_0 = get45_0;
        context.PushParent(__inst46_0);
        __inst46_0.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var __inst46_0_Value_1 = __inst46_0;
        // The glyph fill follows icon_2_brush dynamically.
        var get47_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"icon_2_brush");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet47_0 = get47_0.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst46_0_Value_1.Value = tmpGet47_0;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst44_0)).Add((global::Avalonia.Styling.SetterBase)(get45_0));
        ((global::Avalonia.Styling.StyleBase)(__inst44_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            // A 4 px left margin places the glyph 4 px inside the left edge of its host border.
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty,
            Value = (object)new global::Avalonia.Thickness(4.0000000d, 0.0000000d, 0.0000000d, 0.0000000d)
        }));
        context.PopParent();
        target33_0.Add(get38_0);
        // This DataTemplate for UserConnectionViewModel is registered in root's DataTemplates. It
        // applies to content hosts inside this control whose content is a UserConnectionViewModel
        // and that have no template of their own.
        var target38_1 = add5_0.DataTemplates;
        var get51_0 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
        var __inst52_0 = get51_0;
        context.PushParent(__inst52_0);
        __inst52_0.DataType = (typeof(global::TradeApp.ViewModels.Controls.Settings.UserConnectionViewModel));
        // The template content is a deferred factory through Build_6 and the context, so a fresh
        // control tree is built each time the template is applied rather than once here.
        __inst52_0.Content = (global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_6), context));
        context.PopParent();
        target38_1.Add(get51_0);
        // A Grid becomes root's Content right after its BeginInit and before any of its properties
        // or children are set, so it is already in root's tree while being filled.
        var target31_0 = rootComingFromTheTopDown_1;
        var gridCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Grid();
        var supportInitialize61_4 = gridCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(gridCreatedFromTheTopDown_2)).BeginInit();
        target31_0.Content = gridCreatedFromTheTopDown_2;
        var gridCreatedFromTheTopDown_1 = gridCreatedFromTheTopDown_2;
        var gridCreatedFromTheTopDown2_1 = gridCreatedFromTheTopDown_1;
        context.PushParent(gridCreatedFromTheTopDown2_1);
        var gridCreatedFromTheTopDown = gridCreatedFromTheTopDown2_1;
        var targetInTheTopDown_1 = gridCreatedFromTheTopDown2_1;
        // The grid background is bound, not assigned. The value from the DynamicResourceExtension
        // is applied with Bind, so the grid follows main_bg_brush whenever that resource changes.
        var propertyInTheTopDown_7 = global::Avalonia.Controls.Panel.BackgroundProperty;
        var get66_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"main_bg_brush");
        context.ProvideTargetProperty = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Panel.BackgroundProperty;
        var tmpInTheTopDown67_1 = get66_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(targetInTheTopDown_1)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown67_1);
        ((global::Avalonia.Layout.Layoutable)(gridCreatedFromTheTopDown)).Margin = (new global::Avalonia.Thickness(0.0000000d, 0.0000000d, 0.0000000d, 0.0000000d));
        var rows72_1 = gridCreatedFromTheTopDown;
        // Row 0 is Auto-sized and row 1 takes all remaining height. Row 0 holds the
        // AddConnectionButton, whose height of 28 plus a bottom margin of 4 gives 32 px. Capacity
        // is 2 because exactly two rows are added.
        var get73_0 = new global::Avalonia.Controls.RowDefinitions();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)(get73_0)).Capacity = (2);
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)(get73_0)).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.000000d, global::Avalonia.Controls.GridUnitType.Auto)));
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)(get73_0)).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(1.0000000d, global::Avalonia.Controls.GridUnitType.Star)));
        rows72_1.RowDefinitions = get73_0;
        // The columns are a fixed 254 px left column for the scrolling list and a star column for
        // the ContentControl. At 800 px total width, for example, the right column gets 800 − 254
        // = 546 px.
        var columns64_1 = gridCreatedFromTheTopDown;
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columns64_1.ColumnDefinitions)).Add(new global::Avalonia.Controls.ColumnDefinition
        {
            Width = new global::Avalonia.Controls.GridLength(254.00000d, global::Avalonia.Controls.GridUnitType.Pixel)
        });
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(columns64_1.ColumnDefinitions)).Add(new global::Avalonia.Controls.ColumnDefinition
        {
            Width = new global::Avalonia.Controls.GridLength(1.0000000d, global::Avalonia.Controls.GridUnitType.Star)
        });
        // The button is added to the grid's children right after BeginInit. Its row, span, name
        // and other properties are set once it is already a child.
        var children110_1 = ((global::Avalonia.Controls.Panel)(gridCreatedFromTheTopDown)).Children;
        var buttonCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Button();
        var supportInitialize165_4 = buttonCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(buttonCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children110_1)).Add(buttonCreatedFromTheTopDown_2);
        var buttonCreatedFromTheTopDown_1 = buttonCreatedFromTheTopDown_2;
        var buttonCreatedFromTheTopDown2_1 = buttonCreatedFromTheTopDown_1;
        context.PushParent(buttonCreatedFromTheTopDown2_1);
        // The button sits in row 0 and spans both columns, so it can be wider than the 254 px left
        // column. Its MinWidth of 523 depends on that span.
        global::Avalonia.Controls.Grid.SetRow((global::Avalonia.Controls.Control)(buttonCreatedFromTheTopDown2_1), 0);
        global::Avalonia.Controls.Grid.SetColumnSpan((global::Avalonia.Controls.Control)(buttonCreatedFromTheTopDown2_1), 2);
        var buttonCreatedFromTheTopDown = buttonCreatedFromTheTopDown2_1;
        // The button is named AddConnectionButton and registered in the context's name scope. The
        // popup further down finds it by this exact name for both its PlacementTarget and its
        // width binding, so a rename here must change both lookups.
        var button = buttonCreatedFromTheTopDown;
        ((global::Avalonia.StyledElement)(button)).Name = ("AddConnectionButton");
        var local43 = (button);
        // After registration the button gets MinWidth 523, height 28 and margins of 16 left and
        // right and 4 at the bottom, so it needs at least 523 + 32 = 555 px of width. Left
        // alignment keeps it at its natural width instead of stretching across both columns.
        // IsTabStop and Focusable are false, so keyboard navigation skips it and clicking it does
        // not take focus away from other elements.
        context.AvaloniaNameScope.Register("AddConnectionButton", local43);
        ((global::Avalonia.Layout.Layoutable)(buttonCreatedFromTheTopDown)).MinWidth = (523.00000d);
        ((global::Avalonia.Layout.Layoutable)(buttonCreatedFromTheTopDown)).Height = (28.000000d);
        ((global::Avalonia.Layout.Layoutable)(buttonCreatedFromTheTopDown)).Margin = (new global::Avalonia.Thickness(16.000000d, 0.0000000d, 16.000000d, 4.0000000d));
        ((global::Avalonia.Layout.Layoutable)(buttonCreatedFromTheTopDown)).HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment.Left);
        ((global::Avalonia.Input.InputElement)(buttonCreatedFromTheTopDown)).IsTabStop = (false);
        ((global::Avalonia.Input.InputElement)(button)).Focusable = (false);
        // The content comes from LocalizeExtension with key AddConnectionCaption, with
        // ContentProperty advertised as the target while ProvideValue runs. The result is applied
        // to the button by uzy.
        var content75_3 = button;
        var get82_3 = new global::TradeApp.Core.Localization.LocalizeExtension("AddConnectionCaption");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.ContentControl.ContentProperty;
        var tmpGet85_3 = get82_3.ProvideValue(context);
        context.ProvideTargetProperty = null;
        // After the content is applied, the button's Click event is handled by rZJZFyLPLlC on
        // root, with Direct and Bubble routing and handledEventsToo false.
        global::CompiledAvaloniaXaml.XamlDynamicSetters.uzy((content75_3), tmpGet85_3);
        ((global::Avalonia.Interactivity.Interactive)(buttonCreatedFromTheTopDown)).AddHandler((global::Avalonia.Interactivity.RoutedEvent)(global::Avalonia.Controls.Button.ClickEvent), new global::System.EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(context.RootObject.rZJZFyLPLlC), global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        // The button's parent is popped before its EndInit. The same pop-then-EndInit pairing
        // closes every element below.
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(buttonCreatedFromTheTopDown_1)).EndInit();
        var children168_1 = ((global::Avalonia.Controls.Panel)(gridCreatedFromTheTopDown)).Children;
        // The ScrollViewer is the second grid child. Its Grid.Column and Grid.Row are set once it
        // is in the grid.
        var scrollViewerCreatedFromTheTopDown_2 = new global::Avalonia.Controls.ScrollViewer();
        var supportInitialize217_4 = scrollViewerCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(scrollViewerCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children168_1)).Add(scrollViewerCreatedFromTheTopDown_2);
        var scrollViewerCreatedFromTheTopDown_1 = scrollViewerCreatedFromTheTopDown_2;
        var scrollViewerCreatedFromTheTopDown2_1 = scrollViewerCreatedFromTheTopDown_1;
        context.PushParent(scrollViewerCreatedFromTheTopDown2_1);
        // The ScrollViewer occupies column 0 of row 1. The padding that follows is 16 left and 4
        // right, so its content gets at most 254 − 20 = 234 px of width.
        global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(scrollViewerCreatedFromTheTopDown2_1), 0);
        global::Avalonia.Controls.Grid.SetRow((global::Avalonia.Controls.Control)(scrollViewerCreatedFromTheTopDown2_1), 1);
        ((global::Avalonia.Controls.Primitives.TemplatedControl)(scrollViewerCreatedFromTheTopDown2_1)).Padding = (new global::Avalonia.Thickness(16.000000d, 0.0000000d, 4.0000000d, 0.0000000d));
        var scrollViewerCreatedFromTheTopDown = scrollViewerCreatedFromTheTopDown2_1;
        var target200_1 = scrollViewerCreatedFromTheTopDown;
        // A StackPanel becomes the ScrollViewer's content. Like the grid, it is attached before it
        // is filled.
        var stackPanelCreatedFromTheTopDown_2 = new global::Avalonia.Controls.StackPanel();
        var supportInitialize206_4 = stackPanelCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(stackPanelCreatedFromTheTopDown_2)).BeginInit();
        target200_1.Content = stackPanelCreatedFromTheTopDown_2;
        var stackPanelCreatedFromTheTopDown_1 = stackPanelCreatedFromTheTopDown_2;
        var stackPanelCreatedFromTheTopDown2_1 = stackPanelCreatedFromTheTopDown_1;
        context.PushParent(stackPanelCreatedFromTheTopDown2_1);
        // A vertical stack offers its children unlimited height, so the ListBox inside grows to
        // the full height of its items. Vertical scrolling is then done by the outer ScrollViewer
        // rather than by the list.
        stackPanelCreatedFromTheTopDown2_1.Orientation = (global::Avalonia.Layout.Orientation.Vertical);
        var stackPanelCreatedFromTheTopDown = stackPanelCreatedFromTheTopDown2_1;
        var stackPanel = stackPanelCreatedFromTheTopDown;
        var target213_1 = stackPanel;
        var children220_1 = (target213_1).Children;
        // The ListBox is the first child of the vertical stack, so it appears above the divider,
        // the preview caption and the filter toggle.
        var listBoxCreatedFromTheTopDown_2 = new global::Avalonia.Controls.ListBox();
        var supportInitialize219_4 = listBoxCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(listBoxCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children220_1)).Add(listBoxCreatedFromTheTopDown_2);
        var listBoxCreatedFromTheTopDown_1 = listBoxCreatedFromTheTopDown_2;
        var listBoxCreatedFromTheTopDown2_1 = listBoxCreatedFromTheTopDown_1;
        context.PushParent(listBoxCreatedFromTheTopDown2_1);
        var listBoxCreatedFromTheTopDown = listBoxCreatedFromTheTopDown2_1;
        var listBox = listBoxCreatedFromTheTopDown;
        ((global::Avalonia.StyledElement)(listBox)).Name = ("connectionsList");
        var local231 = (listBox);
        context.AvaloniaNameScope.Register("connectionsList", local231);
        ((global::Avalonia.Controls.Primitives.TemplatedControl)(listBoxCreatedFromTheTopDown)).Padding = (new global::Avalonia.Thickness(0.0000000d, 0.0000000d, 4.0000000d, 0.0000000d));
        ((global::Avalonia.Layout.Layoutable)(listBoxCreatedFromTheTopDown)).Margin = (new global::Avalonia.Thickness(0.0000000d, 0.0000000d, 0.0000000d, 0.0000000d));
        ((global::Avalonia.Layout.Layoutable)(listBoxCreatedFromTheTopDown)).VerticalAlignment = (global::Avalonia.Layout.VerticalAlignment.Stretch);
        // After the ListBox is named connectionsList and given a 4 px right padding, zero margin
        // and vertical stretch, its background is bound to main_bg_brush like the grid's.
        var base232_3 = listBoxCreatedFromTheTopDown;
        var property232_1 = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
        var get239_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"main_bg_brush");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
        var tmpGet240_1 = get239_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(base232_3)).Bind((global::Avalonia.AvaloniaProperty)property232_1, (global::Avalonia.Data.BindingBase)tmpGet240_1);
        // Horizontal scrolling is disabled through the attached property on the ListBox itself,
        // which the list's own internal ScrollViewer reads. Item content is therefore measured
        // against the list's width instead of an unlimited width.
        global::Avalonia.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(listBoxCreatedFromTheTopDown, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        var property242_1 = listBoxCreatedFromTheTopDown;
        // ItemsSource is a compiled binding with a single step from helper tdf, read through
        // INotifyPropertyChanged accessors. No source is given, so it reads from the list's data
        // context and re-evaluates when that property raises a change.
        var propertyInTheTopDown242_7 = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
        var get244_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.tdf(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::System.Collections.IEnumerable>)global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
        var tmpInTheTopDown247_1 = get244_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(property242_1)).Bind((global::Avalonia.AvaloniaProperty)(propertyInTheTopDown242_7), (global::Avalonia.Data.BindingBase)tmpInTheTopDown247_1);
        // SelectedItem is bound with a path from helper tdi, and the result is applied through
        // uzs. The same tdi path feeds the ContentControl in the right column, so the list's
        // selection and the content shown there go through one view-model property. SelectedItem
        // binds two-way by default.
        var targetInTheTopDown248_1 = listBoxCreatedFromTheTopDown;
        var propertyInTheTopDown248_7 = (global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty);
        var get250_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.tdi(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = propertyInTheTopDown248_7;
        var tmpInTheTopDown253_1 = get250_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        // After this binding, the KeyDown handler yomZFpNE5NH on root is attached to the list with
        // Direct and Bubble routing. For keys pressed in the list it runs before the root-level
        // KeyDown handler, because bubbling reaches the list before it reaches root.
        global::CompiledAvaloniaXaml.XamlDynamicSetters.uzs(targetInTheTopDown248_1, tmpInTheTopDown253_1);
        ((global::Avalonia.Interactivity.Interactive)(listBoxCreatedFromTheTopDown)).AddHandler<global::Avalonia.Input.KeyEventArgs>(global::Avalonia.Input.InputElement.KeyDownEvent, new global::System.EventHandler<global::Avalonia.Input.KeyEventArgs>(context.RootObject.yomZFpNE5NH), global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        var target254_1 = listBox;
        var target262_1 = (target254_1).Styles;
        // This style lives in the list's own Styles, so no other list is affected. It targets the
        // ContentPresenter inside each ListBoxItem's template and gives it 4 px top and bottom
        // margin, so two adjacent rows are 4 + 4 = 8 px apart.
        var get266_1 = new global::Avalonia.Styling.Style
        {
            Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.ListBoxItem))), typeof(global::Avalonia.Controls.Presenters.ContentPresenter))
        };
        var __inst267_0 = get266_1;
        ((global::Avalonia.Styling.StyleBase)(__inst267_0)).Add((global::Avalonia.Styling.SetterBase)(new global::Avalonia.Styling.Setter
        {
            Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty,
            Value = (object)new global::Avalonia.Thickness(0.0000000d, 4.0000000d, 0.0000000d, 4.0000000d)
        }));
        target262_1.Add(get266_1);
        // As the list's ItemTemplate, this UserConnectionViewModel template is used for the list
        // rows in place of the root-level template. The rows and other hosts of the same view
        // model can therefore look different.
        var target254_2 = listBoxCreatedFromTheTopDown;
        var dataTemplate271_3 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
        var __inst272_0 = dataTemplate271_3;
        context.PushParent(__inst272_0);
        __inst272_0.DataType = (typeof(global::TradeApp.ViewModels.Controls.Settings.UserConnectionViewModel));
        // The row content is deferred through Build_11, so each row's control tree is built when
        // that row's template is applied.
        __inst272_0.Content = (global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_46.Build_11), context));
        context.PopParent();
        ((global::Avalonia.Controls.ItemsControl)(target254_2)).ItemTemplate = (dataTemplate271_3);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(listBoxCreatedFromTheTopDown_1)).EndInit();
        var children283_1 = ((global::Avalonia.Controls.Panel)(stackPanelCreatedFromTheTopDown)).Children;
        // A Rectangle forms a thin divider below the list.
        var rectangleCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Shapes.Rectangle();
        var supportInitialize286_4 = rectangleCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(rectangleCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children283_1)).Add(rectangleCreatedFromTheTopDown_2);
        var rectangleCreatedFromTheTopDown_1 = rectangleCreatedFromTheTopDown_2;
        var rectangleCreatedFromTheTopDown2_1 = rectangleCreatedFromTheTopDown_1;
        context.PushParent(rectangleCreatedFromTheTopDown2_1);
        // The divider is 0.5 px high with an 8 px top margin that spaces it from the last row. Its
        // 6 px right margin stops it short of the stack's right edge, and its fill follows
        // divider_border dynamically.
        var rectangleCreatedFromTheTopDown = rectangleCreatedFromTheTopDown2_1;
        ((global::Avalonia.Layout.Layoutable)(rectangleCreatedFromTheTopDown2_1)).Height = 0.50000000d;
        ((global::Avalonia.Layout.Layoutable)(rectangleCreatedFromTheTopDown)).Margin = (new global::Avalonia.Thickness(0.0000000d, 8.0000000d, 6.0000000d, 0.0000000d));
        var bindings272_1 = rectangleCreatedFromTheTopDown;
        var propertyInTheTopDown272_7 = global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var get274_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"divider_border");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var tmpInTheTopDown275_1 = get274_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(bindings272_1)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown272_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown275_1);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(rectangleCreatedFromTheTopDown_1)).EndInit();
        var children283_2 = ((global::Avalonia.Controls.Panel)(stackPanelCreatedFromTheTopDown)).Children;
        // A horizontal StackPanel holds a caption and an info icon in one row. It gets an 8 px top
        // margin, a 14 px right margin and vertical centring.
        var stackPanelCreatedFromTheTopDown_4 = new global::Avalonia.Controls.StackPanel();
        var supportInitialize290_4 = stackPanelCreatedFromTheTopDown_4;
        ((global::System.ComponentModel.ISupportInitialize)(stackPanelCreatedFromTheTopDown_4)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children283_2)).Add(stackPanelCreatedFromTheTopDown_4);
        var stackPanelCreatedFromTheTopDown_3 = stackPanelCreatedFromTheTopDown_4;
        var stackPanelCreatedFromTheTopDown2_2 = stackPanelCreatedFromTheTopDown_3;
        context.PushParent(stackPanelCreatedFromTheTopDown2_2);
        var target291_1 = stackPanelCreatedFromTheTopDown_3;
        ((global::Avalonia.Layout.Layoutable)(stackPanelCreatedFromTheTopDown2_2)).Margin = (new global::Avalonia.Thickness(0.0000000d, 8.0000000d, 14.000000d, 0.0000000d));
        target291_1.Orientation = (global::Avalonia.Layout.Orientation.Horizontal);
        ((global::Avalonia.Layout.Layoutable)(target291_1)).VerticalAlignment = (global::Avalonia.Layout.VerticalAlignment.Center);
        var stackPanel146 = target291_1;
        var target296_1 = stackPanel146;
        var children296_1 = (target296_1).Children;
        var textBlockCreatedFromTheTopDown_2 = new global::Avalonia.Controls.TextBlock();
        var supportInitialize298_4 = textBlockCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(textBlockCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children296_1)).Add(textBlockCreatedFromTheTopDown_2);
        var textBlockCreatedFromTheTopDown_1 = textBlockCreatedFromTheTopDown_2;
        var textBlockCreatedFromTheTopDown2_1 = textBlockCreatedFromTheTopDown_1;
        context.PushParent(textBlockCreatedFromTheTopDown2_1);
        // LineHeight of 16 fixes the caption's line box regardless of font metrics.
        textBlockCreatedFromTheTopDown2_1.LineHeight = 16.000000d;
        var textBlockCreatedFromTheTopDown = textBlockCreatedFromTheTopDown2_1;
        var targetInTheTopDown_2 = textBlockCreatedFromTheTopDown2_1;
        var propertyInTheTopDown_8 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
        var get303_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"text_02");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.TextBlock.ForegroundProperty;
        var tmpInTheTopDown304_1 = get303_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(targetInTheTopDown_2)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown_8, (global::Avalonia.Data.BindingBase)tmpInTheTopDown304_1);
        // The caption text comes from LocalizeExtension with key PreviewMode, with TextProperty as
        // the advertised target, and uzv applies it.
        var get310_1 = new global::TradeApp.Core.Localization.LocalizeExtension("PreviewMode");
        context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
        var tmpGet313_1 = get310_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        global::CompiledAvaloniaXaml.XamlDynamicSetters.uzv(textBlockCreatedFromTheTopDown, tmpGet313_1);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(textBlockCreatedFromTheTopDown_1)).EndInit();
        var children296_2 = ((global::Avalonia.Controls.Panel)(stackPanel146)).Children;
        // A Border follows the caption in the same horizontal row and hosts the info glyph.
        var borderCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Border();
        var supportInitialize316_4 = borderCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(borderCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children296_2)).Add(borderCreatedFromTheTopDown_2);
        var borderCreatedFromTheTopDown_1 = borderCreatedFromTheTopDown_2;
        var borderCreatedFromTheTopDown2_1 = borderCreatedFromTheTopDown_1;
        context.PushParent(borderCreatedFromTheTopDown2_1);
        var border = borderCreatedFromTheTopDown2_1;
        ((global::Avalonia.StyledElement)(border)).Name = ("MarketDataViewModeHint");
        var local322 = (border);
        // Once registered as MarketDataViewModeHint, the border gets the InfoIconHost class, so it
        // picks up the null border brush and main_bg_brush background from the style declared
        // earlier.
        context.AvaloniaNameScope.Register("MarketDataViewModeHint", local322);
        ((global::Avalonia.StyledElement)(border)).Classes.Add("InfoIconHost");
        // Its tooltip is attached through ToolTip.Tip, with text localized under the
        // MarketDataViewModeHint key, and vab applies it to the border.
        var get324_3 = new global::TradeApp.Core.Localization.LocalizeExtension("MarketDataViewModeHint");
        context.ProvideTargetProperty = (global::Avalonia.AttachedProperty<object>)global::Avalonia.Controls.ToolTip.TipProperty;
        var tmpGet327_3 = get324_3.ProvideValue(context);
        context.ProvideTargetProperty = null;
        global::CompiledAvaloniaXaml.XamlDynamicSetters.vab((border), tmpGet327_3);
        var path330_3 = borderCreatedFromTheTopDown2_1;
        // The path inside the border gets only the InfoIconGlyph class, and its geometry, fill and
        // margin all come from that style. No parent is pushed for it because nothing inside it
        // calls ProvideValue.
        var pathCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Shapes.Path();
        var supportInitialize335_6 = pathCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(pathCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Controls.Decorator)(path330_3)).Child = (pathCreatedFromTheTopDown_2);
        var pathCreatedFromTheTopDown_1 = pathCreatedFromTheTopDown_2;
        var pathCreatedFromTheTopDown2_1 = pathCreatedFromTheTopDown_1;
        var styles340_1 = ((global::Avalonia.StyledElement)(pathCreatedFromTheTopDown2_1)).Classes;
        styles340_1.Add("InfoIconGlyph");
        ((global::System.ComponentModel.ISupportInitialize)(pathCreatedFromTheTopDown_1)).EndInit();
        // This unwinds the border and then the horizontal row, in reverse order of their pushes,
        // each followed by its EndInit.
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(borderCreatedFromTheTopDown_1)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(stackPanelCreatedFromTheTopDown_3)).EndInit();
        var children345_1 = ((global::Avalonia.Controls.Panel)(stackPanelCreatedFromTheTopDown)).Children;
        // A ToggleButton is the last child of the vertical stack, below the caption row.
        var toggleButtonCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Primitives.ToggleButton();
        var supportInitialize348_4 = toggleButtonCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(toggleButtonCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children345_1)).Add(toggleButtonCreatedFromTheTopDown_2);
        var toggleButtonCreatedFromTheTopDown_1 = toggleButtonCreatedFromTheTopDown_2;
        var toggleButtonCreatedFromTheTopDown2_1 = toggleButtonCreatedFromTheTopDown_1;
        context.PushParent(toggleButtonCreatedFromTheTopDown2_1);
        var toggleButtonCreatedFromTheTopDown = toggleButtonCreatedFromTheTopDown2_1;
        // Once registered as MarketDataFiltersBtn, the toggle gets height 28 and margins of 4 top,
        // 10 right and 8 bottom. It stretches horizontally and stretches its content too, so the
        // Star/Auto grid inside spans its whole width and the chevron column sits at the right
        // edge.
        var toggleButton = toggleButtonCreatedFromTheTopDown;
        ((global::Avalonia.StyledElement)(toggleButton)).Name = ("MarketDataFiltersBtn");
        var local349 = (toggleButton);
        context.AvaloniaNameScope.Register("MarketDataFiltersBtn", local349);
        ((global::Avalonia.Layout.Layoutable)(toggleButtonCreatedFromTheTopDown)).Height = (28.000000d);
        ((global::Avalonia.Layout.Layoutable)(toggleButtonCreatedFromTheTopDown)).Margin = (new global::Avalonia.Thickness(0.0000000d, 4.0000000d, 10.000000d, 8.0000000d));
        ((global::Avalonia.Layout.Layoutable)(toggleButtonCreatedFromTheTopDown)).HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment.Stretch);
        ((global::Avalonia.Controls.ContentControl)(toggleButtonCreatedFromTheTopDown)).HorizontalContentAlignment = (global::Avalonia.Layout.HorizontalAlignment.Stretch);
        // The background is bound to alpha_1_brush. After it, the toggle is made non-focusable and
        // no tab stop, and Button.ClickEvent is routed to WmxZF8XZmrx on root. ToggleButton
        // derives from Button, so that is the click event it raises.
        var base348_3 = toggleButtonCreatedFromTheTopDown;
        var property348_1 = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
        var get355_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"alpha_1_brush");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
        var tmpGet356_1 = get355_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(base348_3)).Bind((global::Avalonia.AvaloniaProperty)property348_1, (global::Avalonia.Data.BindingBase)tmpGet356_1);
        ((global::Avalonia.Input.InputElement)(toggleButtonCreatedFromTheTopDown)).Focusable = (false);
        ((global::Avalonia.Input.InputElement)(toggleButtonCreatedFromTheTopDown)).IsTabStop = (false);
        ((global::Avalonia.Interactivity.Interactive)(toggleButtonCreatedFromTheTopDown)).AddHandler((global::Avalonia.Interactivity.RoutedEvent)(global::Avalonia.Controls.Button.ClickEvent), new global::System.EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>(context.RootObject.WmxZF8XZmrx), global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        var target365_1 = toggleButton;
        var target373_1 = (target365_1).Styles;
        // Styles local to the toggle reach through its template to the ContentPresenter. In the
        // checked state the presenter gets alpha_1_brush, the same key as the toggle's own
        // Background, so checking alone keeps that brush key.
        var get377_1 = new global::Avalonia.Styling.Style();
        var __inst378_1 = get377_1;
        context.PushParent(__inst378_1);
        __inst378_1.Selector = (global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Primitives.ToggleButton)), ":checked")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)));
        var __inst378_1_arg = __inst378_1;
        var get380_1 = new global::Avalonia.Styling.Setter();
        var __inst381_1 = get380_1;
        context.PushParent(__inst381_1);
        __inst381_1.Property = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty);
        var __inst381_1_Value_1 = __inst381_1;
        var get383_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"alpha_1_brush");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet383_1 = get383_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst381_1_Value_1.Value = tmpGet383_1;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst378_1_arg)).Add((global::Avalonia.Styling.SetterBase)(get380_1));
        context.PopParent();
        target373_1.Add(get377_1);
        // This style matches when the pointer is over a checked toggle, and so does the
        // checked-only style. It is added later to the same collection, so its alpha_3_brush wins
        // while hovering.
        var target385_1 = target365_1.Styles;
        var get386_1 = new global::Avalonia.Styling.Style();
        var __inst387_1 = get386_1;
        context.PushParent(__inst387_1);
        __inst387_1.Selector = (global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Primitives.ToggleButton)), ":checked"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)));
        var __inst387_1_arg = __inst387_1;
        var get389_1 = new global::Avalonia.Styling.Setter();
        var __inst390_1 = get389_1;
        context.PushParent(__inst390_1);
        __inst390_1.Property = ((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty);
        var __inst390_1_Value_1 = __inst390_1;
        var get392_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"alpha_3_brush");
        context.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.rnt();
        var tmpGet392_1 = get392_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        __inst390_1_Value_1.Value = tmpGet392_1;
        context.PopParent();
        ((global::Avalonia.Styling.StyleBase)(__inst387_1_arg)).Add((global::Avalonia.Styling.SetterBase)(get389_1));
        context.PopParent();
        target385_1.Add(get386_1);
        var gridCreatedFromTheTopDown_4 = toggleButton;
        // A Grid becomes the toggle's content, with a text column and a chevron column.
        var gridCreatedFromTheTopDown_3 = new global::Avalonia.Controls.Grid();
        var supportInitialize394_4 = gridCreatedFromTheTopDown_3;
        ((global::System.ComponentModel.ISupportInitialize)(gridCreatedFromTheTopDown_3)).BeginInit();
        gridCreatedFromTheTopDown_4.Content = (gridCreatedFromTheTopDown_3);
        var gridCreatedFromTheTopDown2_2 = gridCreatedFromTheTopDown_3;
        context.PushParent(gridCreatedFromTheTopDown2_2);
        var gridCreatedFromTheTopDown_5 = gridCreatedFromTheTopDown2_2;
        // Column 0 takes the remaining width and column 1 is Auto. The Auto column holds an 8 px
        // icon plus an 8 px left margin, so it is 16 px wide and the text gets the rest.
        var columns397_1 = gridCreatedFromTheTopDown_5;
        var get403_1 = new global::Avalonia.Controls.ColumnDefinitions();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(get403_1)).Capacity = (2);
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(get403_1)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0000000d, global::Avalonia.Controls.GridUnitType.Star)));
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(get403_1)).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.000000d, global::Avalonia.Controls.GridUnitType.Auto)));
        columns397_1.ColumnDefinitions = get403_1;
        ((global::Avalonia.Layout.Layoutable)(gridCreatedFromTheTopDown_5)).HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment.Stretch);
        var children412_1 = ((global::Avalonia.Controls.Panel)(gridCreatedFromTheTopDown_5)).Children;
        var textBlockCreatedFromTheTopDown_4 = new global::Avalonia.Controls.TextBlock();
        var supportInitialize414_4 = textBlockCreatedFromTheTopDown_4;
        ((global::System.ComponentModel.ISupportInitialize)(textBlockCreatedFromTheTopDown_4)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children412_1)).Add(textBlockCreatedFromTheTopDown_4);
        var textBlockCreatedFromTheTopDown_3 = textBlockCreatedFromTheTopDown_4;
        var textBlockCreatedFromTheTopDown2_2 = textBlockCreatedFromTheTopDown_3;
        context.PushParent(textBlockCreatedFromTheTopDown2_2);
        // The TextBlock goes in column 0 with a 2 px left margin and vertical centring.
        global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(textBlockCreatedFromTheTopDown2_2), 0);
        ((global::Avalonia.Layout.Layoutable)(textBlockCreatedFromTheTopDown2_2)).Margin = (new global::Avalonia.Thickness(2.0000000d, 0.0000000d, 0.0000000d, 0.0000000d));
        ((global::Avalonia.Layout.Layoutable)(textBlockCreatedFromTheTopDown2_2)).VerticalAlignment = (global::Avalonia.Layout.VerticalAlignment.Center);
        textBlockCreatedFromTheTopDown2_2.TextAlignment = (global::Avalonia.Media.TextAlignment.Left);
        // Column 0 is Star, so its width is bounded. Long text is therefore trimmed with a
        // trailing ellipsis instead of pushing the chevron column aside.
        textBlockCreatedFromTheTopDown2_2.TextTrimming = (global::Avalonia.Media.TextTrimming.CharacterEllipsis);
        var textBlockCreatedFromTheTopDown_2_ = textBlockCreatedFromTheTopDown2_2;
        var base423_4 = textBlockCreatedFromTheTopDown_3;
        var property423_1 = global::Avalonia.Controls.TextBlock.TextProperty;
        // The text is bound to the path from helper tea on the data context and updates through
        // INotifyPropertyChanged.
        var get430_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.tea(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
        var tmpGet433_1 = get430_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(base423_4)).Bind((global::Avalonia.AvaloniaProperty)property423_1, (global::Avalonia.Data.BindingBase)tmpGet433_1);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(textBlockCreatedFromTheTopDown_3)).EndInit();
        var children437_1 = ((global::Avalonia.Controls.Panel)(gridCreatedFromTheTopDown_5)).Children;
        // A plain Panel in column 1 stacks its children on top of each other. The two 8×8 chevrons
        // below therefore share one spot, and their visibility decides which one shows.
        var panelCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Panel();
        var supportInitialize441_4 = panelCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(panelCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children437_1)).Add(panelCreatedFromTheTopDown_2);
        var panelCreatedFromTheTopDown_1 = panelCreatedFromTheTopDown_2;
        var panelCreatedFromTheTopDown2_1 = panelCreatedFromTheTopDown_1;
        context.PushParent(panelCreatedFromTheTopDown2_1);
        global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(panelCreatedFromTheTopDown2_1), 1);
        ((global::Avalonia.Layout.Layoutable)(panelCreatedFromTheTopDown2_1)).Margin = (new global::Avalonia.Thickness(8.0000000d, 0.0000000d, 0.0000000d, 0.0000000d));
        ((global::Avalonia.Layout.Layoutable)(panelCreatedFromTheTopDown2_1)).VerticalAlignment = (global::Avalonia.Layout.VerticalAlignment.Center);
        var panelCreatedFromTheTopDown = panelCreatedFromTheTopDown2_1;
        var children465_1 = ((global::Avalonia.Controls.Panel)(panelCreatedFromTheTopDown)).Children;
        // The first Viewbox is 8×8 and holds the downward chevron.
        var viewboxCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Viewbox();
        var supportInitialize472_4 = viewboxCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(viewboxCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children465_1)).Add(viewboxCreatedFromTheTopDown_2);
        var viewboxCreatedFromTheTopDown_1 = viewboxCreatedFromTheTopDown_2;
        var viewboxCreatedFromTheTopDown2_1 = viewboxCreatedFromTheTopDown_1;
        context.PushParent(viewboxCreatedFromTheTopDown2_1);
        var viewbox = viewboxCreatedFromTheTopDown2_1;
        ((global::Avalonia.Layout.Layoutable)(viewboxCreatedFromTheTopDown2_1)).Width = (8.0000000d);
        ((global::Avalonia.Layout.Layoutable)(viewboxCreatedFromTheTopDown2_1)).Height = (8.0000000d);
        var pathCreatedFromTheTopDown_4 = viewboxCreatedFromTheTopDown2_1;
        var pathCreatedFromTheTopDown_3 = new global::Avalonia.Controls.Shapes.Path();
        var supportInitialize481_6 = pathCreatedFromTheTopDown_3;
        ((global::System.ComponentModel.ISupportInitialize)(pathCreatedFromTheTopDown_3)).BeginInit();
        pathCreatedFromTheTopDown_4.Child = (pathCreatedFromTheTopDown_3);
        var pathCreatedFromTheTopDown_7 = pathCreatedFromTheTopDown_3;
        var pathCreatedFromTheTopDown2_2 = pathCreatedFromTheTopDown_7;
        context.PushParent(pathCreatedFromTheTopDown2_2);
        ((global::Avalonia.Controls.Shapes.Shape)(pathCreatedFromTheTopDown2_2)).Stretch = (global::Avalonia.Media.Stretch.Uniform);
        // Inside this Viewbox, the path's Stretch is already Uniform, so the geometry scales to
        // fit 8×8 and keeps its aspect ratio.
        var path = pathCreatedFromTheTopDown_7;
        var targetInTheTopDown_3 = pathCreatedFromTheTopDown2_2;
        var propertyInTheTopDown_9 = global::Avalonia.Visual.IsVisibleProperty;
        // IsVisible uses Not() ahead of the ted path, so this chevron shows when ted is false:
        // false → Not → true → visible.
        var get494_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Not().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ted(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<bool>)global::Avalonia.Visual.IsVisibleProperty;
        var tmpInTheTopDown499_1 = get494_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(targetInTheTopDown_3)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown_9, (global::Avalonia.Data.BindingBase)tmpInTheTopDown499_1);
        // The down-chevron geometry follows the chevron-down resource dynamically, and its fill
        // follows icon_1_brush.
        var path487_3 = pathCreatedFromTheTopDown2_2;
        var propertyInTheTopDown487_7 = global::Avalonia.Controls.Shapes.Path.DataProperty;
        var get501_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"chevron-down");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.Geometry>)global::Avalonia.Controls.Shapes.Path.DataProperty;
        var tmpInTheTopDown502_1 = get501_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(path487_3)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown487_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown502_1);
        var propertyInTheTopDown489_7 = global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var get504_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"icon_1_brush");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var tmpInTheTopDown505_1 = get504_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(path487_3)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown489_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown505_1);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(pathCreatedFromTheTopDown_7)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(viewboxCreatedFromTheTopDown_1)).EndInit();
        var children465_2 = ((global::Avalonia.Controls.Panel)(panelCreatedFromTheTopDown)).Children;
        var viewboxCreatedFromTheTopDown_4 = new global::Avalonia.Controls.Viewbox();
        var supportInitialize509_4 = viewboxCreatedFromTheTopDown_4;
        ((global::System.ComponentModel.ISupportInitialize)(viewboxCreatedFromTheTopDown_4)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children465_2)).Add(viewboxCreatedFromTheTopDown_4);
        var viewboxCreatedFromTheTopDown_3 = viewboxCreatedFromTheTopDown_4;
        var viewboxCreatedFromTheTopDown2_3 = viewboxCreatedFromTheTopDown_3;
        context.PushParent(viewboxCreatedFromTheTopDown2_3);
        var viewbox154 = viewboxCreatedFromTheTopDown2_3;
        ((global::Avalonia.Layout.Layoutable)(viewboxCreatedFromTheTopDown2_3)).Width = (8.0000000d);
        ((global::Avalonia.Layout.Layoutable)(viewboxCreatedFromTheTopDown2_3)).Height = (8.0000000d);
        var pathCreatedFromTheTopDown_6 = viewboxCreatedFromTheTopDown2_3;
        var pathCreatedFromTheTopDown_5 = new global::Avalonia.Controls.Shapes.Path();
        var supportInitialize519_6 = pathCreatedFromTheTopDown_5;
        ((global::System.ComponentModel.ISupportInitialize)(pathCreatedFromTheTopDown_5)).BeginInit();
        pathCreatedFromTheTopDown_6.Child = (pathCreatedFromTheTopDown_5);
        var pathCreatedFromTheTopDown_8 = pathCreatedFromTheTopDown_5;
        var pathCreatedFromTheTopDown2_4 = pathCreatedFromTheTopDown_8;
        context.PushParent(pathCreatedFromTheTopDown2_4);
        ((global::Avalonia.StyledElement)(pathCreatedFromTheTopDown2_4)).Name = ("ChevronUp");
        var local523 = (pathCreatedFromTheTopDown2_4);
        context.AvaloniaNameScope.Register("ChevronUp", local523);
        ((global::Avalonia.Controls.Shapes.Shape)(pathCreatedFromTheTopDown2_4)).Stretch = (global::Avalonia.Media.Stretch.Uniform);
        var path514 = pathCreatedFromTheTopDown_8;
        var targetInTheTopDown_4 = pathCreatedFromTheTopDown2_4;
        var propertyInTheTopDown_10 = global::Avalonia.Visual.IsVisibleProperty;
        // This binding uses the same ted path without Not. Whenever ted yields a boolean, exactly
        // one chevron is visible: true shows ChevronUp, false shows the down chevron. Visibility
        // follows this view-model value, not the toggle's IsChecked.
        var get529_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.ted(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<bool>)global::Avalonia.Visual.IsVisibleProperty;
        var tmpInTheTopDown534_1 = get529_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(targetInTheTopDown_4)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown_10, (global::Avalonia.Data.BindingBase)tmpInTheTopDown534_1);
        var path522 = pathCreatedFromTheTopDown2_4;
        var propertyInTheTopDown522_7 = global::Avalonia.Controls.Shapes.Path.DataProperty;
        // The up-chevron geometry follows chevron-up dynamically, with the same icon_1_brush fill
        // as the down chevron.
        var get536_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"chevron-up");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.Geometry>)global::Avalonia.Controls.Shapes.Path.DataProperty;
        var tmpInTheTopDown537_1 = get536_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(path522)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown522_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown537_1);
        var propertyInTheTopDown524_7 = global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var get539_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"icon_1_brush");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.Shapes.Shape.FillProperty;
        var tmpInTheTopDown540_1 = get539_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(path522)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown524_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown540_1);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(pathCreatedFromTheTopDown_5)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(viewboxCreatedFromTheTopDown_3)).EndInit();
        // This unwinds the chevron panel and then the toggle's inner grid, each pop followed by
        // the matching EndInit.
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(panelCreatedFromTheTopDown_1)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(gridCreatedFromTheTopDown_3)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(toggleButtonCreatedFromTheTopDown_1)).EndInit();
        // Next come the toggle, the vertical stack and the ScrollViewer, popped in reverse order
        // of their pushes. Each EndInit closes that element's batch only after all of its children
        // have closed theirs.
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(stackPanelCreatedFromTheTopDown_1)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(scrollViewerCreatedFromTheTopDown_1)).EndInit();
        var children545_1 = ((global::Avalonia.Controls.Panel)(gridCreatedFromTheTopDown)).Children;
        // The ContentControl takes column 1 of row 1, to the right of the list.
        var contentControlCreatedFromTheTopDown_2 = new global::Avalonia.Controls.ContentControl();
        var supportInitialize548_4 = contentControlCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(contentControlCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children545_1)).Add(contentControlCreatedFromTheTopDown_2);
        var contentControlCreatedFromTheTopDown_1 = contentControlCreatedFromTheTopDown_2;
        var contentControlCreatedFromTheTopDown2_1 = contentControlCreatedFromTheTopDown_1;
        context.PushParent(contentControlCreatedFromTheTopDown2_1);
        global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)(contentControlCreatedFromTheTopDown2_1), 1);
        global::Avalonia.Controls.Grid.SetRow((global::Avalonia.Controls.Control)(contentControlCreatedFromTheTopDown2_1), 1);
        var contentControlCreatedFromTheTopDown = contentControlCreatedFromTheTopDown2_1;
        var content572_3 = contentControlCreatedFromTheTopDown;
        // Its content is bound to the same tdi path as the list's SelectedItem, so it shows the
        // selected entry. A UserConnectionViewModel there is rendered by the root-level template
        // from Build_6, and a null value leaves the column empty.
        var get580_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.tdi(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.ContentControl.ContentProperty;
        var tmpGet583_3 = get580_3.ProvideValue(context);
        context.ProvideTargetProperty = null;
        global::CompiledAvaloniaXaml.XamlDynamicSetters.uzz((content572_3), tmpGet583_3);
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(contentControlCreatedFromTheTopDown_1)).EndInit();
        var children585_1 = ((global::Avalonia.Controls.Panel)(gridCreatedFromTheTopDown)).Children;
        // The Popup is a grid child with no Grid.Row or Grid.Column, so it falls in cell 0,0. It
        // is placed relative to its placement target rather than that cell.
        var popupCreatedFromTheTopDown_2 = new global::Avalonia.Controls.Primitives.Popup();
        var supportInitialize588_4 = popupCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(popupCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(children585_1)).Add(popupCreatedFromTheTopDown_2);
        var popupCreatedFromTheTopDown_1 = popupCreatedFromTheTopDown_2;
        var popupCreatedFromTheTopDown2_1 = popupCreatedFromTheTopDown_1;
        context.PushParent(popupCreatedFromTheTopDown2_1);
        var popupCreatedFromTheTopDown = popupCreatedFromTheTopDown2_1;
        var popup = popupCreatedFromTheTopDown;
        ((global::Avalonia.StyledElement)(popup)).Name = ("AddNewConnectionPopup");
        var local592 = (popup);
        context.AvaloniaNameScope.Register("AddNewConnectionPopup", local592);
        // PlacementTarget is found by name through ResolveByNameExtension. AddConnectionButton is
        // already registered in this name scope, so the lookup can find it while the tree is still
        // being built.
        var get595_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.ResolveByNameExtension("AddConnectionButton");
        context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.Popup.PlacementTargetProperty;
        var tmpGet598_3 = get595_3.ProvideValue(context);
        context.ProvideTargetProperty = null;
        global::CompiledAvaloniaXaml.XamlDynamicSetters.vaj((popup), tmpGet598_3);
        // AnchorAndGravity with a Bottom anchor and Bottom gravity hangs the popup from the
        // button's bottom edge and extends it downward. The VerticalOffset adds 10 px, so the
        // popup's top edge sits 10 px below the button.
        popup.Placement = (global::Avalonia.Controls.PlacementMode.AnchorAndGravity);
        popup.PlacementAnchor = (global::Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.Bottom);
        popup.PlacementGravity = (global::Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.Bottom);
        ((global::Avalonia.Layout.Layoutable)(popupCreatedFromTheTopDown)).HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment.Stretch);
        popup.VerticalOffset = (10.000000d);
        // Width is a compiled binding that starts at the element named AddConnectionButton in the
        // context's name scope. It reads the button's Bounds through the Avalonia property
        // accessor, then a further step from svz, and updates whenever those Bounds change. It
        // uses the scope directly, so it works before the scope is attached to root.
        var base606_3 = popupCreatedFromTheTopDown;
        var property606_1 = global::Avalonia.Layout.Layoutable.WidthProperty;
        var get613_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().ElementName(context.AvaloniaNameScope, "AddConnectionButton").Property(global::Avalonia.Visual.BoundsProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(global::CompiledAvaloniaXaml.XamlIlHelpers.svz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<double>)global::Avalonia.Layout.Layoutable.WidthProperty;
        var tmpGet616_1 = get613_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(base606_3)).Bind((global::Avalonia.AvaloniaProperty)property606_1, (global::Avalonia.Data.BindingBase)tmpGet616_1);
        // With light dismiss enabled, a pointer press outside the popup closes it.
        popup.IsLightDismissEnabled = (true);
        var borderCreatedFromTheTopDown_4 = popupCreatedFromTheTopDown2_1;
        // A Border becomes the popup's child and frames its content.
        var borderCreatedFromTheTopDown_3 = new global::Avalonia.Controls.Border();
        var supportInitialize618_6 = borderCreatedFromTheTopDown_3;
        ((global::System.ComponentModel.ISupportInitialize)(borderCreatedFromTheTopDown_3)).BeginInit();
        borderCreatedFromTheTopDown_4.Child = (borderCreatedFromTheTopDown_3);
        var borderCreatedFromTheTopDown_5 = borderCreatedFromTheTopDown_3;
        var borderCreatedFromTheTopDown2_2 = borderCreatedFromTheTopDown_5;
        context.PushParent(borderCreatedFromTheTopDown2_2);
        // It has a 1 px border, rounded by 2 at each corner, whose colour is bound to
        // dropdown_border_brush. It stretches horizontally, so it fills the popup width taken from
        // the button.
        borderCreatedFromTheTopDown2_2.BorderThickness = (new global::Avalonia.Thickness(1.0000000d, 1.0000000d, 1.0000000d, 1.0000000d));
        borderCreatedFromTheTopDown2_2.CornerRadius = (new global::Avalonia.CornerRadius(2.0000000d, 2.0000000d, 2.0000000d, 2.0000000d));
        ((global::Avalonia.Layout.Layoutable)(borderCreatedFromTheTopDown2_2)).HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment.Stretch);
        var borderCreatedFromTheTopDown = borderCreatedFromTheTopDown2_2;
        var targetInTheTopDown598_1 = borderCreatedFromTheTopDown2_2;
        var propertyInTheTopDown598_7 = global::Avalonia.Controls.Border.BorderBrushProperty;
        var get625_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"dropdown_border_brush");
        context.ProvideTargetProperty = (global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush>)global::Avalonia.Controls.Border.BorderBrushProperty;
        var tmpInTheTopDown626_1 = get625_1.ProvideValue(context);
        context.ProvideTargetProperty = null;
        ((global::Avalonia.AvaloniaObject)(targetInTheTopDown598_1)).Bind((global::Avalonia.AvaloniaProperty)propertyInTheTopDown598_7, (global::Avalonia.Data.BindingBase)tmpInTheTopDown626_1);
        var child630_5 = borderCreatedFromTheTopDown2_2;
        // An AddNewConnectionControl is the border's child, named AddNewConnectionFlyout and
        // stretched horizontally. No parent is pushed for it because nothing in it calls
        // ProvideValue.
        var addNewConnectionControlCreatedFromTheTopDown_2 = new AddNewConnectionControl();
        var supportInitialize632_8 = addNewConnectionControlCreatedFromTheTopDown_2;
        ((global::System.ComponentModel.ISupportInitialize)(addNewConnectionControlCreatedFromTheTopDown_2)).BeginInit();
        ((global::Avalonia.Controls.Decorator)(child630_5)).Child = (addNewConnectionControlCreatedFromTheTopDown_2);
        var addNewConnectionControlCreatedFromTheTopDown_1 = addNewConnectionControlCreatedFromTheTopDown_2;
        var addNewConnectionControlCreatedFromTheTopDown2_1 = addNewConnectionControlCreatedFromTheTopDown_1;
        ((global::Avalonia.StyledElement)(addNewConnectionControlCreatedFromTheTopDown2_1)).Name = ("AddNewConnectionFlyout");
        var local637 = (addNewConnectionControlCreatedFromTheTopDown2_1);
        context.AvaloniaNameScope.Register("AddNewConnectionFlyout", local637);
        ((global::Avalonia.Layout.Layoutable)(addNewConnectionControlCreatedFromTheTopDown_1)).HorizontalAlignment = (global::Avalonia.Layout.HorizontalAlignment.Stretch);
        // OnExchangeSelected is wired to K2uZFVkH5h1 on root, so when the control inside the popup
        // raises that event, control returns to root.
        addNewConnectionControlCreatedFromTheTopDown_1.OnExchangeSelected += new global::System.EventHandler(context.RootObject.K2uZFVkH5h1);
        ((global::System.ComponentModel.ISupportInitialize)(addNewConnectionControlCreatedFromTheTopDown_1)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(borderCreatedFromTheTopDown_5)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(popupCreatedFromTheTopDown_1)).EndInit();
        // The grid is popped and closed, then the first parent, root, is popped. Root's EndInit
        // closes the batch opened at the very start, after every descendant's EndInit.
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(gridCreatedFromTheTopDown_1)).EndInit();
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)(rootComingFromTheTopDown_1)).EndInit();
        // When root is a StyledElement, the context's name scope is attached to it. The names
        // registered above can then be found from root and its descendants.
        if (objectCreatedFromTheTopDown_2 is global::Avalonia.StyledElement set1_0)
            global::Avalonia.Controls.NameScope.SetNameScope(set1_0, context.AvaloniaNameScope);
        // Complete marks the name scope finished once every name is registered. After that, no
        // further name can be registered in this scope.
        context.AvaloniaNameScope.Complete();
    }
}
#pragma warning restore CS1591, CS0169, CS0414, CS0649
