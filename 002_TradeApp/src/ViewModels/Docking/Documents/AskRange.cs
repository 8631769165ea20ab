/*
 * Ask-side DomRange indexing downward: price 103 with StartPrice 105 gives index 2.
 */
namespace TradeApp.ViewModels.Docking.Documents;

internal sealed class AskRange : DomRange
{
    public AskRange(long startPrice, long scale) : base(startPrice, scale) { }

    protected override long CalculateIndex(long price) => StartPrice - price;
}
