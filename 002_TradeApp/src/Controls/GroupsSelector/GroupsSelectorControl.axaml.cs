using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.ViewModels.Controls.GroupsSelector;

namespace TradeApp.Controls.GroupsSelector;

/// <summary>
/// The group picker shown in a tab group's menu: its view model filters the groups, takes the
/// chosen one and the connections the group is shown on.
/// </summary>
internal sealed partial class GroupsSelectorControl : TradeAppReactiveUserControl<GroupsSelectorViewModel>
{
    /// <summary>
    /// A quote suffix at the end of a typed title ("BTCUSDT", "BTC/USDT", "btc-usdt"), which the
    /// group names leave out.
    /// </summary>
    internal static readonly Regex UsdtSuffixRegex = new("[/_-]?USDT$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public GroupsSelectorControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Called when the menu holding the picker opens: the connections are read from the tab
    /// group's settings, the search box takes the focus and the focused group is brought into view.
    /// </summary>
    internal void OnOpen()
    {
        if (DataContext is GroupsSelectorViewModel viewModel)
        {
            viewModel.InitConnections();
            viewModel.ChangeChartToggleButtonLocation();
        }
        Dispatcher.UIThread.Post(() => FilterTextBox.Focus());
        if (GroupsLb.SelectedItem is { } selected)
            GroupsLb.ScrollIntoView(selected);
    }

    void ConnectionCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GroupsSelectorViewModel viewModel && (sender as Control)?.DataContext is GroupsConnectionSelectorItemViewModel connection)
        {
            viewModel.TrackUserChange();
            viewModel.UpdateConnectionViewModelStatus(connection);
        }
    }
}
