/*
 * Builds two Avalonia sound views in code: a compact view of the selected sound, and a list-item
 * view. Both bind by reflection to the data context's Name, PlayCommand, IsAddTrigger and
 * AddTriggerCommand, so one item object decides what is shown and what runs. The item view stacks
 * two alternate rows that IsAddTrigger switches between: a play-and-name row for an ordinary
 * sound, and a divider plus an add row for the add-trigger entry. Shared helpers supply the
 * two-column layout and the play button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.Settings;

public partial class NotificationSettingsControl : UserControl
{
    /// <summary>
    /// The Auto column sizes to the icon button and the star column gives the name all remaining
    /// width. A new collection is built on each call.
    /// </summary>
    private static ColumnDefinitions CreateIconColumns()
    {
        return new ColumnDefinitions
        {
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star))
        };
    }

    /// <summary>
    /// The icon geometry comes from the "voice" resource through GetResourceObservable. It
    /// therefore resolves once the path sits in a tree that defines that key, and it follows later
    /// changes to the resource.
    /// </summary>
    private static Button CreatePlayButton()
    {
        Button playButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        playButton.Classes.Add("IconButton");
        playButton.Bind(Button.CommandProperty, new ReflectionBinding("PlayCommand"));

        Path voiceIcon = new Path();
        playButton.Content = voiceIcon;
        voiceIcon.Bind(Path.DataProperty, voiceIcon.GetResourceObservable("voice"));
        return playButton;
    }

    private static Control BuildSelectedSoundView()
    {
        Grid grid = new Grid
        {
            ColumnDefinitions = CreateIconColumns(),
            Width = 150,
            Height = 24
        };

        Button playButton = CreatePlayButton();
        playButton.Margin = new Thickness(6, 2, 2, 2);
        // The "!" negates the bound value, so the button shows only when IsAddTrigger is false and
        // the add-trigger entry shows just its name.
        playButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsAddTrigger"));
        grid.Children.Add(playButton);

        TextBlock nameText = new TextBlock
        {
            Margin = new Thickness(2, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        // With NoWrap and CharacterEllipsis, a name longer than the space left in the 150-wide
        // grid stays on one line and ends in an ellipsis.
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        grid.Children.Add(nameText);

        return grid;
    }

    private static Control BuildSoundItemView()
    {
        // ARGB with alpha 0x00, so this brush is fully transparent. A transparent background still
        // takes pointer input, which an unset background would not.
        IBrush transparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

        StackPanel panel = new StackPanel
        {
            Width = 210
        };

        Border divider = new Border
        {
            Height = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // The divider and addGrid bind to IsAddTrigger, and soundGrid binds to its negation. Each
        // item therefore shows either the sound row or the divider with the add row, never both.
        divider.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAddTrigger"));
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("divider_border_brush"));
        panel.Children.Add(divider);

        Grid soundGrid = new Grid
        {
            ColumnDefinitions = CreateIconColumns(),
            Height = 24
        };
        soundGrid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsAddTrigger"));
        // No column is set, so the play button sits in column 0, next to the name in column 1.
        soundGrid.Children.Add(CreatePlayButton());

        TextBlock nameText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        soundGrid.Children.Add(nameText);
        panel.Children.Add(soundGrid);

        Grid addGrid = new Grid
        {
            ColumnDefinitions = CreateIconColumns(),
            Height = 24,
            Margin = new Thickness(0, 0, 0, 3)
        };
        addGrid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAddTrigger"));

        Button plusButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        plusButton.Classes.Add("IconButton");
        Path plusIcon = new Path
        {
            StrokeThickness = 1,
            Fill = transparentBrush
        };
        plusButton.Content = plusIcon;
        plusIcon.Bind(Path.DataProperty, plusIcon.GetResourceObservable("plus"));
        plusIcon.Bind(Shape.StrokeProperty, plusIcon.GetResourceObservable("icon_2_brush"));
        addGrid.Children.Add(plusButton);

        Button addButton = new Button
        {
            Background = transparentBrush,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Focusable = false,
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // The name is the clickable part that runs AddTriggerCommand. Because it is neither
        // focusable nor a tab stop, the keyboard skips it.
        Grid.SetColumn(addButton, 1);
        addButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("Name"));
        addButton.Bind(Button.CommandProperty, new ReflectionBinding("AddTriggerCommand"));

        // These local styles keep the hover state transparent on both the button and the
        // ContentPresenter inside its template. As a result, pointing at the add row paints no
        // highlight.
        Style pointerOverStyle = new Style(x => x.OfType<Button>().Class(":pointerover"));
        pointerOverStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, transparentBrush));
        addButton.Styles.Add(pointerOverStyle);

        Style presenterStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
        presenterStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, transparentBrush));
        addButton.Styles.Add(presenterStyle);

        addGrid.Children.Add(addButton);
        panel.Children.Add(addGrid);

        return panel;
    }
}
