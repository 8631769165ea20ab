/*
 * Builds the list behind the trade tape's column visibility dropdown: one item per column in the
 * layout, titled with a localized string for its type. Each item writes its check state straight
 * onto the column it wraps. If the control has a view model, the item then has the columns
 * recalculated and the global column configuration updated. Finally the control is invalidated so
 * it redraws.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Windows.TradeTape;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.ViewModels.Controls.TradeTape;

/// <summary>
/// Строка колонки в списке видимости (title + чекбокс).
/// </summary>
internal sealed class TradeTapeColumnVisibilityItem : ReactiveObject
{
    private readonly TradeTapeControl _owner;
    private readonly TradeTapeColumn _column;
    private bool _isChecked;
    private readonly string _title;

    public TradeTapeColumnVisibilityItem(
        TradeTapeControl owner,
        TradeTapeColumn column,
        string title)
    {
        _owner = owner;
        _column = column;
        // The initial state is read from the column once; afterwards the item keeps its own flag.
        _isChecked = column.IsVisible;
        _title = title;
    }

    public string Title => _title;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;
            _isChecked = value;
            // The column flag is set first so that Recalculate and the config update below already
            // see the new visibility.
            _column.IsVisible = value;

            // With no view model, only the column flag and the redraw happen; nothing is
            // recalculated or saved.
            var vm = _owner.ViewModel;
            if (vm != null)
            {
                vm.Columns.Recalculate();
                vm.UpdateGlobalColumnsConfig();
            }
            
            _owner.Invalidate();

            this.RaisePropertyChanged(nameof(IsChecked));
        }
    }
}

/// <summary>
/// VM для выпадающего списка видимости колонок.
/// </summary>
internal sealed class TradeTapeColumnVisibilityViewModel
{
    private readonly TradeTapeControl _owner;

    public TradeTapeColumnVisibilityViewModel(
        TradeTapeControl owner,
        TradeTapeColumnLayout layout)
    {
        _owner = owner;
        Items = [];

        foreach (var c in layout.Columns)
        {
            var title = GetTitle(c.Type);
            Items.Add(new TradeTapeColumnVisibilityItem(_owner, c, title));
        }
    }

    public ObservableCollection<TradeTapeColumnVisibilityItem> Items { get; }

    /// <summary>
    /// Column types without a mapping get an empty title.
    /// </summary>
    private static string GetTitle(TradeTapeColumnType t) => t switch
    {
        TradeTapeColumnType.Time => ProgramCore.Localizer["TradeTapeTimeColumnTitle"],
        TradeTapeColumnType.Price => ProgramCore.Localizer["TradeTapePriceColumnTitle"],
        TradeTapeColumnType.Volume => ProgramCore.Localizer["TradeTapeVolumeColumnTitle"],
        TradeTapeColumnType.VolumeUsd => ProgramCore.Localizer["TradeTapeVolumeUsdColumnTitle"],
        _ => string.Empty
    };
}
