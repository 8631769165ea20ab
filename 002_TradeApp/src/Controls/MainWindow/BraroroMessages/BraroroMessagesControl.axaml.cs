/*
 * Shows a list of messages whose link buttons open each message's link, then ask the owning header
 * panel to hide this control. The close button only hides it, and without an owner neither button
 * hides anything.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradeApp.ViewModels.Controls.MainWindow;
using TradeApp.Models.Tables.Notifications;
using Braroro.Utils;

namespace TradeApp.Controls.MainWindow.BraroroMessages
{
    public partial class BraroroMessagesControl : UserControl
    {
        private readonly HeaderPanel? _owner;

        /// <summary>
        /// This constructor leaves the owner null and sets no data context.
        /// </summary>
        public BraroroMessagesControl()
        {
            InitializeComponent();
        }

        public BraroroMessagesControl(HeaderPanel? owner) : this()
        {
            _owner = owner;
            DataContext = new BraroroMessagesControlViewModel();
        }

        private void OnLinkButtonClick(object? sender, RoutedEventArgs e)
        {
            // Each link button's data context is its message record.
            if (sender is Button button && 
                button.DataContext is TradeApp.Models.Tables.Notifications.MessageRecord message)
            {
                HttpUtility.OpenUrl(message.Link);
            }
            
            // The control is hidden even when the sender carries no message.
            _owner?.HideBraroroMessages();
        }
        
        private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
        {
            _owner?.HideBraroroMessages();
        }
    }
}
