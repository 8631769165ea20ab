using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// What follows a change of the DOM's connection or symbol: the preview modes (trading allowed,
/// market data up), the pre-trading mode and the leverage shown for the new pair.
/// </summary>
internal sealed partial class DomViewModel
{
    private void RefreshConnectionState()
    {
        UpdatePreviewMode();
        UpdateConnectionPreviewMode();
    }

    private void OnActiveConnectionOrSymbolChanged()
    {
        RefreshConnectionState();
        UpdateLeveragesButtonState();
    }

    /// <summary>A symbol listed but not yet trading puts the DOM in pre-trading mode; its first deal ends it.</summary>
    private void DefinePreTradingMode() => IsPreTradingMode = Symbol?.Status == TradeStatus.PreTrading;
    /// <summary>
    /// A symbol linked from a DOM of another exchange is matched on this DOM's exchange by its assets
    /// and type; without a match (or on the same exchange) it is taken as it is.
    /// </summary>
    private Symbol? FindSymbol(Symbol? symbol)
    {
        var current = Symbol;
        if (symbol == null || current == null || symbol.Exchange == current.Exchange)
            return symbol;

        return TradingCore.ExchangeStorage[current.Exchange].SymbolStorage.GetSymbols()
            .FirstOrDefault(s => s.Type == symbol.Type && string.Equals(s.BaseAsset, symbol.BaseAsset, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.QuoteAsset, symbol.QuoteAsset, StringComparison.OrdinalIgnoreCase)) ?? symbol;
    }
    /// <summary>
    /// Besides its own symbol's messages, the DOM takes those of the related symbol (the same
    /// instrument on the paired exchange); long.MaxValue takes none.
    /// </summary>
    private void UpdateCondition() => AdditionalConditionHash = Symbol?.RelatedSymbol?.GetHashCode() ?? long.MaxValue;
}
