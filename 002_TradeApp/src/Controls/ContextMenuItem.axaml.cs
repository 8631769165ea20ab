/*
 * A context-menu entry control that exposes a command, command parameter, tooltip and
 * close-on-click flag as styled properties and raises its own bubbling click event. On click,
 * InternalClick closes or hides the hosting ContextMenuWindow first, then raises that event, then
 * runs the command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;

namespace TradeApp.Controls;

public partial class ContextMenuItem : UserControl
{
    public static readonly StyledProperty<System.Windows.Input.ICommand> CommandProperty =
        Button.CommandProperty.AddOwner<ContextMenuItem>(new StyledPropertyMetadata<System.Windows.Input.ICommand>(enableDataValidation: true));

    public static readonly StyledProperty<object?> CommandParameterProperty =
        Button.CommandParameterProperty.AddOwner<ContextMenuItem>();

    /// <summary>
    /// The event is registered under the name of the OnClick wrapper and bubbles, so ancestors can
    /// handle clicks from any item.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<ContextMenuItem, RoutedEventArgs>(nameof(OnClick), RoutingStrategies.Bubble);

    public static readonly StyledProperty<string?> ToolTipProperty =
       AvaloniaProperty.Register<ContextMenuItem, string?>(nameof(ToolTip));

    public static readonly StyledProperty<bool> CloseContextMenuOnClickProperty =
        AvaloniaProperty.Register<ContextMenuItem, bool>(nameof(CloseContextMenuOnClick), defaultValue: true);

    public event EventHandler<RoutedEventArgs>? OnClick
    {
        add => AddHandler(ClickEvent, value!);
        remove => RemoveHandler(ClickEvent, value!);
    }

    public ContextMenuItem()
    {
        InitializeComponent();
    }

    public System.Windows.Input.ICommand Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// The setter also builds the tooltip on MainBtn, so only values assigned through this property
    /// show a tooltip.
    /// </summary>
    public new string? ToolTip
    {
        get => GetValue(ToolTipProperty);
        set
        {
            SetValue(ToolTipProperty, value);
            // TooltipForegroundBrush is read at the moment ToolTip is set, so it must be assigned
            // first or the fallback brush is used.
            Avalonia.Controls.ToolTip.SetTip(MainBtn, new TextBlock
            {
                Text = value,
                Foreground = TooltipForegroundBrush ?? TradeApp.Core.Utils.ColorsUtility.GetBrush("text_01_brush")
            });
        }
    }

    public IBrush TooltipForegroundBrush { get; set; }

    public bool CloseContextMenuOnClick
    {
        get => GetValue(CloseContextMenuOnClickProperty);
        set => SetValue(CloseContextMenuOnClickProperty, value);
    }

    private void InternalClick(object? sender, RoutedEventArgs e)
    {
        // If the top level is not a ContextMenuWindow, nothing is closed or hidden, but the event
        // and command still run.
        if (CloseContextMenuOnClick)
            (TopLevel.GetTopLevel(this) as ContextMenuWindow)?.CloseContextMenu();
        else
            (TopLevel.GetTopLevel(this) as ContextMenuWindow)?.HideMenu();

        RaiseEvent(new RoutedEventArgs(ClickEvent));
        if (!e.Handled)
        {
            // A null Command or a false CanExecute skips execution and leaves e unhandled.
            if (Command?.CanExecute(CommandParameter) == true)
            {
                Command.Execute(CommandParameter);
                e.Handled = true;
            }
        }
    }
}
