/*
 * Popup whose close and create-account handlers both raise CloseRequested and leave removal to the
 * host; the create-account handler first opens a registration page.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Braroro.Utils;
#nullable disable
namespace TradeApp.Controls.DOM;
public partial class SignalPushLimitPopup : UserControl
{
    /// <summary>
    /// The sender is this popup; with no subscriber, raising it does nothing.
    /// </summary>
    public event EventHandler CloseRequested;
    public SignalPushLimitPopup()
    {
        InitializeComponent();
    }
    private void OnCloseClick(object sender, RoutedEventArgs a)
    {
        this.CloseRequested?.Invoke((object)this, EventArgs.Empty);
    }
    private void OnCreateAccountClick(object sender, RoutedEventArgs a)
    {
        HttpUtility.OpenUrl("https://app.example/register/");
        this.CloseRequested?.Invoke((object)this, EventArgs.Empty);
    }
}
