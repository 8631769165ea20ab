namespace TradeApp.Windows.MainWindow.Message
{
    /// <summary>
    /// Tells a panel that links to others that it has become the active window of its main window.
    /// </summary>
    internal readonly struct ActiveWindowMessage
    {
    }
}
