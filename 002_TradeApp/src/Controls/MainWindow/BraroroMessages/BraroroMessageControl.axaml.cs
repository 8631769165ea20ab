/*
 * Shows a message record through a view model that holds this control, and on Close asks the
 * owning header panel to hide the message.
 */
using Avalonia.Controls;
using TradeApp.Models.Tables.Notifications;
using TradeApp.ViewModels.Controls.MainWindow;

namespace TradeApp.Controls.MainWindow.BraroroMessages;

internal sealed partial class BraroroMessageControl : UserControl
{
    private readonly HeaderPanel? _owner;

    public BraroroMessageControl()
    {
        InitializeComponent();
    }

    public BraroroMessageControl(HeaderPanel owner, MessageRecord source)
        : this()
    {
        _owner = owner;
        DataContext = new BraroroMessageControlViewModel(this, source);
    }

    internal void Close()
    {
        // With the parameterless constructor the owner stays null, so Close then does nothing.
        _owner?.HideBraroroMessage(false);
    }
}
