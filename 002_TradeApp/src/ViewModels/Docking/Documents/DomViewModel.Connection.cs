using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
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
    /// The saved layout's symbol is taken from the exchange with the saved connection (or the
    /// exchange's default). Before the exchange has loaded its symbols nothing is found; the
    /// symbols-loaded event applies it then.
    /// </summary>
    private void ApplyExchange(IExchange exchange)
    {
        var layout = vBF8tgj1UD;
        if (layout == null || exchange.SymbolStorage[layout.Name, layout.Type] is not { } symbol)
            return;

        var connection = exchange.UserConnections.FirstOrDefault(c => IsSelectedConnection(c)) ?? exchange.DefaultExchangeUserConnection;
        UpdateSymbol(new SelectedSymbolArgs(connection, symbol), false);
    }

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
