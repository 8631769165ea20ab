/*
 * A user control that acts as a context-menu entry, carrying a command and its parameter. When its
 * main button is clicked, it closes the enclosing context-menu window and then runs the command if
 * the command allows it.
 */
namespace TradeApp.Controls.DOM;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Windows.Input;

public partial class DOMLinkerContextMenuItem : UserControl
{   
    /// <summary>
    /// Reuses the Button command property through AddOwner, with data validation enabled so binding
    /// validation errors are reported for this control.
    /// </summary>
    public static readonly StyledProperty<ICommand> CommandProperty = Button.CommandProperty
        .AddOwner<DOMLinkerContextMenuItem>(new StyledPropertyMetadata<ICommand>(enableDataValidation: true));

    public static readonly StyledProperty<object> CommandParameterProperty = Button.CommandParameterProperty
        .AddOwner<DOMLinkerContextMenuItem>();
    
    public DOMLinkerContextMenuItem()
    {
        InitializeComponent();
    }

    public ICommand Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }
    
    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }
    
    private TextBlock? _toolTipComponent;

    public TextBlock? ToolTipComponent
    {
        get => _toolTipComponent;
        set => _toolTipComponent = value;
    }
    
    private void OnMainBtnClick(object? sender, RoutedEventArgs e)
    {
        (TopLevel.GetTopLevel(this) as ContextMenuWindow)?.CloseContextMenu();
        
        // The menu closes before this check, so it closes even when another handler already
        // handled the click or the command cannot run.
        if (e.Handled)
            return;
        
        if (Command?.CanExecute(CommandParameter) == true)
        {
            Command.Execute(CommandParameter);
            // Set only after a successful run, so a refused command leaves the click unhandled.
            e.Handled = true;
        }
    }
}
