namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// Posted by a DOM to itself when its market data reconnects: handling any message resubscribes the
/// symbol the disconnect dropped.
/// </summary>
internal readonly struct UpdateSymbolOnConnectionMessage
{
}
