/*
 * Builds the level list view in code rather than from markup. InitializeComponent registers lazily
 * built resources and style sets, creates a ListBox bound to the data context's Levels and
 * SelectedItem, and creates a popup placed above its anchor, then puts both in one Panel and a
 * name scope. AddListStyles attaches styles to the list alone: it recolours icon paths in the
 * signal, push and repeat buttons by their Active or checked state, and blanks every item
 * highlight. CreateStyle is the helper behind each of those styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TradeApp.ViewModels.Controls.DOM;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.DOM
{
    public partial class SimpleLevelsControl : UserControl
    {
        private static readonly IBrush ClearBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

        /// <summary>
        /// Both fields hold null! until InitializeComponent assigns them, so they must not be read
        /// before it runs.
        /// </summary>
        internal ListBox LevelsList = null!;
        internal Popup PushLimitPopup = null!;

        private void InitializeComponent()
        {
            var resources = (ResourceDictionary)Resources;
            resources.AddDeferred("LevelActionButtonTheme", _ => CreateLevelActionButtonTheme());
            resources.AddDeferred("LevelActionToggleTheme", _ => CreateLevelTypeToggleButtonTheme(CreateLevelActionButtonTheme()));
            resources.AddDeferred("LevelPricePreview", _ => CreateLevelPricePreview());
            resources.AddDeferred("LevelPriceEditor", _ => CreateLevelPriceEditor());
            resources.AddDeferred("LevelThickPreview", _ => CreateLevelThickPreview());
            resources.AddDeferred("LevelThickEditor", _ => CreateLevelThickEditor());
            resources.AddDeferred("LevelDashPreview", _ => CreateLevelDashPreview());
            resources.AddDeferred("LevelDashEditor", _ => CreateLevelDashEditor());

            Styles.Add(CreateLevelStyles());

            LevelsList = new ListBox
            {
                Name = "LevelsList",
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 16, 4, 0),
                Background = ClearBrush,
                ItemsPanel = new FuncTemplate<Panel?>(CreateLevelsItemsPanel),
                ItemTemplate = new FuncDataTemplate<PriceLevelViewModel>(CreateLevelItem)
            };
            ScrollViewer.SetVerticalScrollBarVisibility(LevelsList, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(LevelsList, ScrollBarVisibility.Disabled);
            LevelsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Levels"));
            LevelsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedItem"));

            AddListStyles(LevelsList.Styles);

            PushLimitPopup = new Popup
            {
                Name = "PushLimitPopup",
                Placement = PlacementMode.Top,
                PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.FlipY,
                IsLightDismissEnabled = false
            };
            PushLimitPopup.Closed += OnPushLimitPopupCloseRequested;

            Content = new Panel
            {
                Children = { LevelsList, PushLimitPopup }
            };

            var nameScope = new NameScope();
            nameScope.Register("LevelsList", LevelsList);
            nameScope.Register("PushLimitPopup", PushLimitPopup);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private static void AddListStyles(Styles styles)
        {
            // With hit testing off, pointer input passes through tooltips shown over the list.
            styles.Add(CreateStyle(x => x.OfType<ToolTip>(),
                new Setter(InputElement.IsHitTestVisibleProperty, false)));

            // Descendant() reaches the Path icons inside the button's content. The Active class
            // swaps the stroke to the success brush, and DynamicResourceExtension keeps the brush
            // following theme changes.
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelSignalAction").Descendant().OfType<Path>(),
                new Setter(Shape.StrokeProperty, new DynamicResourceExtension("icon_2_brush"))));
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelSignalAction").Class("Active").Descendant().OfType<Path>(),
                new Setter(Shape.StrokeProperty, new DynamicResourceExtension("stable_icon_success_brush"))));
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelSignalAction").Class("Active").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("success_button_bg_brush"))));
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelSignalAction").Class("Active").Class(":pointerover").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("success_button_hover_bg_brush"))));

            // Push icons are recoloured through Fill rather than Stroke, and Active changes no
            // background here.
            styles.Add(CreateStyle(x => x.OfType<Button>().Class("LevelPushAction").Descendant().OfType<Path>(),
                new Setter(Shape.FillProperty, new DynamicResourceExtension("icon_2_brush"))));
            styles.Add(CreateStyle(x => x.OfType<Button>().Class("LevelPushAction").Class("Active").Descendant().OfType<Path>(),
                new Setter(Shape.FillProperty, new DynamicResourceExtension("stable_icon_success_brush"))));

            // Repeat keys off the :checked pseudo-class, which ToggleButton sets itself, rather
            // than an Active class.
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelRepeat").Descendant().OfType<Path>(),
                new Setter(Shape.FillProperty, new DynamicResourceExtension("icon_2_brush"))));
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelRepeat").Class(":checked").Descendant().OfType<Path>(),
                new Setter(Shape.FillProperty, new DynamicResourceExtension("stable_icon_success_brush"))));
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelRepeat").Class(":checked").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("success_button_bg_brush"))));
            styles.Add(CreateStyle(x => x.OfType<ToggleButton>().Class("LevelRepeat").Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("success_button_hover_bg_brush"))));

            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>(),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

            // NthLastChild(0, 1) matches only the last item: with step 0 the only position is 1
            // from the end. The final row's divider is therefore hidden but still takes up space.
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().NthLastChild(0, 1).Descendant().OfType<Border>().Class("LevelDivider"),
                new Setter(Visual.OpacityProperty, 0d)));

            // Every mix of focus, hover, press and selection sets the presenter to ClearBrush, so
            // rows never show a highlight. The Template() step reaches the presenter inside the
            // item's control template.
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":focus").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush),
                new Setter(ContentPresenter.BorderBrushProperty, ClearBrush)));
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush)));
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":pressed").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush)));
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush)));
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":selected").Class(":focus").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush)));
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush)));
            styles.Add(CreateStyle(x => x.OfType<ListBoxItem>().Class(":selected").Class(":focus").Class(":pointerover").Template().OfType<ContentPresenter>(),
                new Setter(ContentPresenter.BackgroundProperty, ClearBrush)));
        }

        /// <summary>
        /// Builds one style from a selector builder and appends the setters in the given order.
        /// With no setters it returns an empty style.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params Setter[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
                style.Setters.Add(setter);
            return style;
        }
    }
}
