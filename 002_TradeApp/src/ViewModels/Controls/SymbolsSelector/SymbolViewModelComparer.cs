/*
 * Orders SymbolViewModel items either by ticker alone or by the Symbol ranking that takes the
 * current search filter; the choice is fixed at construction. A null item sorts before a non-null
 * one, and items whose wrapped symbols are equal return 0 before either strategy runs.
 */
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;

namespace TradeApp.ViewModels.Controls.SymbolsSelector;

internal sealed class SymbolViewModelComparer : IComparer<SymbolViewModel>
{
    private readonly bool _sortByTickerOnly;
    private string _filter = null!;

    internal SymbolViewModelComparer(bool sortByTickerOnly = false)
    {
        _sortByTickerOnly = sortByTickerOnly;
    }

    public string Filter
    {
        get => _filter;
        set
        {
            if (!string.Equals(_filter, value, System.StringComparison.OrdinalIgnoreCase))
            {
                // A value differing only in letter case is ignored, so the stored filter keeps its
                // earlier casing; a new null is stored as an empty string.
                _filter = value ?? string.Empty;
            }
        }
    }

    public int Compare(SymbolViewModel? x, SymbolViewModel? y)
    {
        // The static Equals treats two nulls as equal and otherwise uses SymbolViewModel.Equals,
        // which compares the wrapped symbols.
        if (Equals(x, y))
        {
            return 0;
        }

        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        if (_sortByTickerOnly)
        {
            return PropBraroroSymbolSelectorPolicy.CompareByTicker(x.Source, y.Source);
        }

        return Symbol.Compare(x.Source, y.Source, Filter);
    }
}
