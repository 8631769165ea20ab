/*
 * Supplies a dock tab's title and can refresh it.
 */
namespace TradeApp.Core.Interfaces
{
    internal interface IDockTabProvider
    {
        string TabTitle { get; set; }
        void UpdateTabTitle();
    }
}
