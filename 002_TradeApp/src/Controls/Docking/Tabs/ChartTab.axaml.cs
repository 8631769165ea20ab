using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.Controls.Docking.Tabs;

/// <summary>
/// The tab header of a chart document: its title opens the symbols selector, the cross closes
/// the chart, and the header flashes when one of the chart's drawings alerts.
/// </summary>
public partial class ChartTab : UserControl
{
    readonly TabAlertedAnimationProcessor _tabAlertedAnimationProcessor;
    ChartViewModel? _chartViewModel;

    public ChartTab()
    {
        InitializeComponent();
        _tabAlertedAnimationProcessor = new TabAlertedAnimationProcessor(this);
        _tabAlertedAnimationProcessor.InitAlertedTabBackColor(new(ColorsUtility.GetColor("AlertsTabBackground")));
    }

    /// <summary>
    /// Marks the drawings as animated only when the processor accepted the alert.
    /// </summary>
    internal void SetAlertedState(ChartDrawingsStorage storage)
    {
        if (_tabAlertedAnimationProcessor.SetAlertedState())
        {
            storage.IsAnimated = true;
        }
    }

    internal void ResetAlertedState() => _tabAlertedAnimationProcessor.ResetAlertedState(false);

    internal void RestoreAlertedState() => _tabAlertedAnimationProcessor.RestoreAlertedState();

    /// <summary>
    /// Opens the symbols selector (a group chart: the groups selector of its tab group) 15 px right
    /// of the tab's left edge and 5 px below it, filtered by titleFilter.
    /// </summary>
    internal void OpenSymbolsSelector(string? titleFilter = null)
    {
        if (_chartViewModel is not { } viewModel)
        {
            return;
        }

        var point = new Point(Bounds.BottomLeft.X + 15, Bounds.BottomRight.Y + 5);
        if (viewModel.IsGroup)
        {
            DockFactory.FindOwner<TabGroupViewModel>(viewModel).OpenGroupsSelector(this, point, titleFilter);
            return;
        }

        ProgramCore.ContextMenuManager.ShowContextMenu(id => CreateSymbolsSelectorWindow(viewModel, id, titleFilter), this, point, viewModel.SymbolsSelectorId);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _chartViewModel = DataContext as ChartViewModel;
        _chartViewModel?.SetupTab(this);
    }

    ContextMenuWindow CreateSymbolsSelectorWindow(ChartViewModel viewModel, string id, string? titleFilter)
    {
        SymbolsSelectorControl symbolsSelector = new() { DataContext = viewModel.SymbolsSelectorViewModel };
        viewModel.SymbolsSelectorViewModel.TitleFilter = titleFilter;
        viewModel.SymbolsSelectorViewModel.UpdateOwner(symbolsSelector);
        ContextMenuWindow window = new([symbolsSelector], this, viewModel, id)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            AllowVerticalResizing = true,
            SizeToContent = SizeToContent.Width,
            MinHeight = 66,
            Height = ProgramCore.ConfigManager.General.SymbolsSelectorHeight
        };
        window.SetZeroPadding();
        window.Opened += (_, _) =>
        {
            viewModel.SymbolsSelectorIsOpen = true;
            symbolsSelector.OnOpen();
        };
        window.OnHide += (_, _) => viewModel.SymbolsSelectorIsOpen = false;
        return window;
    }

    void InstrumentsSelectorBtn_Click(object? sender, RoutedEventArgs e) => OpenSymbolsSelector();

    void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_chartViewModel != null)
        {
            ProgramCore.DockingManager.GetFactory().CloseDockable(_chartViewModel);
        }
    }
}
