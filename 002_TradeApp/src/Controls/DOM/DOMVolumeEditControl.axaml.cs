using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using Avalonia.Markup.Xaml;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.DOM;

namespace TradeApp.Controls.DOM;

/// <summary>
/// Represent UserControl for <see cref="DOMVolumeEditControl"/> control
/// </summary>
internal partial class DOMVolumeEditControl : UserControl
{
    #region Fields

    /// <summary>
    /// Represent <see cref="DOMVolumeEditControlViewModel"/> view model
    /// </summary>
    private DOMVolumeEditControlViewModel _viewModel;

    #endregion

    #region .ctor

    /// <summary>
    /// Constructor of <see cref="DOMVolumeEditControl"/>
    /// </summary>
    public DOMVolumeEditControl()
    {
        InitializeComponent();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Callback when the popup is open
    /// </summary>
    internal void OnPopupOpen()
    {
        // Selects the text of whichever editor is visible, matching the two IsVisible bindings on
        // InUSDValue; throws if no view model has been set.
        UserControlUtility.NumericUpDownSelectAll(_viewModel!.InUSDValue ? EditUSD : EditNotUSD);
    }

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Becomes null when the data context is not this view model type, which makes every button
        // handler a no-op.
        _viewModel = DataContext as DOMVolumeEditControlViewModel;
    }

    #endregion

    #region Binding Events 

    /// <summary>
    /// Handles the event when the Close button is clicked
    /// </summary>
    private void ButtonClose_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        // Update runs before hiding the panel, so the view model is refreshed while the editor is
        // still shown; index 0 is the same value that makes key presses ignored.
        viewModel.Update();
        viewModel.PanelEditVolumeVisibleIndex = 0;
    }

    /// <summary>
    /// Handles the event when the Apply button is clicked
    /// </summary>
    private void ButtonApply_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        viewModel.EndEditing();
    }

    /// <summary>
    /// Handles the event when the Lock button is clicked
    /// </summary>
    private void ButtonLock_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        viewModel.InvertLockState();
    }

    /// <summary>
    /// Handles the key event for editing volume
    /// </summary>
    private void Editor_OnKeyUp(object sender, KeyEventArgs e)
    {
        // A zero index means the edit panel is hidden, so key presses are ignored; a null view
        // model falls through and the handlers below return early.
        if (_viewModel?.PanelEditVolumeVisibleIndex == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // Enter and Escape route through the button handlers so keyboard and mouse share
                // one path.
                this.ButtonApply_Click(this, new RoutedEventArgs());
                break;

            case Key.Escape:
                this.ButtonClose_Click(this, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Handles text input events for the editor
    /// </summary>
    private void Editor_OnTextInput(object sender, TextInputEventArgs e)
    {
        // Incoming characters are rewritten before the editor sees them, so typed separators can
        // be converted for the current culture.
        e.Text = CultureInfoUtility.ToCulteredNumberStr(e.Text);
    }

    /// <summary>
    /// Handles the value change event for numeric up/down controls
    /// </summary>
    private void NumericUpDown_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        UserControlUtility.FormatUserInputForNumericUpDown(sender as NumericUpDown);
    }

    #endregion
}
