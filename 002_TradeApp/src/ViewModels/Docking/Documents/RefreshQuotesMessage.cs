/*
 * Carries one flag telling the receiver whether to also refresh the ruler price.
 */
namespace TradeApp.ViewModels.Docking.Documents;

internal readonly struct RefreshQuotesMessage
{
    internal readonly bool UpdateRulerPrice;

    public RefreshQuotesMessage(bool updateRulerPrice)
    {
        UpdateRulerPrice = updateRulerPrice;
    }
}
