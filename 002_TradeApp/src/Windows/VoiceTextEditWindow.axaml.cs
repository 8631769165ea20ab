/*
 * Code-behind for a dialog that edits the text of a VoiceTextEditViewModel supplied as
 * DataContext. Buttons insert variable tags at the caret or preview the text through the
 * notification provider. Apply sets AreChangeApplied before closing, while Cancel only closes.
 */
using Avalonia.Controls;
using TradeApp.ViewModels.Controls.Settings;

#nullable disable

namespace TradeApp.Windows;

public partial class VoiceTextEditWindow : BaseWindow
{
    #region Constructors

    public VoiceTextEditWindow()
    {
        InitializeComponent();
    }

    #endregion
    #region Properties

    /// <summary>
    /// Null when DataContext is missing or of another type, so each handler checks it first.
    /// </summary>
    private VoiceTextEditViewModel ViewModel => DataContext as VoiceTextEditViewModel;

    #endregion
    #region Handlers

    private void CancelButton_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void ApplyButton_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel != null)
            ViewModel.AreChangeApplied = true;

        Close();
    }

    private void VariableButton_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = ViewModel;

        if (sender is not Button button || vm == null)
            return;

        // The button's Tag holds the text to insert; with "abcdef", caret 3 and tag "{x}", the
        // result is "abc{x}def".
        var tag = (string)button.Tag;
        var caret = EditTextBox.CaretIndex;

        vm.Text = (vm.Text ?? string.Empty).Insert(caret, tag);
        // Moves the caret past the inserted tag, to 6 in that example.
        EditTextBox.CaretIndex = caret + tag.Length;
        EditTextBox.Focus();
    }

    private void PreviewButton_OnClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var text = ViewModel?.Text;

        if (text == null)
            return;

        Core.ProgramCore.NotificationProvider
            .TriggerPreviewVoiceNotification(null, text, null, null);
    }

    private void Header_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Lets the header drag the whole window.
        BeginMoveDrag(e);
    }

    #endregion
}
