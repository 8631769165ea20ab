using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Controls.Docking.Tabs;

/// <summary>
/// The tab header of a DOM document: its title opens the symbols selector, the cross closes the
/// DOM, and the header flashes when a price level alerts or is lit while the DOM is active.
/// </summary>
public partial class DOMTab : UserControl
{
    readonly TabAlertedAnimationProcessor _tabAlertedAnimationProcessor;
    DomViewModel? _domViewModel;

    public DOMTab()
    {
        InitializeComponent();
        _tabAlertedAnimationProcessor = new TabAlertedAnimationProcessor(this);
        CmbSymbolSelector = new SymbolSelection(this);
    }

    /// <summary>
    /// The symbol the tab selects: the one its DOM shows.
    /// </summary>
    internal SymbolSelection CmbSymbolSelector { get; }

    internal void HighlightTab(bool isHighlighted)
    {
        if (this.FindControl<Border>("AlertBorder") is { } border)
        {
            border.Background = isHighlighted ? ColorsUtility.GetBrush("alpha_3_brush") : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Marks the price levels as animated only when the processor accepted the alert; a null
    /// storage only starts the animation.
    /// </summary>
    internal void SetAlertedState(PriceLevelsStorage? storage, Action? onTabAlertAnimationCompleted = null)
    {
        if (_tabAlertedAnimationProcessor.SetAlertedState(onTabAlertAnimationCompleted) && storage != null)
        {
            storage.IsAnimated = true;
        }
    }

    internal void CancelPendingTabAlertAnimationCompletion() => _tabAlertedAnimationProcessor.CancelPendingAnimationCompletionCallback();

    internal void ResetAlertedState() => _tabAlertedAnimationProcessor.ResetAlertedState(false);

    internal void RestoreAlertedState() => _tabAlertedAnimationProcessor.RestoreAlertedState();

    /// <summary>
    /// Opens the symbols selector (a group DOM: the groups selector of its tab group) 15 px right of
    /// the tab's left edge and 5 px below it, filtered by titleFilter.
    /// </summary>
    internal void OpenSymbolsSelector(string? titleFilter = null)
    {
        if (_domViewModel is not { } viewModel)
        {
            return;
        }

        var point = new Point(Bounds.BottomLeft.X + 15, Bounds.BottomRight.Y + 5);
        if (viewModel.IsGroup)
        {
            DockFactory.FindOwner<TabGroupViewModel>(viewModel).OpenGroupsSelector(this, point, titleFilter);
            return;
        }

        viewModel.SymbolsSelectorViewModel.TitleFilter = titleFilter;
        viewModel.OpenSymbolsSelector(point);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _domViewModel = DataContext as DomViewModel;
        if (_domViewModel != null)
        {
            _tabAlertedAnimationProcessor.InitAlertedTabBackColor(_domViewModel.AlertsTabBackground);
            _domViewModel.SetupTab(this);
        }
    }

    void InstrumentsSelectorBtn_Click(object? sender, RoutedEventArgs e) => OpenSymbolsSelector();

    void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_domViewModel != null)
        {
            ProgramCore.DockingManager.GetFactory().CloseDockable(_domViewModel);
        }
    }

    /// <summary>
    /// The tab's symbol selection, read by the DOM when a ticker is pasted.
    /// </summary>
    internal sealed class SymbolSelection(DOMTab owner)
    {
        internal Symbol? SelectedSymbol => owner._domViewModel?.Symbol;
    }
}
