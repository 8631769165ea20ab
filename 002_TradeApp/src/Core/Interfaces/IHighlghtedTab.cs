/*
 * A tab that can be switched into or out of highlighting.
 */
namespace TradeApp.Core.Interfaces
{
    internal interface IHighlghtedTab
    {
        void HighlightTab(bool isHighlighted);
    }
}
