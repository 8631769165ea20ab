using System.Windows;

namespace TradeApp.Setup.BA.DialogWindows
{
    /// <summary>
    /// Yes/No question shown over the installer window.
    /// </summary>
    public partial class ConfirmationDialogWindow : Window
    {
        public ConfirmationDialogWindow(string title, string message)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
        }

        /// <summary>
        /// Shows the question modally and returns true only when the user answers Yes.
        /// </summary>
        public static bool ShowWindow(Window owner, string title, string message)
        {
            ConfirmationDialogWindow window = new ConfirmationDialogWindow(title, message) { Owner = owner };
            return window.ShowDialog() == true;
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
