/*
 * Builds the notification settings view entirely in code: a scroll viewer holds stacked sections
 * of sound boxes, enable switches, show toggles and time-frame toggles. Every input is bound by
 * reflection path to a property of the data context. InitializeComponent passes a localization
 * target as the service provider to PopulateLayout, which resolves localized texts through it
 * while building the tree. PopulateLayout registers the timeout box in a name scope and attaches
 * that scope last, so the lookup that fills the timeout field only works after the build returns.
 * Sound boxes and the timeout box hook into instance handlers on the control, and leaving the
 * timeout box reruns OnLoaded.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings;

public partial class NotificationSettingsControl : UserControl
{
    /// <summary>
    /// Holds null until InitializeComponent finds the box by name after the tree is built, so it
    /// must not be read before then.
    /// </summary>
    internal NumericUpDownExtended NewChartKlineNotificationTimeoutUpDownExtended = null!;

    /// <summary>
    /// The view has no markup: it is built in code, the markup extensions it uses served by the
    /// minimal provider the connections page has; the timeout box is then taken from the name scope.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(new Connections.ConnectionSettingsControl.LocalizationTarget(this, ContentProperty), this);
        NewChartKlineNotificationTimeoutUpDownExtended =
            this.FindNameScope()!.Find<NumericUpDownExtended>("NewChartKlineNotificationTimeoutUpDownExtended")!;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The styles of the built view (and of the DOM's notification page): sound lists show each sound's name.
    /// </summary>
    internal static Styles CreateStyles(IServiceProvider serviceProvider) =>
    [
        new Style(x => x.OfType<ComboBox>().Class("NotificationComboBox"))
        {
            // The template is typed to SoundInfoViewModel, so it only renders items of that type.
            // The voice box sets its own ItemTemplate as a local value, which outranks this style
            // setter.
            Setters =
            {
                new Setter(ItemsControl.ItemTemplateProperty, new FuncDataTemplate<SoundInfoViewModel>((_, _) =>
                {
                    // Each TextBlock's DataContext is the list item, so Name resolves against the
                    // sound entry and not the page's view model.
                    var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                    BindPath(text, TextBlock.TextProperty, "Name");
                    // The custom voice's edit (its phrase) and a sound's delete, as the entries offer them.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Children = { text } };
                    // Builds two icon buttons with one loop. The pencil goes in column 1 and the
                    // delete icon in column 2, each bound to its own command and visibility flag
                    // on the entry. Entries that hide both buttons leave those Auto columns at
                    // zero width.
                    foreach (var (column, icon, command, visible) in new[] { (1, "pencil", "EditCommand", "IsEditVisible"), (2, "delete", "DeleteCommand", "IsDeleteVisible") })
                    {
                        var path = new Avalonia.Controls.Shapes.Path { Width = 10, Height = 10, Stretch = Avalonia.Media.Stretch.Uniform };
                        // The geometry and brush come from resources looked up by key through
                        // observables. This lets the icon follow the resource if it changes after
                        // the template is built.
                        path.Bind(Avalonia.Controls.Shapes.Path.DataProperty, path.GetResourceObservable(icon));
                        path.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, path.GetResourceObservable("icon_2_brush"));
                        // The command path doubles as the button's name.
                        var button = new Button { Name = command, Content = path, Padding = new Thickness(4, 2), Classes = { "IconButton" } };
                        Grid.SetColumn(button, column);
                        BindPath(button, Button.CommandProperty, command);
                        BindPath(button, Visual.IsVisibleProperty, visible);
                        row.Children.Add(button);
                    }
                    // Picking the upload entry opens the file picker (its command) instead of choosing it as a sound.
                    var upload = new Button { Name = "UploadSoundCommand", Background = Avalonia.Media.Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                    // Spanning all three columns makes the transparent button cover the whole row.
                    Grid.SetColumnSpan(upload, 3);
                    BindPath(upload, Button.CommandProperty, "UploadSoundCommand");
                    BindPath(upload, Visual.IsVisibleProperty, "IsUploadTrigger");
                    // It is added last, so it lies above the text and icon buttons and receives
                    // the clicks when it is visible.
                    row.Children.Add(upload);
                    return row;
                }))
            }
        }
    ];

    /// <summary>
    /// Leaving the timeout box brings the timeout back into its range, as loading does.
    /// </summary>
    private void OnNotificationTimeoutLostFocus(object? sender, RoutedEventArgs e) => OnLoaded(sender, e);
    /// <summary>
    /// Builds the entire visual tree for the control. It registers named elements in a local name
    /// scope, which is attached only at the very end. The styles are added first so the
    /// NotificationComboBox class template is in place for every sound box created below.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, NotificationSettingsControl control)
    {
        var nameScope = new NameScope();
        control.Styles.Add(CreateStyles(serviceProvider));

        // The right padding of 6 keeps content clear of the vertical scroll bar.
        var scrollViewer = new ScrollViewer { Name = "ScrollViewer", Padding = new Thickness(0, 0, 6, 0) };
        nameScope.Register("ScrollViewer", scrollViewer);
        control.Content = scrollViewer;

        var contentPanel = new StackPanel { Spacing = 20 };
        contentPanel.Classes.Add("ContentPanel");
        scrollViewer.Content = contentPanel;

        var sections = new StackPanel { Spacing = 16 };
        contentPanel.Children.Add(sections);

        // Voice
        var voiceSection = new StackPanel { Spacing = 4 };
        // The whole voice block, header, hint and box, is hidden unless IsVoiceSelectionVisible is
        // true.
        BindPath(voiceSection, Visual.IsVisibleProperty, "IsVoiceSelectionVisible");
        var voiceHeader = new StackPanel { Orientation = Orientation.Horizontal };
        voiceHeader.Children.Add(CreateTitle("NotificationVoice", serviceProvider));
        voiceHeader.Children.Add(CreateTooltipButton("VoiceNotificationHint", serviceProvider));
        voiceSection.Children.Add(voiceHeader);
        // The voice box is built directly rather than through CreateSoundComboBox. It therefore
        // gets no dropdown or focus handlers and no Tag, and it uses its own templates for the
        // items and the selection box.
        var voiceComboBox = new ComboBox
        {
            SelectionBoxItemTemplate = new FuncDataTemplate<VoiceInfoViewModel>((_, _) => BuildSelectedSoundView()),
            ItemTemplate = new FuncDataTemplate<VoiceInfoViewModel>((_, _) => BuildSoundItemView())
        };
        BindPath(voiceComboBox, ItemsControl.ItemsSourceProperty, "Voices");
        BindPath(voiceComboBox, SelectingItemsControl.SelectedItemProperty, "SelectedVoice");
        voiceComboBox.Classes.Add("NotificationComboBox");
        voiceSection.Children.Add(voiceComboBox);
        sections.Children.Add(voiceSection);

        // Alerts
        var alertSection = CreateSoundSwitchSection(control, serviceProvider, "AlertNotificationCaption", "AlertSelectedSound", "IsAlertNotificationEnabled");
        // Both alert sections share one visibility flag, so they appear or disappear together.
        BindPath(alertSection, Visual.IsVisibleProperty, "IsTeamAlertsItemsVisible");
        sections.Children.Add(alertSection);

        var breakingAlertSection = CreateSoundSwitchSection(control, serviceProvider, "BreakingAlertNotificationCaption", "BreakingAlertSelectedSound", "IsBreakingAlertNotificationEnabled");
        BindPath(breakingAlertSection, Visual.IsVisibleProperty, "IsTeamAlertsItemsVisible");
        sections.Children.Add(breakingAlertSection);

        // Signal levels
        sections.Children.Add(CreateSoundToggleSection(control, serviceProvider, "ChartSignalLevelsNotificationCaption", "ChartSignalLevelsSelectedSound", "ChartSignalLevelsShowNotification"));
        sections.Children.Add(CreateSoundToggleSection(control, serviceProvider, "OrderBookSignalLevelsNotificationCaption", "OrderBookSignalLevelsSelectedSound", "OrderBookSignalLevelsShowNotification"));

        // Diagonal trendline intersection
        var diagonalSection = new StackPanel { Spacing = 4 };
        var diagonalHeader = new StackPanel { Orientation = Orientation.Horizontal };
        diagonalHeader.Children.Add(CreateTitle("DiagonalTrendlineIntersectionNotificationCaption", serviceProvider));
        // The hint key marks this section as not yet available. The switch is created disabled,
        // but its IsChecked binding still shows the stored value.
        diagonalHeader.Children.Add(CreateTooltipButton("ComingSoon", serviceProvider));
        diagonalSection.Children.Add(diagonalHeader);
        diagonalSection.Children.Add(CreateSoundSwitchGrid(control, "DiagonalTrendlineIntersectionSelectedSound", "IsDiagonalTrendlineIntersectionNotificationEnabled", false));
        sections.Children.Add(diagonalSection);

        // Order execution
        var executionSection = new StackPanel { Spacing = 4 };
        executionSection.Children.Add(CreateTitle("OrderExecutionNotificationCaption", serviceProvider));
        // The execution row is custom because the partial-execution checkbox sits beside the sound
        // box in column 0. The switch stays in column 1.
        var executionGrid = CreateSwitchGrid();
        var executionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(executionRow, 0);
        executionRow.Children.Add(CreateSoundComboBox(control, "OrderExecutionSelectedSound", "IsOrderExecutionNotificationEnabled"));
        var partialExecutionCheckBox = new CheckBox();
        SetLocalized(partialExecutionCheckBox, ContentControl.ContentProperty, "PartialOrderExecution", serviceProvider);
        partialExecutionCheckBox.Classes.Add("NotificationCheckBox");
        BindPath(partialExecutionCheckBox, ToggleButton.IsCheckedProperty, "IsOrderPartialExecutionNotificationEnabled");
        // The checkbox only shows while order execution is enabled, so the partial option cannot
        // be set on its own.
        BindPath(partialExecutionCheckBox, Visual.IsVisibleProperty, "IsOrderExecutionNotificationEnabled");
        executionRow.Children.Add(partialExecutionCheckBox);
        executionGrid.Children.Add(executionRow);
        executionGrid.Children.Add(CreateEnableSwitch("IsOrderExecutionNotificationEnabled", VerticalAlignment.Center));
        executionSection.Children.Add(executionGrid);
        sections.Children.Add(executionSection);

        // Order placement, removal, SL/TP execution
        sections.Children.Add(CreateSoundSwitchSection(control, serviceProvider, "OrderPlacementNotificationCaption", "OrderPlacementSelectedSound", "IsOrderPlacementNotificationEnabled"));
        sections.Children.Add(CreateSoundSwitchSection(control, serviceProvider, "OrderRemovalNotificationCaption", "OrderRemovalSelectedSound", "IsOrderRemovalNotificationEnabled"));
        sections.Children.Add(CreateSoundSwitchSection(control, serviceProvider, "SLTPExecutionNotificationCaption", "SLTPExecutionSelectedSound", "IsSLTPExecutionNotificationEnabled"));

        // Listing
        var listingSection = new StackPanel { Spacing = 4 };
        // The listing title sits inside the sound panel instead of above the grid. This lets the
        // bottom-aligned switch line up with the box row, not with the title.
        var listingGrid = CreateSwitchGrid();
        var listingRow = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(listingRow, 0);
        var listingSoundPanel = new StackPanel { Orientation = Orientation.Vertical };
        listingSoundPanel.Children.Add(CreateTitle("ListingNotificationCaption", serviceProvider));
        listingSoundPanel.Children.Add(CreateSoundComboBox(control, "ListingSelectedSound", "IsListingNotificationEnabled"));
        listingRow.Children.Add(listingSoundPanel);
        var listingTimeFramePanel = new StackPanel { Orientation = Orientation.Vertical };
        BindPath(listingTimeFramePanel, Visual.IsVisibleProperty, "IsListingNotificationEnabled");
        listingTimeFramePanel.Children.Add(CreateTitle("NotifyForCaption", serviceProvider));
        var listingTimeFrames = new StackPanel { Orientation = Orientation.Horizontal };
        // These toggles pass no width and keep the styled width. The on-listing toggle below gets
        // a fixed 100 because its localized label is longer.
        listingTimeFrames.Children.Add(CreateTimeFrameToggle("1H", "HasSixtyMinutesListingNotificationTimeFrame"));
        listingTimeFrames.Children.Add(CreateTimeFrameToggle("15m", "HasFifteenMinutesListingNotificationTimeFrame"));
        listingTimeFrames.Children.Add(CreateTimeFrameToggle("5m", "HasFiveMinutesListingNotificationTimeFrame"));
        var onListingToggle = new ToggleButton();
        onListingToggle.Classes.Add("TimeFrameToggle");
        SetLocalized(onListingToggle, ContentControl.ContentProperty, "ListingNotificationOnListing", serviceProvider);
        onListingToggle.Width = 100;
        BindPath(onListingToggle, ToggleButton.IsCheckedProperty, "HasOnListingNotificationTimeFrame");
        listingTimeFrames.Children.Add(onListingToggle);
        listingTimeFramePanel.Children.Add(listingTimeFrames);
        listingRow.Children.Add(listingTimeFramePanel);
        var listingShowToggle = CreateShowNotificationToggle("ListingShowNotification");
        // The show toggle and the time-frame panel share the enabled flag, so a disabled listing
        // notification shows only the sound box and switch.
        BindPath(listingShowToggle, Visual.IsVisibleProperty, "IsListingNotificationEnabled");
        listingShowToggle.VerticalAlignment = VerticalAlignment.Bottom;
        listingRow.Children.Add(listingShowToggle);
        listingGrid.Children.Add(listingRow);
        var listingSwitch = CreateEnableSwitch("IsListingNotificationEnabled", VerticalAlignment.Bottom);
        // The margin of 4 right and 4 bottom nudges the switch up off the grid edge. The new-kline
        // switch below uses the same offset.
        listingSwitch.Margin = new Thickness(0, 0, 4, 4);
        listingGrid.Children.Add(listingSwitch);
        listingSection.Children.Add(listingGrid);
        sections.Children.Add(listingSection);

        // New chart kline
        var klineSection = new StackPanel { Spacing = 4 };
        var klineGrid = CreateSwitchGrid();
        var klineRow = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(klineRow, 0);
        var klineSoundPanel = new StackPanel { Orientation = Orientation.Vertical };
        var klineHeader = new StackPanel { Orientation = Orientation.Horizontal };
        klineHeader.Children.Add(CreateTitle("NewChartKlineNotificationCaption", serviceProvider));
        klineHeader.Children.Add(CreateTooltipButton("NewChartKlineNotificationHint", serviceProvider));
        klineSoundPanel.Children.Add(klineHeader);
        klineSoundPanel.Children.Add(CreateSoundComboBox(control, "NewChartKlineSelectedSound", "IsNewChartKlineNotificationEnabled"));
        klineRow.Children.Add(klineSoundPanel);

        var klineTimeoutPanel = new StackPanel { Orientation = Orientation.Vertical };
        BindPath(klineTimeoutPanel, Visual.IsVisibleProperty, "IsNewChartKlineNotificationEnabled");
        // The header grid splits into two equal columns, with the title left-aligned in the first.
        var klineTimeoutHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var notifyForTitle = CreateTitle("NotifyForCaption", serviceProvider);
        Grid.SetColumn(notifyForTitle, 0);
        notifyForTitle.HorizontalAlignment = HorizontalAlignment.Left;
        klineTimeoutHeader.Children.Add(notifyForTitle);
        klineTimeoutPanel.Children.Add(klineTimeoutHeader);
        var klineTimeoutRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The name given here must match both the name registered below and the one
        // InitializeComponent looks up. Otherwise the Find call returns null and the field
        // assignment fails.
        var timeoutUpDown = new NumericUpDownExtended { Name = "NewChartKlineNotificationTimeoutUpDownExtended" };
        SetLocalized(timeoutUpDown, NumericUpDownExtended.SuffixProperty, "NotificationSeconds", serviceProvider);
        nameScope.Register("NewChartKlineNotificationTimeoutUpDownExtended", timeoutUpDown);
        BindPath(timeoutUpDown, NumericUpDown.ValueProperty, "NewChartKlineNotificationTimeout");
        timeoutUpDown.Classes.Add("NotifyForSecondNumericUpDown");
        timeoutUpDown.Width = 70;
        // Direct and Bubble routing make the handler fire for focus leaving the box itself and for
        // focus leaving any inner element, such as its text box. Either way the timeout is brought
        // back into range.
        timeoutUpDown.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(control.OnNotificationTimeoutLostFocus), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        klineTimeoutRow.Children.Add(timeoutUpDown);
        klineTimeoutPanel.Children.Add(klineTimeoutRow);
        klineRow.Children.Add(klineTimeoutPanel);

        var klineTimeFramePanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(18, 0, 0, 0)
        };
        BindPath(klineTimeFramePanel, Visual.IsVisibleProperty, "IsNewChartKlineNotificationEnabled");
        klineTimeFramePanel.Children.Add(CreateTitle("TimeframeCaption", serviceProvider));
        var klineTimeFrames = new StackPanel { Orientation = Orientation.Horizontal };
        // The new-kline toggles pass width 32, so all six labels from 5m to 1D get the same narrow
        // width.
        klineTimeFrames.Children.Add(CreateTimeFrameToggle("5m", "HasFiveMinutesNewChartKlineNotificationTimeFrame", 32));
        klineTimeFrames.Children.Add(CreateTimeFrameToggle("15m", "HasFifteenMinutesNewChartKlineNotificationTimeFrame", 32));
        klineTimeFrames.Children.Add(CreateTimeFrameToggle("30m", "HasThirtyMinutesNewChartKlineNotificationTimeFrame", 32));
        klineTimeFrames.Children.Add(CreateTimeFrameToggle("1H", "HasOneHourNewChartKlineNotificationTimeFrame", 32));
        klineTimeFrames.Children.Add(CreateTimeFrameToggle("4H", "HasFourHoursNewChartKlineNotificationTimeFrame", 32));
        klineTimeFrames.Children.Add(CreateTimeFrameToggle("1D", "HasOneDayNewChartKlineNotificationTimeFrame", 32));
        klineTimeFramePanel.Children.Add(klineTimeFrames);
        klineRow.Children.Add(klineTimeFramePanel);
        klineGrid.Children.Add(klineRow);

        var klineSwitch = CreateEnableSwitch("IsNewChartKlineNotificationEnabled", VerticalAlignment.Bottom);
        klineSwitch.Margin = new Thickness(0, 0, 4, 4);
        klineGrid.Children.Add(klineSwitch);
        klineSection.Children.Add(klineGrid);
        sections.Children.Add(klineSection);

        // Exchanges
        var separator = new Separator();
        separator.Classes.Add("Settings");
        contentPanel.Children.Add(separator);

        // The fixed height of 36 is meant for a single row of exchange toggles. The panel and each
        // toggle come from the builder methods, one toggle per NotificationConfigExchangeItem.
        var exchanges = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(0),
            Height = 36,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildExchangesPanel()),
            ItemTemplate = new FuncDataTemplate<NotificationConfigExchangeItem>((_, _) => BuildExchangeToggle())
        };
        BindPath(exchanges, ItemsControl.ItemsSourceProperty, "Exchanges");
        // The exchange strip only appears when IsCryptoMode is true, but the exchange settings
        // control below is always added.
        BindPath(exchanges, Visual.IsVisibleProperty, "IsCryptoMode");
        contentPanel.Children.Add(exchanges);

        var exchangeSettings = new NotificationExchangeSettingsControl { Margin = new Thickness(0, 0, 0, 16) };
        // Binding DataContext to ExchangeSettings makes that control's own bindings resolve
        // against the nested object instead of this page's view model.
        BindPath(exchangeSettings, StyledElement.DataContextProperty, "ExchangeSettings");
        contentPanel.Children.Add(exchangeSettings);

        // The scope is attached and completed only after both names are registered.
        // InitializeComponent's Find depends on this running before it.
        NameScope.SetNameScope(control, nameScope);
        nameScope.Complete();
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        // ReflectionBinding resolves the path by reflection against the target's DataContext when
        // the binding applies. A path that does not exist is therefore not caught when compiling.
        target.Bind(property, new ReflectionBinding(path));
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The extension is run by hand with the provider passed in, instead of being used from
        // markup.
        var value = new LocalizeExtension(key).ProvideValue(serviceProvider);
        // A binding result is attached so the property follows it. Any other result is set once as
        // a plain value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static TextBlock CreateTitle(string key, IServiceProvider serviceProvider)
    {
        var title = new TextBlock();
        SetLocalized(title, TextBlock.TextProperty, key, serviceProvider);
        title.Classes.Add("NotificationTitle");
        return title;
    }

    /// <summary>
    /// The border has no content. The TooltipButton style gives it its look, and the localized text
    /// appears as its tooltip.
    /// </summary>
    private static Border CreateTooltipButton(string key, IServiceProvider serviceProvider)
    {
        var border = new Border();
        border.Classes.Add("TooltipButton");
        SetLocalized(border, ToolTip.TipProperty, key, serviceProvider);
        return border;
    }

    private static ComboBox CreateSoundComboBox(NotificationSettingsControl control, string selectedSoundPath, string? enabledPath)
    {
        var comboBox = new ComboBox();
        comboBox.Classes.Add("NotificationComboBox");
        // Every sound box shares the same Sounds list. Each one binds its selection to a different
        // property, given by selectedSoundPath.
        BindPath(comboBox, ItemsControl.ItemsSourceProperty, "Sounds");
        // Tag keeps the selection path on the box itself, where any handler receiving the box as
        // sender can read it.
        comboBox.Tag = selectedSoundPath;
        BindPath(comboBox, SelectingItemsControl.SelectedItemProperty, selectedSoundPath);
        // A null path leaves IsEnabled unbound. For example, the signal-level boxes stay usable
        // whatever the enable flags are.
        if (enabledPath != null)
            BindPath(comboBox, InputElement.IsEnabledProperty, enabledPath);
        comboBox.DropDownOpened += control.ComboBox_DropDownOpened;
        comboBox.DropDownClosed += control.ComboBox_DropDownClosed;
        // GotFocus is added with Direct and Bubble routing, so focus on the box or on an inner
        // part of it reaches the handler.
        comboBox.AddHandler(InputElement.GotFocusEvent, control.ComboBox_GotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return comboBox;
    }

    private static Grid CreateSwitchGrid()
    {
        // Column 0 takes the remaining width for the content. Column 1 sizes to the switch.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    }

    private static ToggleSwitch CreateEnableSwitch(string enabledPath, VerticalAlignment verticalAlignment)
    {
        var toggleSwitch = new ToggleSwitch
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = verticalAlignment
        };
        // Every switch goes in column 1 and is right-aligned, so callers must put their content in
        // column 0.
        Grid.SetColumn(toggleSwitch, 1);
        // One path drives both the switch and the paired box's IsEnabled. Turning the switch off
        // greys out that box.
        BindPath(toggleSwitch, ToggleButton.IsCheckedProperty, enabledPath);
        toggleSwitch.Classes.Add("NotificationEnableToggle");
        return toggleSwitch;
    }

    private static Grid CreateSoundSwitchGrid(NotificationSettingsControl control, string selectedSoundPath, string enabledPath, bool isSwitchEnabled = true)
    {
        var grid = CreateSwitchGrid();
        var comboBox = CreateSoundComboBox(control, selectedSoundPath, enabledPath);
        Grid.SetColumn(comboBox, 0);
        comboBox.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(comboBox);
        var toggleSwitch = CreateEnableSwitch(enabledPath, VerticalAlignment.Center);
        // Setting IsEnabled to false stops the user from changing the switch, while its IsChecked
        // binding still mirrors the property.
        if (!isSwitchEnabled)
            toggleSwitch.IsEnabled = false;
        grid.Children.Add(toggleSwitch);
        return grid;
    }

    private static StackPanel CreateSoundSwitchSection(NotificationSettingsControl control, IServiceProvider serviceProvider, string titleKey, string selectedSoundPath, string enabledPath)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(CreateTitle(titleKey, serviceProvider));
        section.Children.Add(CreateSoundSwitchGrid(control, selectedSoundPath, enabledPath));
        return section;
    }

    private static ToggleButton CreateShowNotificationToggle(string showNotificationPath)
    {
        var toggle = new ToggleButton();
        BindPath(toggle, ToggleButton.IsCheckedProperty, showNotificationPath);
        toggle.Classes.Add("NotificationToggle");
        return toggle;
    }

    private static StackPanel CreateSoundToggleSection(NotificationSettingsControl control, IServiceProvider serviceProvider, string titleKey, string selectedSoundPath, string showNotificationPath)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(CreateTitle(titleKey, serviceProvider));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A null enabled path leaves this box always enabled, because there is no enable switch to
        // pair it with.
        row.Children.Add(CreateSoundComboBox(control, selectedSoundPath, null));
        row.Children.Add(CreateShowNotificationToggle(showNotificationPath));
        section.Children.Add(row);
        return section;
    }

    private static ToggleButton CreateTimeFrameToggle(string content, string checkedPath, double? width = null)
    {
        var toggle = new ToggleButton { Content = content };
        toggle.Classes.Add("TimeFrameToggle");
        // With no width, the toggle keeps whatever width its class style gives it. Passing 32, as
        // the new-kline toggles do, overrides that with a local value.
        if (width.HasValue)
            toggle.Width = width.Value;
        BindPath(toggle, ToggleButton.IsCheckedProperty, checkedPath);
        return toggle;
    }
}
