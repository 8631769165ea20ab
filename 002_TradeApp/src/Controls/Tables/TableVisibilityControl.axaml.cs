/*
 * Forwards keyboard shortcuts and checkbox changes from a table column-visibility panel to the
 * TableVisibilityViewModel held in its DataContext.
 */
namespace TradeApp.Controls.Tables;

using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.VisualTree;

using TradeApp.ViewModels.Tables;

public partial class TableVisibilityControl : UserControl
{
    #region Constructors

    public TableVisibilityControl()
    {
        InitializeComponent();
    }

    #endregion Constructors

    #region Private Properties

    private TableVisibilityViewModel? ViewModel => DataContext as TableVisibilityViewModel;

    #endregion Private Properties

    #region Private Methods

    /// <summary>
    /// Escape closes the popup when this control sits two levels below one, and stops further
    /// checks even when there is none; the shortcuts require Control alone, so Ctrl+Shift+A does
    /// not match.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs a)
    {
        if (a.Key == Key.Escape)
        {
            if (Parent?.Parent is Avalonia.Controls.Primitives.Popup p)
            {
                p.Close();
            }

            return;
        }

        // CTRL+A
        if (a.KeyModifiers == KeyModifiers.Control && a.Key == Key.A)
        {
            ViewModel?.SetAllVisible();
            return;
        }

        // CTRL+D
        if (a.KeyModifiers == KeyModifiers.Control && a.Key == Key.D)
        {
            ViewModel?.SetAllInvisible();
        }
    }

    /// <summary>
    /// Passes the changed item's string to the table view model; nothing happens when either view
    /// model is missing.
    /// </summary>
    private void OnDialogCheckedChanged(object? sender, string a)
    {
        ViewModel?.TableViewModel?.UpdateVisibility(a);
    }

    #endregion Private Methods
}
