/*
 * Header filter control for a data grid column. It turns global hot keys off while a filter text
 * box has focus and back on when the deactivating handler fires. It also offers the numeric filter
 * types as a static list and keeps combo box presses from bubbling to ancestor controls.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.Controls.DataGrid;

public partial class HeaderFilterPanel : UserControl
{
    /// <summary>
    /// Built once from the enum's values and shared by every instance.
    /// </summary>
    private static readonly IEnumerable<DataGridColumnNumericFilterType> numericFilterTypeSource
        = Enum.GetValues<DataGridColumnNumericFilterType>();

    static HeaderFilterPanel()
    {
    }

    public HeaderFilterPanel()
    {
        InitializeComponent();
    }

    public static IEnumerable<DataGridColumnNumericFilterType>
        NumericFilterTypeSource
    {
        get => numericFilterTypeSource;
    }

    private void TextBox_GotFocus(
        object?              sender,
        FocusChangedEventArgs a
    )
    {
        // Keeps typed filter text from triggering global shortcuts.
        HotKeysManager.SetState(
            false,
            "DataGridFilter.Activation");
    }

    private void Deactivate(
        object?           sender,
        Avalonia.Interactivity.RoutedEventArgs a
    )
    {
        HotKeysManager.SetState(
            true,
            "DataGridFilter.Deactivation");
    }

    private void
        ComboBox_SelectedIndex(
            object? sender, PointerPressedEventArgs e
        )
    {
        // Marking the press handled stops it routing further up the tree.
        e.Handled = true;
    }
}
