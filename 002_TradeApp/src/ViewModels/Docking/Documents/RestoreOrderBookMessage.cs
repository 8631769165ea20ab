namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// Posted by a DOM to itself once it has a control again: the book updates skipped meanwhile are
/// caught up (big volumes refreshed).
/// </summary>
internal readonly struct RestoreOrderBookMessage
{
}
