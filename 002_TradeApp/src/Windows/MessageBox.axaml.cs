/*
 * Shows a modal message dialog whose text, title and buttons are held by a MessageBoxViewModel
 * that also gets a reference to this window. The static ShowDialog builds the window and awaits
 * its bool result against an owner window. Enter closes the dialog, and pressing on a border drags
 * the window.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

public partial class MessageBox : Window
{
    public enum ButtonsType
    {
        Ok,
        YesNo
    }

    public enum ConfirmationType
    {
        Message,
        Removing,
        Close
    }

    public MessageBox()
    {
        InitializeComponent();
    }

    public MessageBox(string message, string title = "",
        ButtonsType buttonsType = ButtonsType.Ok,
        ConfirmationType confirmationType = ConfirmationType.Message)
    {
        InitializeComponent();

        DataContext = new MessageBoxViewModel(this, message, title, buttonsType);
        
        // Any confirmationType outside the three defined values throws before the window is shown.
        switch (confirmationType)
        {
            case ConfirmationType.Message:
            case ConfirmationType.Removing:
            case ConfirmationType.Close:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(confirmationType), confirmationType, null);
        }
        
        switch (buttonsType)
        {
            case ButtonsType.Ok:
                // The button is focused only once it is attached to the visual tree, because it
                // cannot take focus before then.
                OkButton.AttachedToVisualTree += (s, a) => { OkButton.Focus(); };
                break;
            case ButtonsType.YesNo:
                YesButton.AttachedToVisualTree += (s, a) => { YesButton.Focus(); };
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(buttonsType), buttonsType, null);
        }
        
        Activate();
    }

    public static async Task<bool> ShowDialog(
        Window owner,
        string message,
        string title = "",
        ButtonsType buttonsType = ButtonsType.Ok,
        ConfirmationType confirmationType = ConfirmationType.Message)
    {
        // ConfigureAwait(true) makes the caller resume on the UI context after the dialog closes.
        return await new MessageBox(message, title, buttonsType, confirmationType).ShowDialog<bool>(owner).ConfigureAwait(true);
    }

    private void OnKeyDown(object sender, KeyEventArgs a)
    {
        if (a.Key != Key.Enter) return;

        // The key press is marked handled and Close is posted to the UI thread to run after this
        // event finishes.
        a.Handled = true;
        Dispatcher.UIThread.Post(Close);
    }

    private void Border_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
