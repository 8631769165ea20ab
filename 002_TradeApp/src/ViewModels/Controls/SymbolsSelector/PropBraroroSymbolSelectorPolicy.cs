/*
 * Decides whether a symbol passes the selector's type filter and search text, and supplies a
 * comparison for sorting symbols by title. Matches checks the type first and searches text only
 * for symbols that pass it. CompareByTicker gives a total order, so a sort using it comes out the
 * same for the same input.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.SymbolsSelector;

internal static class PropBraroroSymbolSelectorPolicy
{
    internal static bool Matches(Symbol symbol, SymbolFilterType filterType, string? searchText)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (!MatchesType(symbol.Type, filterType))
            return false;

        // Empty or whitespace search text matches any symbol that passed the type check; otherwise
        // a case-insensitive substring in title or description is enough, e.g. "btc" matches the
        // title "BTCUSDT".
        return string.IsNullOrWhiteSpace(searchText)
               || symbol.Title.Contains(searchText, StringComparison.OrdinalIgnoreCase)
               || symbol.Description.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Orders by title, ignoring case. Ties between two PropBraroro symbols break by Id and all
    /// others by ordinal Name, giving a deterministic order.
    /// </summary>
    internal static int CompareByTicker(Symbol first, Symbol second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        var compareTitle = string.Compare(first.Title, second.Title, StringComparison.OrdinalIgnoreCase);
        if (compareTitle != 0)
            return compareTitle;

        if (first is PropBraroroSymbol firstBraroro && second is PropBraroroSymbol secondBraroro)
            return firstBraroro.Id.CompareTo(secondBraroro.Id);

        return string.Compare(first.Name, second.Name, StringComparison.Ordinal);
    }

    /// <summary>
    /// Spot maps to SymbolType.Stock and Futures to SymbolType.Future; a filter value other than
    /// All, Spot or Futures rejects every symbol.
    /// </summary>
    private static bool MatchesType(SymbolType symbolType, SymbolFilterType filterType)
        => filterType switch
        {
            SymbolFilterType.All => true,
            SymbolFilterType.Spot => symbolType == SymbolType.Stock,
            SymbolFilterType.Futures => symbolType == SymbolType.Future,
            _ => false
        };
}
